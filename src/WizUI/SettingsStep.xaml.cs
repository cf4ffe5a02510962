/*
 * Lets the user adjust install options: destination folder, a settings file to load, an alternate
 * installer source (URL or directory) and, for custom installs, a default system admin email and
 * password. Choosing a settings file replaces the whole _window.Setup with one read from that file
 * but keeps the current install type. DoWork first copies control values on the UI thread and
 * refreshes selected bindings. For a custom install with the admin box checked, it validates and
 * stores the credentials. Unless the directory source is chosen, it runs Setup's URL test with
 * Next disabled, and finally reports Setup.IsValid through WorkComplete.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;

namespace PelriVik.WizUI
{
    public partial class SettingsStep : BaseWizardStep, IShowInNavigationList, IBeforeShowUI
    {
        #region Private Fields

        /// <summary>
        /// Built once, on the first ReValidateControls call, and reused on every call after that.
        /// </summary>
        private List<BindingExpression> _bindingsToUpdate;

        #endregion

        #region Constructors

        public SettingsStep(MainWindow window) : base(window)
        {
            InitializeComponent();
        }

        #endregion

        #region Public Properties

        public string TxtSettingsFile { get; set; }
        public override int Order => 3;
        public override string Title => "Settings";
        public override string Description => "Modify installation options and settings.";

        /// <summary>
        /// Skipped only when the product is already installed here and settings are not to be
        /// changed on update.
        /// </summary>
        public override bool CanSkipStep => _window.Setup.IsInstalledOnLocalMachine 
            && !_window.Setup.ChangeSettingsOnUpdate;

        public bool IsActive { get; set; }
        public string DisplayText => Title;
        #endregion


        #region Private Methods

        /// <summary>
        /// Only warns the user; it does not clear hasStepCompleted, so an invalid Setup alone does
        /// not stop the step here.
        /// </summary>
        private void WorkComplete()
        {
            if(!_window.Setup.IsValid)
            {
                System.Windows.MessageBox.Show("Some fields are invalid. Please review them before you continue.", "Error");
            }
        }

        /// <summary>
        /// Refreshes the bound text boxes from Setup so their values are checked again.
        /// </summary>
        private void ReValidateControls()
        {
            if (_bindingsToUpdate == null)
            {
                _bindingsToUpdate = new List<BindingExpression>();
                // A box is included when its checkbox is unchecked or null; the state at the first
                // call decides the list for all later calls.
                if (!(checkChangeDestFolder.IsChecked == true))
                    _bindingsToUpdate.Add(txtDestFolder.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty));
                if (!(checkUseSettingsFile.IsChecked == true))
                    _bindingsToUpdate.Add(txtSettingsFile.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty));
            }
            // IsValid is reset to true before the refresh, so a false from an earlier pass stays
            // only if something sets it again; with an empty list IsValid is left as it was.
            if (_bindingsToUpdate.Count > 0)
            {
                _window.Setup.IsValid = true;
                _bindingsToUpdate.ForEach(b => b.UpdateTarget());
            }
        }

        private void btnBrowseSettingsFile_Click(object sender, RoutedEventArgs e)
        {
            // The install type is saved before loading, because the file may carry a different one
            // and the user's current choice must win.
            var storedInstallType = _window.Setup.InstallType;

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*",
                Multiselect = false
            };

            if (dlg.ShowDialog() == true)
            {
                var file = dlg.FileName;
                // The installer-setup reader is tried first, and the plain file loader is used
                // only when it returns null; either result replaces the window's Setup object.
                _window.Setup = WizardSetup.ReadInstallerSetup(file) ?? WizardSetup.LoadFromFile(file);

                if (storedInstallType != _window.Setup.InstallType)
                {
                    _window.Setup.InstallType = storedInstallType;
                }

                TxtSettingsFile = file;
                // Set after the replacement so the flag lands on the newly loaded Setup, not the
                // discarded one.
                _window.Setup.CheckUseSettingsFile = true;
            }
        }

        private void btnChangeDestFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new FolderBrowserDialog();
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                txtDestFolder.Text = dlg.SelectedPath;
                // Setting Text in code does not push to the source until the box loses focus, so
                // UpdateSource writes the chosen path into Setup at once.
                txtDestFolder.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
            }
        }

        private void InstallationParametersCustomized(object sender, RoutedEventArgs e)
        {
            // If neither source radio is checked, AlternateInstallerSource keeps its previous
            // value.
            if (radioURLSource.IsChecked.Value)
                _window.Setup.AlternateInstallerSource = AlternateSource.URL;
            else if (radioDirectorySource.IsChecked.Value)
                _window.Setup.AlternateInstallerSource = AlternateSource.Directory;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            bool isInstalled = _window.Setup.IsInstalledOnLocalMachine;
            // When already installed, the destination folder cannot be changed, so both the box
            // and its browse button are disabled.
            if (isInstalled)
            {
                txtDestFolder.IsEnabled = false;
                btnChangeDestFolder.IsEnabled = false;
            }
            else
            {
                txtDestFolder.IsEnabled = true;
                btnChangeDestFolder.IsEnabled = true;
            }
        }

        private void btnChangeDirecorySource_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new FolderBrowserDialog();
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                txtAlternateDirectorySource.Text = dlg.SelectedPath;
                txtAlternateDirectorySource.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
            }
        }

        public void BeforeShow()
        {

            // The admin and destination-folder checkboxes appear only for a custom install.
            if (_window.Setup.InstallType == InstallType.InstallCustom)
            {
                checkChangeDefaultSysAdmin.Visibility = Visibility.Visible;
                checkChangeDestFolder.Visibility = Visibility.Visible;
            }
            else
            {
                checkChangeDefaultSysAdmin.Visibility = Visibility.Collapsed;
                checkChangeDestFolder.Visibility = Visibility.Collapsed;
            }
            _window.listSteps.ItemsSource = _window.NavigationListSteps;
        }

        private void FailOnDirectory(string message)
        {
            System.Windows.MessageBox.Show(message, "Error");
        }

        public override void DoWork(object sender, DoWorkEventArgs e)
        {
            base.DoWork(sender, e);

            // Control values are copied into locals inside one Invoke, so the checks below read
            // plain values instead of touching controls.
            bool? checkSystemAdmin = null;
            string userNameText = string.Empty, password = string.Empty, confirmPassword = string.Empty;
            bool? isDirectoryChecked = null;

            Dispatcher.Invoke(() =>
            {
                ReValidateControls();
                checkSystemAdmin = checkChangeDefaultSysAdmin.IsChecked;
                userNameText = txtUserName.Text;
                password = txtPassword.Password;
                confirmPassword = txtConfirmPassword.Password;
                _window.btnBack.IsEnabled = true;
                isDirectoryChecked = radioDirectorySource.IsChecked;
            });

            try
            {
                // True only when the admin checkbox is checked; null and false both skip the
                // credential checks.
                if (checkSystemAdmin != null && checkSystemAdmin == true)
                {
                    Dispatcher.Invoke(ReValidateControls);

                    if (_window.Setup.InstallType == InstallType.InstallCustom)
                    {
                        if (string.IsNullOrEmpty(userNameText))
                        {
                            System.Windows.MessageBox.Show("EmailID cannot be Blank", "Error");
                            hasStepCompleted = false;
                        }
                        else if (Utilities.EmailValidation.IsValidEmailAddress(userNameText) == false)
                        {
                            System.Windows.MessageBox.Show("Invalid Email Address", "Error");
                            hasStepCompleted = false;
                        }

                        // The blank message appears only when both fields are empty; with password
                        // empty and confirmation "x", only the mismatch message below is shown.
                        if (password.Length == 0 && confirmPassword.Length == 0)
                        {
                            System.Windows.MessageBox.Show("Password Cannot be Blank", "Error");
                            hasStepCompleted = false;
                        }

                        if (!string.Equals(password, confirmPassword))
                        {
                            System.Windows.MessageBox.Show("Passwords do not match. Please enter the same password", "Error");
                            hasStepCompleted = false;

                            // Both password boxes are cleared on a mismatch, so the user must type
                            // the pair again.
                            Dispatcher.Invoke(() =>
                            {
                                txtPassword.Password = "";
                                txtConfirmPassword.Password = "";
                            });
                        }

                        // The copies taken above are saved even when the checks above failed.
                        _window.Setup.TxtUserName = userNameText;
                        _window.Setup.TxtPassword = Utilities.SettingsHelper.EncryptedString(password);
                    }

                    // Reflects whatever ReValidateControls and the bindings left in Setup, and is
                    // checked only when the admin box is ticked.
                    if (_window.Setup.IsValid == false)
                    {
                        System.Windows.MessageBox.Show("Some fields are invalid. Please review them before continuing.", "Error");
                        hasStepCompleted = false;
                    }
                }
            }
            finally
            {
            }

            // A directory source skips the URL test; a URL source or an unset radio runs it.
            if (isDirectoryChecked.HasValue && isDirectoryChecked.Value)
                WorkComplete();
            else
            {
                // Next is disabled for the duration of the URL test, so the user cannot move on
                // while it runs.
                Dispatcher.Invoke(() =>
                {
                    _window.btnNext.IsEnabled = false;
                });

                _window.Setup.TestURLAndResetToStagedIfNotFound();

                Dispatcher.Invoke(() =>
                {
                    _window.btnNext.IsEnabled = true;
                });

                // Reports validity after the URL test, since that test may change Setup.
                WorkComplete();
            }
        }

        #endregion
    }
}
