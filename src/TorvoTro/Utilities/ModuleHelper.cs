/*
 * Writes the ModulesToInstallOnStartup.txt file into a destination folder. With no modules, a
 * commented sample is written only if the file is not there yet, so an existing file is kept as it
 * is. With modules, the file is rebuilt as the sample lines followed by one line per non-empty
 * module name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorvoTro.Utilities
{
    internal static class ModuleHelper
    {
        private const string INSTALLMODFILE = "ModulesToInstallOnStartup.txt";
        /// <summary>
        /// Lines that start with # are the instructions shown to whoever edits the file; the text
        /// asks for bare module names with no path and no extension.
        /// </summary>
        private const string SAMPLECONTENTS = "#Module Example File - \r\n" +
                                              "    #   This file is used to install modules on service start.  It can be used\r\n" +
                                              "    #   if you have installed a module that must be available (for example: to satisfy a module dependency)\r\n" +
                                              "    #   All module names should be the module name, WITHOUT THE PATH, and WITHOUT THE EXTENSION\r\n" +
                                              "    #   a # sign at the beginning of a line means IGNORE.\r\n" + 
                                              "    #\r\n" +
                                              "#Decisions.FlowSets";
        public static void WriteInstallModuleStartupFile(string destinationFolder, string[] modulesToInstall)
        {
            string targetFile = Path.Combine(destinationFolder, INSTALLMODFILE);
            if (modulesToInstall == null || modulesToInstall.Length == 0)
            {
                // if there are no modules to install, and the file does not already exist, 
                // write the sample to the folder.
                if (!File.Exists(targetFile))
                    WriteSampleModulesStartupFile(targetFile);
            }
            else
            {
                WriteCustomModulesStartupFile(destinationFolder,modulesToInstall);
            }
        }

        private static void WriteCustomModulesStartupFile(string destinationFolder, string[] modulesToInstall)
        {
            string targetFile = Path.Combine(destinationFolder, INSTALLMODFILE);
            List<string> lines = new List<string>();
            // Splitting on both line-ending forms turns the sample back into separate lines,
            // because WriteAllLines adds its own line endings.
            lines.AddRange(SAMPLECONTENTS.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None));
            foreach (string modulename in modulesToInstall)
            {
                if (!string.IsNullOrEmpty(modulename))
                {
                    // Replace removes every ".zip" in the name, so "Foo.zip" becomes "Foo"; any
                    // path in the name is kept.
                    lines.Add(modulename.Replace(".zip", ""));
                }
            }
            // The old file is deleted before writing, so the new list replaces it rather than
            // adding to it.
            if (File.Exists(targetFile))
                File.Delete(targetFile);

            File.WriteAllLines(targetFile, lines.ToArray());
        }

        private static void WriteSampleModulesStartupFile(string targetFile)
        {
            File.WriteAllText(targetFile, SAMPLECONTENTS);
        }
    }
}
