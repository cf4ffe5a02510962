/*
 * Provides one shared log file per process, created on first use of Current in an InstallerLogs
 * folder under the executable path and named after the AppDomain's friendly name plus ".log".
 * Creating it rotates any earlier log into numbered copies, then truncates and reopens the file.
 * Every line is written under a lock and flushed at once, so entries from several threads do not
 * interleave and remain on disk if the process dies.
 */
using System;
using System.IO;

namespace PelriVik
{
    public class Log : IDisposable
    {
        public static Log Current
        {
            get
            {
                // The lock ensures two threads calling Current at the same time build only one
                // instance and so open the file only once.
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        string name = AppDomain.CurrentDomain.FriendlyName;
                        if (string.IsNullOrEmpty(name)) name = "default";
                        name += ".log";
                        string dir = Path.Combine(WizardSetup.ApplicationExecutablePath, "InstallerLogs");

                        if (!Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        instance = new Log(Path.Combine(dir, name));
                    }
                }
                return instance;
            }
        }

        private object lockedObj = new object();
        private static Log instance = null;
        private static readonly object instanceLock = new object();
        private StreamWriter writer = null;

        public Log(string filename)
        {
            if (File.Exists(filename))
                BackupFile(new FileInfo(filename), 5);
            // FileMode.Create truncates the file, and FileShare.Read lets other programs read the
            // log while this one writes to it.
            writer = new StreamWriter(File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.Read));
        }

        public void LogDebug(string message)
        {
            LogMessage("Debug", message);
        }

        public void LogError(string message)
        {
            LogError(null, message);
        }

        public void LogError(Exception ex, string message)
        {
            if (ex == null)
                LogMessage("Error", message);
            else
                LogMessage("Error", message + Environment.NewLine + ex);
        }

        private void LogMessage(string category, string message)
        {
            lock (lockedObj)
            {
                // Writes lines such as "Debug,\t,14:03:22.1234567,\tstarting application";
                // TimeOfDay holds no date, and a null category or message is written as empty.
                writer.WriteLine("{0},\t,{1},\t{2}", category ?? "", DateTime.Now.TimeOfDay, message ?? "");
                writer.Flush();
            }
        }

        public void Close()
        {
            if (writer != null)
                writer.Close();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// logs moves file.log to file.1.log. If file.1.log already exists, this moves it to file.2.log and so on.
        /// this is good for keeping old copies around.
        /// </summary>
        public static void BackupFile(FileInfo original, int max)
        {
            if (original.Exists)
            {
                int i = max;
                string directory = Path.GetDirectoryName(original.FullName);
                string filename = Path.GetFileNameWithoutExtension(original.FullName);
                string extension = Path.GetExtension(original.FullName);
                // With no extension, "bak" is appended straight after the number, as in
                // "file.1bak".
                if (extension == null || extension.Length == 0) extension = "bak";

                // Working from the highest index down moves each copy before the next lower one is
                // written over it. With max 5, file.4 goes to file.5, then file.3 to file.4, and
                // so on down to file.0 to file.1.
                while (i > 0) //go backwards
                {
                    i--;
                    FileInfo f = new FileInfo(Path.Combine(directory, filename + "." + i + extension));
                    if (i == max)
                    {
                        if (f.Exists)
                            f.Delete();
                    }
                    else
                    {
                        if (f.Exists)
                        {
                            f.CopyTo(Path.Combine(directory, filename + "." + (i + 1) + extension), true);
                            f.Delete();
                        }
                    }
                }
                // Overwrites whatever file.1 is left, so after rotation file.1 always holds the
                // previous log.
                original.CopyTo(Path.Combine(directory, filename + ".1" + extension), true);
            }
        }
    }
}
