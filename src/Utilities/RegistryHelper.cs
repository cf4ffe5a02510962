/*
 * Each method opens HKLM in the 64-bit view itself and disposes every key before returning, so no
 * handle outlives a call. Reads open the key read-only, while writes create the key when it is
 * missing.
 */
using Microsoft.Win32;

namespace PelriVik.Utilities
{
    /// <summary>
    /// The install record: values under HKLM\SOFTWARE\TorvoTro, read in the 64-bit view.
    /// </summary>
    public static class RegistryHelper
    {
        public const string DECISIONS_REGISTRY_KEY = @"SOFTWARE\TorvoTro";

        /// <summary>
        /// Gives an empty string when the record or the value is missing.
        /// </summary>
        public static string GetValueFromDecisionsRegistry(string name)
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.OpenSubKey(DECISIONS_REGISTRY_KEY, false))
            {
                // A value stored as a non-string type, such as a DWORD, also gives an empty
                // string, because the as cast yields null.
                return key?.GetValue(name) as string ?? string.Empty;
            }
        }

        public static bool DecisionsRegistryExists()
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.OpenSubKey(DECISIONS_REGISTRY_KEY, false))
            {
                return key != null;
            }
        }

        /// <summary>
        /// CreateSubKey opens the key if it exists or creates it otherwise. A null value is stored
        /// as an empty string because SetValue rejects null.
        /// </summary>
        public static void SetValueInDecisionsRegistry(string name, string value)
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.CreateSubKey(DECISIONS_REGISTRY_KEY, true))
            {
                key.SetValue(name, value ?? string.Empty);
            }
        }

        public static void DeleteDecisionsRegistry()
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // Removes the whole record, subkeys included. Passing false means a record that is
                // already gone is not an error.
                hklm.DeleteSubKeyTree(DECISIONS_REGISTRY_KEY, false);
            }
        }
    }
}
