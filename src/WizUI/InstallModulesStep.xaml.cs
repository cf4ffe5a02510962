/*
 * Offers the general module zip packages from the alternate installer source as checkboxes bound
 * to Setup.Modules. The source is either a local directory or the web page at the source URL. On
 * load, the step fills moduleFiles, drops the core package and binds the list box. It then trims
 * Setup.Modules to the modules actually offered, so earlier selections that are no longer
 * available are forgotten. Checkbox events keep Setup.Modules in step with the ticks, and DoWork
 * later passes moduleFiles to DbHelper to warn about previously installed modules left unticked.
 */
using PelriVik.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Net;
using System.Text.RegularExpressions;
using System.Text;
using System.IO;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for InstallModulesStep.xaml
    /// </summary>
    public partial class InstallModulesStep : BaseWizardStep, IShowInNavigationList
    {

        /// <summary>
        /// Offered file names, including ".zip". DoWork reads the list as it stood after the last
        /// load.
        /// </summary>
        private List<string> moduleFiles = new List<string>();
        public InstallModulesStep(MainWindow window)
            : base(window)
        {
            InitializeComponent();
        }

        public override int Order
        {
            get { return 13; }
        }

        public override string Title
        {
            get { return "Install Modules"; }
        }

        public override string Description
        {
            get { return "These modules provide additional capability in the product. It is easy to add modules later, so you should only include modules you are certain you need now."; }
        }

        public override bool CanSkipStep
        {
            // Same rule as the licensed-module step: the step can always be skipped outside
            // super-admin mode. In super-admin mode it can be skipped only for a local install
            // whose settings are not being changed on update.
            get { return !MainWindow.SUPER_ADMIN_MODE || (_window.Setup.IsInstalledOnLocalMachine && !_window.Setup.ChangeSettingsOnUpdate); }
        }

        public bool IsActive
        {
            get; set;
        }

        public string DisplayText
        {
            get { return this.Title; }
        }
        public override void DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            base.DoWork(sender, e);
            // Runs after the base work. Unselected module names are joined with commas into a
            // single warning.
            var notSelectedModules = DbHelper.GetListOfModulesNotSelectedForInstall(_window.Setup, moduleFiles);
            if (notSelectedModules != null && notSelectedModules.Count > 0)
            {
                var warningMessage = @"{0} module(s) were previously installed but has not been selected. This is not recommended and may cause problems.";
                var content = string.Format(warningMessage, string.Join(",", notSelectedModules));
                MessageBox.Show(content);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                moduleFiles.Clear();
                string path = null;
                if (_window.Setup.CheckAlternateSource &&
                    (_window.Setup.AlternateInstallerSource == AlternateSource.Directory
                    || _window.Setup.AlternateInstallerSource == AlternateSource.URL))
                {
                    // The path is taken from the directory-source text for either source kind.
                    // When that text is null, neither listing branch runs and the list stays
                    // empty.
                    path = _window.Setup.TxtAlternateDirectorySource;
                }

                if (path != null && _window.Setup.AlternateInstallerSource == AlternateSource.Directory)
                {
                    var dir = new DirectoryInfo(path);
                    // Files starting with a digit, or named exactly as the core package, are
                    // skipped. For example, "2Setup.zip" is dropped and "Forms.zip" is kept.
                    var files = dir.GetFiles("*.zip");
                    moduleFiles.AddRange(
                        files.Where(fileInfo => fileInfo.Name != "Decisions.Core.zip" && !char.IsDigit(fileInfo.Name[0])).Select(fileInfo => fileInfo.Name));
                }

                if (path != null && _window.Setup.AlternateInstallerSource == AlternateSource.URL)
                {
                    // The page is read from the source URL itself, with no subfolder, unlike the
                    // licensed-module step.
                    path = _window.Setup.TxtAlternateURLSource;
                    //Get the contents of the page via C# code:
                    var request = (HttpWebRequest)WebRequest.Create(path);
                    using var response = (HttpWebResponse)request.GetResponse();
                    var encoding = Encoding.GetEncoding(1252);
                    var responseReader = new StreamReader(response.GetResponseStream(), encoding);
                    var web = responseReader.ReadToEnd();
                    // Each tag becomes "|", so splitting keeps only the text between tags. For
                    // example, "<a href=\"x\">Forms.zip</a>" yields "Forms.zip".
                    var stripped = new Regex("<.*?>", RegexOptions.Compiled).Replace(web, "|");//replace any text enclosed in < >
                    var links = (from s in stripped.Split('|')
                                 where s.Contains(".zip")
                                 select s)
                        .ToArray();
                    moduleFiles = links.ToList();
                }

                // This case-insensitive check also removes the core package from names taken from
                // the web page, which the directory filter never sees. Only the first match is
                // removed.
                var decisionsCoreFile = moduleFiles.FirstOrDefault(x => string.Equals(x, "Decisions.Core.zip", StringComparison.OrdinalIgnoreCase));

                if (decisionsCoreFile != null)
                    moduleFiles.Remove(decisionsCoreFile);

                if (_window.Setup.Modules != null && _window.Setup.Modules.Count > 0)
                {
                    // Keys lose ".zip" and become the checkbox content. Each value says whether
                    // Setup.Modules already lists the full file name.
                    lstBoxModules.ItemsSource =
                    moduleFiles.ToDictionary(s => s.Replace(".zip", ""),
                        s => _window.Setup.Modules.Contains(s));
                    // Called after binding in both branches, so afterwards Setup.Modules is
                    // non-null and limited to the offered files.
                    BuildUpdatedSelectedModuleListOnLoad(moduleFiles);
                }
                else
                {
                    lstBoxModules.ItemsSource =
                        moduleFiles.ToDictionary(s => s.Replace(".zip", ""));
                    BuildUpdatedSelectedModuleListOnLoad(moduleFiles);
                }
            }
            catch (System.Exception ex)
            {
                Log.Current.LogError(ex, ex.Message);
                // Unlike the licensed-module step, failures are shown to the user as well as
                // logged.
                MessageBox.Show("The modules could not be listed." + Environment.NewLine + ex.Message);
            }

        }


        /// <summary>
        /// Rebuilds Setup.Modules as the offered files that were already selected, in listing
        /// order. For example, Modules [A.zip, Z.zip] with listing [A.zip, B.zip] becomes [A.zip].
        /// A null Modules yields an empty list, which lets the checkbox handlers start adding
        /// entries.
        /// </summary>
        private void BuildUpdatedSelectedModuleListOnLoad(List<string> moduleList)
        {
            var updatedModuleList = new List<string>();
            foreach (string module in moduleList)
            {
                if (_window.Setup.Modules != null && _window.Setup.Modules.Contains(module))
                    updatedModuleList.Add(module);
            }
            _window.Setup.Modules = updatedModuleList;
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Rebuilds the file name from the checkbox content and adds it only once. A null
            // Modules list is left alone.
            var moduleName = $"{((CheckBox)sender).Content}.zip";
            if (_window.Setup.Modules != null && (!_window.Setup.Modules.Contains(moduleName)))
                _window.Setup.Modules.Add(moduleName);
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Removes the rebuilt file name when present. Otherwise nothing changes.
            var moduleName = $"{((CheckBox)sender).Content}.zip";
            if (_window.Setup.Modules != null && _window.Setup.Modules.Contains(moduleName))
                _window.Setup.Modules.Remove(moduleName);
        }
    }
}
