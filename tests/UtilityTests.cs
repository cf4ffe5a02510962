/*
 * Tests cover file and crypto helpers with no shared state, since each file test works in its own
 * new folder from NewFolder. They check how ModuleHelper writes the startup module list, how
 * Log.BackupFile shifts numbered log copies, email validation, an RSA round trip and the digest
 * size of each hash type.
 */
using System;
using System.IO;
using System.Linq;
using PelriVik.Utilities;
using TorvoTro.Utilities;
using Xunit;

namespace PelriVik.Tests
{
    public class UtilityTests
    {
        private static string NewFolder()
        {
            // The GUID suffix keeps parallel tests from sharing a folder; the folders are not
            // deleted afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "pelrivik-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void ModuleStartupFile_EmptyListWritesSampleOnlyWhenMissing()
        {
            string dir = NewFolder();
            string file = Path.Combine(dir, "ModulesToInstallOnStartup.txt");
            ModuleHelper.WriteInstallModuleStartupFile(dir, new string[0]);
            Assert.StartsWith("#Module Example File", File.ReadAllText(file));

            // The second call passes null and must leave an existing file untouched, so the sample
            // is written only when no file exists.
            File.WriteAllText(file, "Mine");
            ModuleHelper.WriteInstallModuleStartupFile(dir, null);
            Assert.Equal("Mine", File.ReadAllText(file));
        }

        [Fact]
        public void ModuleStartupFile_CustomListAfterSampleComments()
        {
            string dir = NewFolder();
            ModuleHelper.WriteInstallModuleStartupFile(dir, new[] { "Decisions.FlowSets.zip", "", null, "Mod.B" });
            string[] lines = File.ReadAllLines(Path.Combine(dir, "ModulesToInstallOnStartup.txt"));
            // ".zip" must be stripped and empty or null entries skipped, so four inputs give two
            // lines; the nine-line total means seven comment lines come first.
            Assert.Equal(new[] { "Decisions.FlowSets", "Mod.B" }, lines.Skip(lines.Length - 2));
            Assert.All(lines.Take(lines.Length - 2), l => Assert.StartsWith("#", l.Trim()));
            Assert.Equal(9, lines.Length);
        }

        [Fact]
        public void BackupFile_ShiftsNumberedCopies()
        {
            string dir = NewFolder();
            string log = Path.Combine(dir, "setup.log");
            File.WriteAllText(log, "current");
            File.WriteAllText(Path.Combine(dir, "setup.1.log"), "previous");

            // setup.1.log must move to setup.2.log before setup.log takes slot 1, otherwise the
            // previous copy would be overwritten.
            Log.BackupFile(new FileInfo(log), 5);

            Assert.Equal("current", File.ReadAllText(Path.Combine(dir, "setup.1.log")));
            Assert.Equal("previous", File.ReadAllText(Path.Combine(dir, "setup.2.log")));
        }

        [Fact]
        public void IsValidEmailAddress()
        {
            Assert.True(EmailValidation.IsValidEmailAddress("o'neil.admin+x@mail.example.com"));
            // An apostrophe, a plus tag and subdomains are accepted, but a domain without a dot is
            // not.
            Assert.False(EmailValidation.IsValidEmailAddress("admin@localhost"));
        }

        [Fact]
        public void Rsa_RoundTrip()
        {
            var helper = new EncryptionHelper();
            var keys = helper.GenerateRSAKey();
            byte[] cipher = helper.EncryptString(keys.PublicKey, "s3cret", AsymetricalCryptographyTypes.RSA);
            // Decryption takes the public key as well as the private key.
            Assert.Equal("s3cret", helper.DecryptString(keys.PublicKey, keys.PrivateKey, cipher, AsymetricalCryptographyTypes.RSA));
        }

        [Theory]
        [InlineData(HashCryptographyTypes.MD5, 16)]
        [InlineData(HashCryptographyTypes.SHA1, 20)]
        [InlineData(HashCryptographyTypes.SHA256, 32)]
        [InlineData(HashCryptographyTypes.SHA384, 48)]
        [InlineData(HashCryptographyTypes.SHA512, 64)]
        public void HashString_Length(HashCryptographyTypes type, int length)
        {
            // Expected lengths are the digest size in bits divided by eight (SHA256: 256 / 8 =
            // 32), so the result is raw bytes rather than hex text.
            Assert.Equal(length, new EncryptionHelper().HashString("value", type).Length);
        }
    }
}
