/*
 * Shows the state of the server's encryption key file and lets the user choose an existing key
 * file to restore. BeforeShow picks one status text from the install folder, the installbackup
 * folder next to it and whether the database already exists, and shows the restore panel only in
 * the last case. The browse button stores the chosen path in Setup.TxtExistingKeyFile for use
 * elsewhere.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PelriVik.Utilities;
using Microsoft.Win32;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for EncryptionKeysStep.xaml
    /// </summary>
    public partial class EncryptionKeysStep : BaseWizardStep, IBeforeShowUI, IShowInNavigationList
    {
        public EncryptionKeysStep(MainWindow window)
            : base(window)
        {
            InitializeComponent();
            _window = window;
            panelRestoreKey.Visibility = System.Windows.Visibility.Hidden;
        }
        
        public override int Order
        {
            get
            {
                return 11;
            }
        }

        public override string Title
        {
            get
            {
                return "Encryption Keys";
            }
        }

        public override string Description
        {
            get
            {
                return "Encryption keys are used to secure data in the platform.";
            }
        }

        /// <summary>
        /// For example, a fresh Install with ShowEncryptionKeyPage false gives showPage false, so
        /// the step is skipped. Otherwise it is skipped only for a local install whose settings are
        /// not being changed on update.
        /// </summary>
        public override bool CanSkipStep
        {
            get {
                //We don't show the page if this is an install, that we didn't restore from backup, and we didn't just upgrade the db
                bool showPage = _window.Setup.ShowEncryptionKeyPage || (_window.Setup.InstallType != InstallType.Install);
                return !showPage || (_window.Setup.IsInstalledOnLocalMachine && !_window.Setup.ChangeSettingsOnUpdate);
            }
        }

        public bool IsActive { get; set; }


        public string DisplayText
        {
            get { return this.Title; }
        }

        public void BeforeShow()
        {
            string installPath = WizardSetup.GetDecisionsServerPath();
            // Description is the default status
            tbKeysStatus.Text = "Data stored by the platform may be encrypted, and to protect that data your encryption keys are saved to a special file.  This file " +
                "should always be backed up and protected, because loss of this file will render encrypted data inaccessible.";
            if (!String.IsNullOrEmpty(installPath))
            {
                // The backup folder is named installbackup and sits one level above the install
                // path.
                string backupFolder = Path.Combine(installPath, "..", "installbackup");
                if (File.Exists(Path.Combine(installPath, EncryptionKeys.ENCRYPTION_KEYS_FILE_NAME)))
                {
                    tbKeysStatus.Text = "You already have keys configured and saved.  There is no need to make any changes on this page unless you are having problems.";
                    txtRestoreText.Text = "(Optional) If you want to replace the key file on this server you can browse to the file and click 'Restore Key File'";
                    // Returning here also skips the database check and the navigation list reset
                    // at the end.
                    return;
                }
                else if (Directory.Exists(backupFolder))
                {
                    DirectoryInfo backUpDir = new DirectoryInfo(backupFolder);
                    // Any file whose name starts with "keys.dat." counts as an earlier key file.
                    var prevKeys = backUpDir.GetFiles("keys.dat.*");
                    if (prevKeys.Length > 0)
                    {
                        tbKeysStatus.Text = "Old encryption keys found from a previous install.  If you have data stored in your database you should use the existing keys to prevent any loss of access to data.";
                    }
                }
            }
            if (_window != null && _window.Setup!=null)
            {
                // This check runs after the backup check, so its warning replaces any earlier
                // status text. It is also the only path that shows the restore panel.
                if (PelriVik.Utilities.DbHelper.TestDatabaseAlreadyExists(_window.Setup, true))
                {
                    tbKeysStatus.Text = "You appear to be installing to an existing server, but there are no encryption keys.  If this is a restore of an existing "+
                        "database or an install of a new server in a cluster you need to use the encryption keys from the existing server.  For help please contact support.";
                    panelRestoreKey.Visibility = System.Windows.Visibility.Visible;
                }
            }

            // Rebinds the window's navigation list to NavigationListSteps.
            _window.listSteps.ItemsSource = _window.NavigationListSteps;
        }
        private void btn_KeyFileSelectedClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "DAT files (*.dat)|*.dat|All files (*.*)|*.*";
            dialog.Multiselect = false;
            bool? result = dialog.ShowDialog();
            // ShowDialog returns bool?, and only true stores the path; a cancelled dialog keeps
            // the previous file.
            if (result == true)
            {
                _window.Setup.TxtExistingKeyFile = dialog.FileName;
            }
        }
    }
}
