/*
 * Collects the URL users reach the portal at, plus the domain, ports, certificate and virtual
 * directory used for self hosting, and keeps them in the shared Setup object. BeforeShow fills
 * defaults into Setup and takes the domain name from the stored URL. DoWork reads the controls on
 * the UI thread, checks them against the chosen hosting type and copies them into Setup.
 * WriteSetting and ReadSettingInfo move Setup to and from the settings XML. The ports loaded by
 * ReadSettingInfo become DefaultHttpPort and DefaultHttpsPort, which DoWork compares against to
 * raise the changed-port flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelriVik.Utilities;
using Microsoft.Win32;
using System.Xml;
using System.Xml.XPath;

namespace PelriVik.WizUI
{
	public partial class PortalBaseUrlStep : BaseWizardStep, ISettingWriter, ISettingReader, IShowInNavigationList, IBeforeShowUI
    {
       
        private string baseUrl;
        /// <summary>
        /// Set by BeforeShow from the stored URL's host and by DoWork from the text box, then read
        /// by GetSelfHostingBaseUrl, so DoWork must assign it before building the URL.
        /// </summary>
        private string domainName;
        private string virtualDirectoryName;
        
        public override int Order => 8;

        public override string Title => "Specify Portal Base Url";
        public override string Description => "URL used for users to connect to the portal.";

        /// <summary>
        /// The step can be skipped only on a machine that already has the install and only when the
        /// update is not meant to change settings.
        /// </summary>
        public override bool CanSkipStep => _window.Setup.IsInstalledOnLocalMachine && !_window.Setup.ChangeSettingsOnUpdate;
        public bool IsActive { get; set; }
        #region Implementation of IShowInNavigationList

        public string DisplayText
        {
            get { return "Portal Base Url"; }
        }

        #endregion 
        public PortalBaseUrlStep(MainWindow mainWindow) : base(mainWindow)
        {
            InitializeComponent();
        }

        private void txtBaseUrl_RemoveTrailingSlashes(object sender, RoutedEventArgs e)
        {
            baseUrl = txtBaseUrl.Text.Trim('/');
            // SetCurrentValue keeps the box's binding to Setup; DoWork reads the trimmed text.
            txtBaseUrl.SetCurrentValue(TextBox.TextProperty, baseUrl);
        }

       public override void DoWork(object sender, DoWorkEventArgs e)
        {
            base.DoWork(sender, e);
            // DoWork takes DoWorkEventArgs and runs off the UI thread, so control values are
            // copied into these locals inside a synchronous Dispatcher.Invoke before any checks
            // run.
            string url = string.Empty;
            string certificateFilePath = string.Empty;
            string certificatePassword = string.Empty;
            int httpPort = 0;
            int httpsPort = 0;
            Dispatcher.Invoke(() =>
            {                    
                url = txtBaseUrl.Text;
                certificateFilePath = txtCertificateFilePath.Text;
                certificatePassword = txtCertificatePassword.Password;
                // A failed parse leaves 0, which the self-hosting checks below treat as a missing
                // port; for example "abc" yields 0.
                Int32.TryParse(txtHttpPort.Text,out httpPort);
                Int32.TryParse(txtHttpsPort.Text, out httpsPort);
                domainName = txtDomainName.Text;
                virtualDirectoryName = txtVirtualDirectoryName.Text;
            });
            if (_window.Setup.HostingType == HostingOptions.IISHosting) //validation for IIS hosting
            {
                if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
                {
                    //something isn't right... error message and go back
                    MessageBox.Show($"Invalid base url '{url}'", "Error");
                    hasStepCompleted = false;
                }
                _window.Setup.TxtBaseUrl = url;
            }
            else  // for Selft Hosting Validation
            {
                // Self-hosting problems are gathered first so that all of them are shown together
                // in one message box, joined by a newline and a space.
                var errors = new List<string>();
                if (String.IsNullOrEmpty(domainName))
                    errors.Add($"Invalid Domain Name '{domainName}'");
                // A port of 0 counts as an error only for a protocol that is enabled.
                if (_window.Setup.EnableHttp && httpPort == 0)
                    errors.Add("Please provide correct http port");
                if (_window.Setup.EnableHttps && httpsPort == 0)
                    errors.Add("Please provide correct https port");
                if (_window.Setup.EnableHttps && String.IsNullOrEmpty(certificateFilePath))
                    errors.Add("Please select Certificate");
                if (errors.Count > 0)
                {
                    hasStepCompleted = false;
                    MessageBox.Show(String.Join(Environment.NewLine + " ", errors), "Error");
                }
                // These comparisons use the ports loaded by ReadSettingInfo, and the flags are
                // only ever set to true here. With no settings file loaded both defaults are 0, so
                // any nonzero port sets the flag.
                if (DefaultHttpPort != httpPort)
                    _window.Setup.ChangedHttpPort = true;
                if (DefaultHttpsPort != httpsPort)
                    _window.Setup.ChangedHttpsPort = true;
                // The values are written to Setup whether or not errors were found above.
                _window.Setup.HttpsCertificatePassword = certificatePassword;
                _window.Setup.HttpsCertificatePath = certificateFilePath;
                _window.Setup.HttpPort = httpPort;
                _window.Setup.HttpsPort = httpsPort;
                _window.Setup.TxtVirtualDirectoryName = virtualDirectoryName;
                // GetSelfHostingBaseUrl reads the ports just stored in Setup, so it has to run
                // after those assignments.
                _window.Setup.TxtBaseUrl = GetSelfHostingBaseUrl();
            }
                
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // The pattern matches any run of non-digits. Setting Handled rejects the typed text,
            // so "8a" is blocked and "80" passes.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Booleans are written lowercased as "true" or "false". Boolean.TryParse in
        /// ReadSettingInfo accepts these regardless of case.
        /// </summary>
        public void WriteSetting(XmlDocument xdoc)
        {
            Log.Current.LogDebug("writting portal base url info into settings.xml");
            PelriVik.Utilities.SettingsHelper.WriteStringNode(xdoc, "/Settings/PortalBaseUrl", _window.Setup.TxtBaseUrl);
            Log.Current.LogDebug("writting enable http info into settings.xml");
            PelriVik.Utilities.SettingsHelper.WriteStringNode(xdoc, "/Settings/EnableHttp", _window.Setup.EnableHttp.ToString().ToLower());
            Log.Current.LogDebug("writting enable https info into settings.xml");
            PelriVik.Utilities.SettingsHelper.WriteStringNode(xdoc, "/Settings/EnableHttps", _window.Setup.EnableHttps.ToString().ToLower());
            Log.Current.LogDebug("writting http port info into settings.xml");
            PelriVik.Utilities.SettingsHelper.WriteStringNode(xdoc, "/Settings/HttpPort", _window.Setup.HttpPort.ToString());
            Log.Current.LogDebug("writting https port info into settings.xml");
            PelriVik.Utilities.SettingsHelper.WriteStringNode(xdoc, "/Settings/HttpsPort", _window.Setup.HttpsPort.ToString());
            Log.Current.LogDebug("writting HttpsCertificatePath info into settings.xml");
            PelriVik.Utilities.SettingsHelper.WriteStringNode(xdoc, "/Settings/HttpsCertificatePath", _window.Setup.HttpsCertificatePath);
            Log.Current.LogDebug("writting HttpsCertificatePassword info into settings.xml");
            // Setup holds the certificate password plain; the file gets it encrypted.
            PelriVik.Utilities.SettingsHelper.WriteEncryptedStringNode(xdoc, "/Settings/HttpsCertificatePassword", _window.Setup.HttpsCertificatePassword);
            Log.Current.LogDebug("writing enable http to https redirection info into settings.xml");
            PelriVik.Utilities.SettingsHelper.WriteStringNode(xdoc, "/Settings/EnableHttpToHttpsRedirection", _window.Setup.EnableHttpToHttpsRedirection.ToString().ToLower());
            Log.Current.LogDebug("writing self hosting virtual directory name info into settings.xml");
            PelriVik.Utilities.SettingsHelper.WriteStringNode(xdoc, "/Settings/SelfHostingVirtualDirectoryName", _window.Setup.TxtVirtualDirectoryName);

        }

        /// <summary>
        /// Missing or unparsable nodes fall back to false for flags and 0 for ports, because each
        /// TryParse result is used as is.
        /// </summary>
        public void ReadSettingInfo(XPathNavigator nav)
        {
            Log.Current.LogDebug("reading portal base url info from settings.xml");
            _window.Setup.TxtBaseUrl = PelriVik.Utilities.SettingsHelper.ReadStringNode(nav, "/Settings/PortalBaseUrl");
            Log.Current.LogDebug("reading HttpsCertificatePath info from settings.xml");
            _window.Setup.HttpsCertificatePath = PelriVik.Utilities.SettingsHelper.ReadStringNode(nav, "/Settings/HttpsCertificatePath");
            Log.Current.LogDebug("reading HttpsCertificatePassword info from settings.xml");
            _window.Setup.HttpsCertificatePassword = PelriVik.Utilities.SettingsHelper.ReadDecryptedStringNode(nav, "/Settings/HttpsCertificatePassword");
            Log.Current.LogDebug("reading EnableHttp info from settings.xml");
            string enableHttpText = PelriVik.Utilities.SettingsHelper.ReadStringNode(nav, "/Settings/EnableHttp");
            Boolean enableHttp;
            Boolean.TryParse(enableHttpText, out enableHttp);
            _window.Setup.EnableHttp = enableHttp;
            Log.Current.LogDebug("reading EnableHttps info from settings.xml");
            string enableHttpsText = PelriVik.Utilities.SettingsHelper.ReadStringNode(nav, "/Settings/EnableHttps");
            Boolean enableHttps;
            Boolean.TryParse(enableHttpsText, out enableHttps);
            _window.Setup.EnableHttps = enableHttps;
            string httpPort = PelriVik.Utilities.SettingsHelper.ReadStringNode(nav, "/Settings/HttpPort");
            int port = 0;
            Int32.TryParse(httpPort, out port);
            _window.Setup.HttpPort = port;
            // Keeps the loaded port so that DoWork can tell whether the user changed it.
            DefaultHttpPort = port;
            string httpsPort = PelriVik.Utilities.SettingsHelper.ReadStringNode(nav, "/Settings/HttpsPort");
            int httpsPortNumber = 0;
            Int32.TryParse(httpsPort, out httpsPortNumber);
            _window.Setup.HttpsPort = httpsPortNumber;
            DefaultHttpsPort = httpsPortNumber;
            string enableHttpToHttpsRedirectionText = PelriVik.Utilities.SettingsHelper.ReadStringNode(nav, "/Settings/EnableHttpToHttpsRedirection");
            Boolean enableHttpToHttpsRedirection;
            Boolean.TryParse(enableHttpToHttpsRedirectionText, out enableHttpToHttpsRedirection);
            _window.Setup.EnableHttpToHttpsRedirection = enableHttpToHttpsRedirection;
            Log.Current.LogDebug("reading SelfHostingVirtualDirectoryName info from settings.xml");
            _window.Setup.TxtVirtualDirectoryName = PelriVik.Utilities.SettingsHelper.ReadStringNode(nav, "/Settings/SelfHostingVirtualDirectoryName");
        }

        public int DefaultHttpPort { get;  set; }
        public int DefaultHttpsPort { get; set; }
        private void installOnRoot_Checked(object sender, RoutedEventArgs e)
        {
            if (!Uri.TryCreate(_window.Setup.TxtBaseUrl, UriKind.Absolute, out Uri url))
                return;
            txtBaseUrl.Text = $"{url.Scheme}://{url.Host}";
        }

        private void installOnRoot_Unchecked(object sender, RoutedEventArgs e)
        {
            txtBaseUrl.Text = _window.Setup.TxtBaseUrl; 
        }
        private void txtCertificatePassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password is not a dependency property, so Setup is kept in step from
            // this event.
            _window.Setup.HttpsCertificatePassword = txtCertificatePassword.Password;
        }        
        private void btnBrowseCertificateFile_click(object sender, RoutedEventArgs e)
        {
            
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Security Certificate|*.crt;*.cer;*.pfx";
            ofd.Multiselect = false;
            bool? result = ofd.ShowDialog();
            // A cancelled dialog leaves the stored certificate path unchanged.
            if (result == true)
            {
                _window.Setup.HttpsCertificatePath = ofd.FileName;
            }
        }

        private string GetSelfHostingBaseUrl()
        {
            string scheme = _window.Setup.EnableHttps && !_window.Setup.EnableHttp ? "https://" : "http://";
            int portNo = _window.Setup.EnableHttps && !_window.Setup.EnableHttp ? _window.Setup.HttpsPort : _window.Setup.HttpPort;
            return $"{scheme}{domainName}:{portNo}";
        }

        /// <summary>
        /// Ensures a base URL exists before it is parsed; a stored URL that does not parse, such as
        /// an invalid one kept by DoWork, leaves the port and domain name as they are.
        /// </summary>
        public void BeforeShow()
        {
            if (String.IsNullOrEmpty(_window.Setup.TxtBaseUrl))
                _window.Setup.TxtBaseUrl = "http://localhost/decisions";
            // Fills the password box from Setup because the box cannot be bound.
            txtCertificatePassword.Password = _window.Setup.HttpsCertificatePassword;
            // Keeps at least one protocol on: if HTTPS is off, HTTP is forced on.
            if(!_window.Setup.EnableHttps)
                _window.Setup.EnableHttp = true;
            Uri.TryCreate(_window.Setup.TxtBaseUrl, UriKind.Absolute, out Uri url);
            if (url != null && _window.Setup.HostingType == HostingOptions.IISHosting && _window.Setup.EnableHttp && _window.Setup.HttpPort == 0)
                _window.Setup.HttpPort = url.Port;
            if(url != null && _window.Setup.HostingType == HostingOptions.SelfHosting)
            {               
                domainName = url.Host;
                txtDomainName.Text = domainName;
            }                   
        }
    }
}
