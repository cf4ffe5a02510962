/*
 * Lists the licensed-module zip packages in a "licensedmodules" folder under the alternate
 * installer source and shows them as checkboxes. That source is either a local directory or a web
 * page. On load, the names are gathered into moduleFiles and bound to the list box, and each entry
 * is marked by whether Setup.LicensedModules already holds it. The checkbox handlers then add or
 * remove the file name in that same list. When the step's work runs, moduleFiles is passed to
 * DbHelper to find previously installed modules that were left unselected, and a warning names
 * them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using PelriVik.Utilities;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for InstallLicenseModulesStep.xaml
    /// </summary>
    public partial class InstallLicenseModulesStep : BaseWizardStep, IShowInNavigationList
    {

        /// <summary>
        /// File names, including ".zip", offered on this page. The list is refilled on every load
        /// and read later by DoWork.
        /// </summary>
        private List<string> moduleFiles = new List<string>();
        public InstallLicenseModulesStep(MainWindow window)
            : base(window)
        {
            InitializeComponent();
        }

        public override int Order
        {
            get { return 14; }
        }

        public override string Title
        {
            get { return "Install Internal Modules"; }
        }

        public override string Description
        {
            get { return "The modules on this page are internal or system modules.  Contact support if you have questions or need assistance."; }
        }

        public override bool CanSkipStep
        {
            // The step can be skipped outside super-admin mode. In super-admin mode it can be
            // skipped only when the product is installed locally and settings are not being
            // changed on update.
            get { return !MainWindow.SUPER_ADMIN_MODE || (_window.Setup.IsInstalledOnLocalMachine && !_window.Setup.ChangeSettingsOnUpdate); }
        }

        public string DisplayText
        {
            get { return "Licensed Modules"; }
        }

        public bool IsActive
        {
            get;
            set;
        }

        public override void DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            base.DoWork(sender, e);

            // Compares the offered files against earlier installs. For example, a result of [A, B]
            // produces one message starting "A,B module(s) were previously installed".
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
                string path = null;

                // Cleared first so that a second load does not append the same names again.
                moduleFiles.Clear();

                if (_window.Setup.CheckAlternateSource && 
                    (_window.Setup.AlternateInstallerSource == AlternateSource.Directory
                    || _window.Setup.AlternateInstallerSource == AlternateSource.URL))
                {
                    // The path comes from the directory-source text for both source kinds. So the
                    // URL branch below also runs only when that text is non-null.
                    path = _window.Setup.TxtAlternateDirectorySource;
                }

                if (path != null)
                    path = Path.Combine(path, "licensedmodules");

                if (path != null && _window.Setup.AlternateInstallerSource == AlternateSource.Directory)
                {
                    var dir = new DirectoryInfo(path);
                    // Skips files whose name starts with a digit or exactly equals the core
                    // package name. For example, "12Tools.zip" is skipped and "Tools.zip" is kept.
                    var files = dir.GetFiles("*.zip");
                    moduleFiles.AddRange(
                        files.Where(fileInfo => fileInfo.Name != "Decisions.Core.zip" && !char.IsDigit(fileInfo.Name[0])).Select(fileInfo => fileInfo.Name));
                }
                if (path != null && _window.Setup.AlternateInstallerSource == AlternateSource.URL)
                {
                    path = _window.Setup.TxtAlternateURLSource + "/" + "licensedmodules";
                    //Get the contents of the page via C# code:
                    var request = (HttpWebRequest)WebRequest.Create(path);
                    using var response = (HttpWebResponse)request.GetResponse();
                    var encoding = Encoding.GetEncoding(1252);
                    var responseReader = new StreamReader(response.GetResponseStream(), encoding);
                    var web = responseReader.ReadToEnd();
                    // Every tag becomes "|", so splitting leaves the text between tags. For
                    // example, "<a href=\"x\">Tools.zip</a>" becomes "|Tools.zip|", and only
                    // "Tools.zip" survives the ".zip" filter.
                    var stripped = new Regex("<.*?>", RegexOptions.Compiled).Replace(web, "|");//replace any text enclosed in < >
                    var links = (from s in stripped.Split('|')
                                 where s.Contains(".zip")
                                 select s)
                        .ToArray();
                    // Replaces the list outright. In this branch the core package is not filtered
                    // out, and the names are text segments from the page.
                    moduleFiles = links.ToList();
                }

                if (_window.Setup.LicensedModules != null && _window.Setup.LicensedModules.Count > 0)
                {
                    // Keys drop ".zip" (for example, "Tools.zip" becomes "Tools") and serve as
                    // checkbox content. Each value says whether LicensedModules already lists the
                    // full file name. Two files that map to the same key make ToDictionary throw,
                    // and that exception is handled by the catch below.
                    lstBoxModules.ItemsSource =
                    moduleFiles.ToDictionary(s => s.Replace(".zip", ""),
                        s => _window.Setup.LicensedModules.Contains(s));
                }
                else
                {
                    // With no stored selection, the dictionary values are the file names
                    // themselves.
                    lstBoxModules.ItemsSource =
                        moduleFiles.ToDictionary(s => s.Replace(".zip", ""));
                }

                
            }
            catch (System.Exception ex)
            {
                // Listing or binding failures are only logged, and the list box source is left as
                // it was.
                Log.Current.LogError(ex, ex.Message);
            } 

        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Rebuilds the stored file name by appending ".zip" to the checkbox content. Nothing
            // happens when LicensedModules is null, and an existing entry is not added twice.
            var moduleName = $"{((CheckBox) sender).Content}.zip";
            if (_window.Setup.LicensedModules != null && (!_window.Setup.LicensedModules.Contains(moduleName)))
                _window.Setup.LicensedModules.Add(moduleName);
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Removes the rebuilt file name if it is present. A missing entry or a null list is
            // ignored.
            var moduleName = $"{((CheckBox)sender).Content}.zip";
            if (_window.Setup.LicensedModules != null && _window.Setup.LicensedModules.Contains(moduleName))
                _window.Setup.LicensedModules.Remove(moduleName);
        }
    }
}
