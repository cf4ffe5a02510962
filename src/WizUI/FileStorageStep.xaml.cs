/*
 * Asks for the folder where the platform stores files and keeps it in Setup.TxtFileStoragePath.
 * BeforeShow puts a FileStorage folder under DestinationPath into Setup when no path is set yet,
 * and the browse button fills only the text box. DoWork then copies the text box into Setup, or
 * fails the step when the box is empty. ReadSettingInfo and WriteSetting map the path to the
 * /Settings/FileStorageLocation node.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Xml;
using System.Xml.XPath;
using PelriVik.Utilities;
using System.Windows.Forms;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for FileStorageStep.xaml
    /// </summary>
    public partial class FileStorageStep : BaseWizardStep,IShowInNavigationList,ISettingReader,ISettingWriter, IBeforeShowUI
    {
        public FileStorageStep(MainWindow window)
            : base(window)
        {
            InitializeComponent();
        }

        public override string Title
        {
            get { return "File Storage"; }
        }

        public override string Description
        {
            get { return "Specified custom File Storage Path."; }
        }

        public bool IsActive { get; set; }

        public string DisplayText
        {
            get { return this.Title; }
        }

        public override bool CanSkipStep
        {
            get
            {
                return _window.Setup.IsInstalledOnLocalMachine && !_window.Setup.ChangeSettingsOnUpdate;
            }
        }

        public override int Order
        {
            get
            {
                return 12;
            }
        }

        public void ReadSettingInfo(XPathNavigator nav)
        {
            Log.Current.LogDebug("Reading File Storage Path from settings.xml");

            string SETTINGROOT = "/Settings/";

            _window.Setup.TxtFileStoragePath = SettingsHelper.ReadStringNode(nav, SETTINGROOT + "FileStorageLocation");
        }

        public void WriteSetting(XmlDocument xdoc)
        {
            Log.Current.LogDebug("Writting File Storage Path into settings.xml");

            string SETTINGROOT = "/Settings/";

            SettingsHelper.WriteStringNode(xdoc, SETTINGROOT + "FileStorageLocation", _window.Setup.TxtFileStoragePath);
        }

        private void btn_FileSelectedClick(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();

            // A cancelled dialog leaves the text box unchanged; Setup is updated later in DoWork.
            if(folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                txtFileStoragePath.Text = folderBrowserDialog.SelectedPath;
            }
        }

        public override void DoWork(object sender, DoWorkEventArgs e)
        {
            base.DoWork(sender, e);

            string fileStoragePath = string.Empty;

            // The text box is read through the Dispatcher; Invoke waits, so fileStoragePath is
            // filled before the check below.
            base.Dispatcher.Invoke(new System.Action(() =>
            {
                fileStoragePath = txtFileStoragePath.Text;
            }));

            // An empty path fails the step and leaves Setup's previous path as it was; only a
            // non-empty path is copied.
            if(string.IsNullOrEmpty(fileStoragePath))
            {
                hasStepCompleted = false;
                System.Windows.MessageBox.Show("Please Specify File Storage Path","Error");
            }else _window.Setup.TxtFileStoragePath = fileStoragePath;
        }

        public void BeforeShow()
        {
            // For example, a DestinationPath of C:\App gives C:\App\FileStorage. A path that is
            // already set, such as one read from settings, is kept.
            if (string.IsNullOrEmpty(_window.Setup.TxtFileStoragePath))
                _window.Setup.TxtFileStoragePath = System.IO.Path.Combine(_window.Setup.DestinationPath, "FileStorage");
        }
    }
}
