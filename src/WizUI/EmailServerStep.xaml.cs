/*
 * Collects the outbound SMTP settings for the wizard, checks them, can send a test message, and
 * maps them to and from the settings XML. Every value lives on the shared _window.Setup object.
 * BeforeShow loads the stored password into the form, DoWork reads the form through the Dispatcher
 * and fails the step on bad input, and WriteSetting and ReadSettingInfo convert Setup to and from
 * nodes under /Settings/Mail. The test button copies the form into locals and sends the message on
 * a separate thread.
 */
using PelriVik.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml;
using System.Xml.XPath;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for EmailServerStep.xaml
    /// </summary>
    public partial class EmailServerStep : BaseWizardStep, ISettingWriter, ISettingReader, IShowInNavigationList, IBeforeShowUI
    {
        
        /// <summary>
        /// Returns 10, below the 11 of EncryptionKeysStep and the 12 of FileStorageStep, so this
        /// step comes before both in any ordering by Order.
        /// </summary>
        public override int Order
        {
            get { return 10; }
        }

        public override string Title
        {
            get { return "Outbound E-mail Server"; }
        }

        public override string Description
        {
            get { return "Email (SMTP) server used to send email notifications."; }
        }

        /// <summary>
        /// The step can be skipped only when the product is already installed on this machine and
        /// the user has not chosen to change settings on update.
        /// </summary>
        public override bool CanSkipStep
        {
            get { return _window.Setup.IsInstalledOnLocalMachine && !_window.Setup.ChangeSettingsOnUpdate; }
        }

        public bool IsActive { get; set; }

        public string DisplayText
        {
            get { return "E-mail Server"; }
        }

        Regex emailAddressRegex = new Regex(@"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)$");
        /// <summary>
        /// Matches any run of non-digit characters; AllowNumbers uses it to reject typed input.
        /// </summary>
        Regex numberRegex = new Regex("[^0-9]+");

        /// <summary>
        /// Built on the first call to ReValidateControls and reused after that.
        /// </summary>
        private List<System.Windows.Data.BindingExpression> bindingsToUpdate;

        public EmailServerStep(MainWindow window)
            : base(window)
        {
            InitializeComponent();
            _window = window;
        }

        /// <summary>
        /// A test send is not possible over implicit SSL, so the test button and the address box
        /// are turned off and the instructions explain why.
        /// </summary>
        private void chkUseImplicitSSL_Checked(object sender, RoutedEventArgs e)
        {
            btnTestEmail.IsEnabled = false;
            txtTestAddress.IsEnabled = false;
            lblTestInstructions.Text = "Connections using Implicit SSL cannot be tested.";
        }

        /// <summary>
        /// Turns the test controls back on whether or not a test address has been entered.
        /// </summary>
        private void chkUseImplicitSSL_Unchecked(object sender, RoutedEventArgs e)
        {
            btnTestEmail.IsEnabled = true;
            txtTestAddress.IsEnabled = true;
            lblTestInstructions.Text = "Enter an email address and press 'Test Email' to send a test message to that address.";
        }

        /// <summary>
        /// Returns true when something is wrong and shows every problem in one MessageBox, one per
        /// line. When radioSpecify is unchecked (the server is bypassed) nothing is checked and the
        /// result is false.
        /// </summary>
        private bool IsValidationFailed(bool testEmail=false)
        {

            if (radioSpecify.IsChecked == false)
                return false;

            List<string> showErrors = new List<string>();
            // The test address is checked only for a test send; a blank address gets its own
            // message instead of the format message.
            if (testEmail)
            {
                if (String.IsNullOrEmpty(txtTestAddress.Text))
                    showErrors.Add("Please enter email address before clicking on Test Email button.");
                else if(!emailAddressRegex.IsMatch(txtTestAddress.Text))
                    showErrors.Add("Please enter correct email address.");
            }
            if (String.IsNullOrEmpty(txtServerAddress.Text))
                showErrors.Add("Please enter Server Address.");
            // Username and password are required only when authentication is checked.
            if (chkRequireAuthentication.IsChecked == true && String.IsNullOrEmpty(txtUsername.Text))
                showErrors.Add("Please enter Username.");
            if (chkRequireAuthentication.IsChecked == true && String.IsNullOrEmpty(txtPassword.Password))
                showErrors.Add("Please enter Password.");
            // The port is required whenever a server is specified, even when SSL is off.
            if (String.IsNullOrEmpty(txtSSLPort.Text))
                showErrors.Add("Please enter SSL Port.");

            if (showErrors.Count > 0)
                MessageBox.Show(String.Join(Environment.NewLine, showErrors));

            return showErrors.Count > 0;
        }

        /// <summary>
        /// All control values are read here on the UI thread, because WPF controls cannot be read
        /// from the worker thread started below.
        /// </summary>
        private void btnTestEmail_Click(object sender, RoutedEventArgs e)
        {
            if (IsValidationFailed(true))
                return;
            string fromAddress = _window.Setup.TxtUserName;
            string toAddress = txtTestAddress.Text;
            // A port that cannot be parsed falls back to 25 (see GetSSLPort).
            int port = GetSSLPort();
            bool useDefaultCreds = chkRequireAuthentication.IsChecked.GetValueOrDefault();
            string userName = txtUsername.Text;
            string pwd = txtPassword.Password;
            string host = txtServerAddress.Text;
            bool ssl = chkUseSSL.IsChecked.GetValueOrDefault();

            // The send runs on its own thread so a slow or unreachable server does not freeze the
            // window. Both success and failure are reported by a MessageBox shown from that
            // thread.
            new Thread(() =>
            {
                try
                {
                    // If the setup has no user name, a fixed sender address is used instead.
                    if (string.IsNullOrEmpty(fromAddress))
                    {
                        fromAddress = "admin@mailhost.example";
                    }

                    using MailMessage mm = new MailMessage(fromAddress, toAddress);
                    using SmtpClient sc = new SmtpClient();
                    sc.Port = port;
                    sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                    sc.UseDefaultCredentials = useDefaultCreds;
                    sc.Host = host;
                    sc.EnableSsl = ssl;
                    // Credentials are set whenever a user name was entered, whatever the
                    // authentication checkbox says.
                    if (!string.IsNullOrEmpty(userName))
                    {
                        sc.Credentials = new NetworkCredential(userName, pwd);
                    }
                    mm.Subject = "Installation Test Email";

                    mm.Body = "If you received this email your settings are correct.";

                    sc.Send(mm);
                    MessageBox.Show("Message appeared to send successfully.");
                }
                catch (Exception ex)
                {
                    // The full exception goes only to the log; the user sees a short generic
                    // message.
                    Log.Current.LogError(ex, "Failed to send test email");
                    MessageBox.Show("Failed to send test email, Please check logs for more information.");
                }
            }).Start();
        }

        /// <summary>
        /// Handler for the bypass and specify radio buttons. Events raised while _window is still
        /// null are ignored. The choice is written straight to Setup.BypassEmailServer, and the
        /// test panel is hidden when the server is bypassed.
        /// </summary>
        private void InstallationParametersCustomized(object sender, RoutedEventArgs e)
        {
            if (_window == null)//Not Loaded
                return;

            if (radioBypass.IsChecked.Value)
            {
                _window.Setup.BypassEmailServer = true;
                _panelTest.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                _window.Setup.BypassEmailServer = false;
                _panelTest.Visibility = System.Windows.Visibility.Visible;
            }
        }


        /// <summary>
        /// The password is checked by hand because it is not among the three collected bindings.
        /// When it passes, Setup.IsValid is set to true and the three text boxes are refreshed from
        /// their bound source values.
        /// </summary>
        private void ReValidateControls()
        {
            if (bindingsToUpdate == null)
            {
                bindingsToUpdate = new List<System.Windows.Data.BindingExpression>();
                bindingsToUpdate.Add(txtServerAddress.GetBindingExpression(TextBox.TextProperty));
                bindingsToUpdate.Add(txtSSLPort.GetBindingExpression(TextBox.TextProperty));
                bindingsToUpdate.Add(txtUsername.GetBindingExpression(TextBox.TextProperty));
            }

            if (radioSpecify.IsChecked == true && chkRequireAuthentication.IsChecked == true && string.IsNullOrWhiteSpace(txtPassword.Password))
            {
                MessageBox.Show("SMTP Password can not be left blank", "Error");
                // Clearing hasStepCompleted marks this step as not done.
                hasStepCompleted = false;
            }
            else
            {
                if (bindingsToUpdate.Count > 0)
                {
                    _window.Setup.IsValid = true;
                    bindingsToUpdate.ForEach((b) => b.UpdateTarget());
                }
            }
        }

        /// <summary>
        /// Setup.IsValid is set to true only inside ReValidateControls. When IsValidationFailed
        /// already failed, the check below therefore sees whatever value IsValid held before.
        /// </summary>
        public override void DoWork(object sender, DoWorkEventArgs e)
        {
            base.DoWork(sender, e);
            string password = string.Empty;

            // Invoke is synchronous, so the password local holds the box's value before it is
            // stored below.
            base.Dispatcher.Invoke(new System.Action(() =>
            {
                password = txtPassword.Password;
                if (IsValidationFailed()) hasStepCompleted = false;
                else
                {
                    ReValidateControls();
                }
            }));

            if (!_window.Setup.IsValid)
            {
                MessageBox.Show("Some fields are invalid. Please review them before you continue.", "Error");
                hasStepCompleted = false;
            }

            // This runs even when validation failed, storing the password as entered.
            _window.Setup.TxtEmailServerPassword = password;
        }

        /// <summary>
        /// Boolean values are written as lowercase "true"/"false". Server nodes are written only
        /// when the server is not bypassed, and username and encrypted password only when
        /// authentication is required. A blank port is written as "25". DefaultAccountEmailAddress
        /// depends only on CheckChangeDefaultSysAdmin, not on the bypass flag.
        /// </summary>
        public void WriteSetting(XmlDocument xdoc)
        {

            Log.Current.LogDebug("writting email server info into settings.xml");

            string SETTINGROOT = "/Settings/";

            SettingsHelper.WriteStringNode(xdoc, SETTINGROOT + "Mail/ByPassSmtpServer", _window.Setup.BypassEmailServer.ToString().ToLower());

            if (!_window.Setup.BypassEmailServer)
            {
                SettingsHelper.WriteStringNode(xdoc, SETTINGROOT + "Mail/SmtpServer/ServerAddress", _window.Setup.TxtEmailServerAddress);
                SettingsHelper.WriteStringNode(xdoc, SETTINGROOT + "Mail/SmtpServer/RequiresAuthentication", _window.Setup.CheckEmailServerRequireAuthentication.ToString().ToLower());

                if (_window.Setup.CheckEmailServerRequireAuthentication)
                {
                    SettingsHelper.WriteStringNode(xdoc, SETTINGROOT + "Mail/SmtpServer/Username", _window.Setup.TxtEmailServerUsername);
                    SettingsHelper.WriteEncryptedStringNode(xdoc, SETTINGROOT + "Mail/SmtpServer/Password", _window.Setup.TxtEmailServerPassword);
                }

                SettingsHelper.WriteStringNode(xdoc, SETTINGROOT + "Mail/SmtpServer/Port", string.IsNullOrWhiteSpace(_window.Setup.TxtSSLPort) ? "25" : _window.Setup.TxtSSLPort);
                SettingsHelper.WriteStringNode(xdoc, SETTINGROOT + "Mail/SmtpServer/UseSSL", _window.Setup.CheckUseSSL.ToString().ToLower());
                SettingsHelper.WriteStringNode(xdoc, SETTINGROOT + "Mail/SmtpServer/UseImplicitSSL", _window.Setup.CheckUseImplicitSSL.ToString().ToLower());
            }

            if (_window.Setup.CheckChangeDefaultSysAdmin)
            {
                SettingsHelper.WriteStringNode(xdoc, SETTINGROOT + "DefaultAccountEmailAddress", _window.Setup.TxtUserName);
            }
        }

        /// <summary>
        /// Mirrors WriteSetting: server values are read only when bypass is false, and credentials
        /// only when authentication is required.
        /// </summary>
        public void ReadSettingInfo(XPathNavigator nav)
        {
            Log.Current.LogDebug("reading email server info from settings.xml");

            string SETTINGROOT = "/Settings/";

            _window.Setup.BypassEmailServer = Convert.ToBoolean(SettingsHelper.ReadStringNode(nav, SETTINGROOT + "Mail/ByPassSmtpServer"));

            if (!_window.Setup.BypassEmailServer)
            {
                _window.Setup.TxtEmailServerAddress = SettingsHelper.ReadStringNode(nav, SETTINGROOT + "Mail/SmtpServer/ServerAddress");

                _window.Setup.CheckEmailServerRequireAuthentication = Convert.ToBoolean(SettingsHelper.ReadStringNode(nav, SETTINGROOT + "Mail/SmtpServer/RequiresAuthentication"));

                if (_window.Setup.CheckEmailServerRequireAuthentication)
                {
                    _window.Setup.TxtEmailServerUsername = SettingsHelper.ReadStringNode(nav, SETTINGROOT + "Mail/SmtpServer/Username");
                    _window.Setup.TxtEmailServerPassword = SettingsHelper.ReadDecryptedStringNode(nav, SETTINGROOT + "Mail/SmtpServer/Password");
                }

                _window.Setup.TxtSSLPort = SettingsHelper.ReadStringNode(nav, SETTINGROOT + "Mail/SmtpServer/Port");
                _window.Setup.CheckUseSSL = Convert.ToBoolean(SettingsHelper.ReadStringNode(nav, SETTINGROOT + "Mail/SmtpServer/UseSSL"));
                // UseImplicitSSL is applied only when the node has a non-empty value, so a file
                // without it keeps the current setting.
                var useImplicitSSL = SettingsHelper.ReadStringNode(nav, SETTINGROOT + "Mail/SmtpServer/UseImplicitSSL");
                if (!String.IsNullOrEmpty(useImplicitSSL))
                    _window.Setup.CheckUseImplicitSSL = Convert.ToBoolean(useImplicitSSL);
            }
        }

        public delegate void HideSpinnerCallback();

        /// <summary>
        /// The stored password is first put into the box as it is, then replaced by its decrypted
        /// form. If decryption throws, the raw value stays in the box.
        /// </summary>
        public void BeforeShow()
        {
            radioSpecify.IsChecked = !_window.Setup.BypassEmailServer;

            txtPassword.Password = _window.Setup.TxtEmailServerPassword;
            CheckEmailAddressPresent();

            try
            {
                txtPassword.Password = SettingsHelper.DecryptedString(_window.Setup.TxtEmailServerPassword);
            }
            catch (Exception)
            {
               //Not really an issue.
            }
        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckEmailAddressPresent();
        }

        private void CheckEmailAddressPresent()
        {
            //Disable button if email address is blank or implicit SSL, which cannot be tested, is on.
            if (string.IsNullOrEmpty(txtTestAddress.Text) || chkUseImplicitSSL.IsChecked == true)
            {
                btnTestEmail.IsEnabled = false;
            }
            else
            {
                btnTestEmail.IsEnabled = true;
            }
        }

        /// <summary>
        /// Setting Handled cancels the input, so typing "a" is rejected and "5" is accepted.
        /// </summary>
        private void AllowNumbers(object sender, TextCompositionEventArgs e)
        {
            e.Handled = numberRegex.IsMatch(e.Text);
        }

        /// <summary>
        /// For example, "587" gives 587, while "" or "99999999999" (too large for int) gives 25.
        /// </summary>
        private int GetSSLPort()
        {
            int port = 0;
            return int.TryParse(txtSSLPort.Text, out port) ? port : 25;
        }
    }
}
