/*
 * Collects the account the installed service will run under: either the local system account or a
 * named user with a password. The radio-button handler records the choice in _window.Setup, and
 * DoWork checks the typed credentials on the UI thread. On a failed check it shows a message and
 * clears hasStepCompleted, then writes the encrypted password back to Setup. The constructor fills
 * the password box from the stored encrypted value, so the constructor and DoWork round-trip the
 * same Setup field.
 */
using PelriVik.Utilities;
using System;
using System.ComponentModel;
using System.Windows;

namespace PelriVik.WizUI
{
    // ReSharper disable once InconsistentNaming
    public partial class ServiceAccountSettingStep : BaseWizardStep, IShowInNavigationList, IBeforeShowUI
    {
        public ServiceAccountSettingStep(MainWindow window) : base(window)
        {
            InitializeComponent();
            // Setup keeps the password encrypted, so it is decrypted here to refill the box with
            // any earlier entry; DoWork encrypts it again on the way back.
            txtServiceAccountPassword.Password = SettingsHelper.DecryptedString(_window.Setup.TxtServiceAccountPassword);
        }

        public override int Order => 4;

        public override string Title => "Service Settings";

        public override string Description => "";

        /// <summary>
        /// Skipped when no specific service account was requested, or when advanced settings are
        /// off outside super admin mode; for example, specify-account true, advanced false and
        /// super admin off skips the step.
        /// </summary>
        public override bool CanSkipStep => !_window.Setup.CheckSpecifyServiceAccount || 
            (_window.Setup.CheckAdvancedSettings == false &&
            !MainWindow.SUPER_ADMIN_MODE);

        public bool IsActive { get; set; }
        public string DisplayText => Title;

        public override void DoWork(object sender, DoWorkEventArgs e)
        {
            base.DoWork(sender, e);

            // WPF controls are tied to the UI thread, so every read and write of the boxes and
            // radios goes through Dispatcher.Invoke.
            Dispatcher.Invoke(() =>
            {
                // Only the named-user choice is checked; each failed check shows its own message,
                // so one pass can show several.
                if (radioServiceAccountUser.IsChecked == true)
                {
                    if (string.IsNullOrEmpty(txtServiceAccountUsername.Text))
                    {
                        MessageBox.Show("Username cannot be left blank", "Error");
                        hasStepCompleted = false;
                    }

                    if (string.IsNullOrEmpty(txtServiceAccountPassword.Password))
                    {
                        MessageBox.Show("Password cannot be left blank", "Error");
                        hasStepCompleted = false;
                    }

                    if (!IsAccountValid(txtServiceAccountUsername.Text, txtServiceAccountPassword.Password))
                    {
                        MessageBox.Show("Invalid account or bad credentials", "Error");
                        hasStepCompleted = false;
                    }
                }
                else
                {
                    txtServiceAccountUsername.Text = string.Empty; // reset to default
                    txtServiceAccountPassword.Password = null; // reset to default
                }

                // Runs on both branches, so Setup always gets the current box value, encrypted as
                // Setup holds it, which is empty for the local system account.
                _window.Setup.TxtServiceAccountPassword = SettingsHelper.EncryptedString(txtServiceAccountPassword.Password);
            });
        }


        private void ServiceAccountTypeChanged(object sender, RoutedEventArgs e)
        {
            // If neither radio is checked, the Setup flag keeps its previous value.
            if (radioServiceAccountLocalSystem.IsChecked.Value)
                _window.Setup.InstallSHMUsingLocalSystemAccount = true;
            else if (radioServiceAccountUser.IsChecked.Value)
                _window.Setup.InstallSHMUsingLocalSystemAccount = false;
        }

        /// <summary>
        /// Any exception from the credential check is logged and counted as invalid, so DoWork
        /// shows the bad-credentials message rather than letting the exception escape.
        /// </summary>
        private static bool IsAccountValid(string username, string password)
        {
            try
            {
                return ServiceHelper.ValidateUserAccount(username, password);
            }
            catch (Exception ex)
            {
                Log.Current.LogError(ex.ToString());
                return false;
            }
        }

        public void BeforeShow()
        {
            // Points the window's navigation list at its NavigationListSteps each time this step
            // is about to be shown.
            _window.listSteps.ItemsSource = _window.NavigationListSteps;
        }
    }
}
