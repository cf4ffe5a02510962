/*
 * Collects the instance settings for a Tenant or Hosted server in the setup wizard. It stores them
 * on the shared `_window.Setup` object and saves or loads them under `/Settings` in settings.xml.
 * `BeforeShow` shows the control-instance panel only for a Tenant. `DoWork` then reads the three
 * text boxes on the UI thread, checks them against the server type and copies them into `Setup`.
 * `WriteSetting` persists them from there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml;
using System.Xml.XPath;

using PelriVik.Utilities;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for TenantConfigurationStep.xaml
    /// </summary>
    public partial class TenantConfigurationStep : BaseWizardStep, ISettingWriter, ISettingReader, IShowInNavigationList, IBeforeShowUI
    {
        public override int Order { get { return 9; } }
        public override string Title { get { return DisplayText; } }
        public override string Description { get { return "Settings for " + SelectedServerType + " Instance Configuration"; } }

        /// <summary>
        /// Any server type other than Tenant or Hosted may skip this step, so it only matters for
        /// those two.
        /// </summary>
        public override bool CanSkipStep => _window.Setup.ServerType != ServerType.Tenant && _window.Setup.ServerType != ServerType.Hosted;
        public bool IsActive { get; set; }
        public string DisplayText
        {
            get
            {
                return @$"{SelectedServerType} Server Setup";
            }
        }

        /// <summary>
        /// Hosted is shown as "Control", and other types use their enum name. So Hosted gives the
        /// title "Control Server Setup" and Tenant gives "Tenant Server Setup".
        /// </summary>
        private string SelectedServerType
        {
            get
            {
                if (_window.Setup.ServerType == ServerType.Hosted)
                {
                    return "Control";
                }
                return _window.Setup.ServerType.ToString();
            }
        }
        public int DefaultHttpPort { get; set; }
        public int DefaultHttpsPort { get; set; }
        public ObservableCollection<ComboBoxItem> CertificatesCollection { get; set; }

        public TenantConfigurationStep(MainWindow mainWindow) : base(mainWindow)
        {
            InitializeComponent();
        }


        public override void DoWork(object sender, DoWorkEventArgs e)
        {
            base.DoWork(sender, e);
            string instanceName = String.Empty;
            string controlInstanceUrl = String.Empty;
            string controlAuthkey = String.Empty;
            // The text boxes belong to the UI thread, so they are read inside `Dispatcher.Invoke`
            // into locals before the checks run.
            this.Dispatcher.Invoke(() =>
            {
                instanceName = txtInstanceName.Text;
                controlInstanceUrl = txtControlInstanceURL.Text;
                controlAuthkey = txtInstanceAuthenticationKey.Text;
            });

            List<string> errors = new List<string>();

            if (String.IsNullOrEmpty(instanceName))
            {
                errors.Add("Please provide Instance Name");
            }
            // The URL and authentication key are required only for Tenant, while Hosted needs just
            // the instance name. This matches the panel that `BeforeShow` shows only for Tenant.
            if (_window.Setup.ServerType == ServerType.Tenant && String.IsNullOrEmpty(controlInstanceUrl))
            {
                errors.Add("Please provide Control Instance URL");
            }
            if (_window.Setup.ServerType == ServerType.Tenant && String.IsNullOrEmpty(controlAuthkey))
            {
                errors.Add("Please provide Control Instance Authentication Key");
            }

            // All missing fields are reported together in one message box, one per line, and
            // `hasStepCompleted` is cleared.
            if (errors.Count > 0)
            {
                this.hasStepCompleted = false;
                MessageBox.Show(String.Join(Environment.NewLine, errors), "Error");
            }

            // These `Setup` values are the ones `WriteSetting` later writes to settings.xml.
            _window.Setup.InstanceName = instanceName;
            _window.Setup.InstanceAuthenticationKey = controlAuthkey;
            _window.Setup.ControlInstanceURL = controlInstanceUrl;
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // The pattern matches any run of non-digits. Typed text "7" passes, but "7a" or "-"
            // sets `Handled`, which keeps that input out of the box.
            var regex = new Regex(@"[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Each value goes to its own node under `/Settings`, using the same paths
        /// `ReadSettingInfo` reads, so saved settings load back into the same `Setup` fields.
        /// </summary>
        public void WriteSetting(XmlDocument xdoc)
        {
            {
                Log.Current.LogDebug($"writting InstanceName into settings.xml");
                SettingsHelper.WriteStringNode(xdoc, @"/Settings/InstanceName", _window.Setup.InstanceName);
            }
            {
                Log.Current.LogDebug($"writting InstanceAuthenticationKey into settings.xml");
                SettingsHelper.WriteStringNode(xdoc, @"/Settings/InstanceAuthenticationKey", _window.Setup.InstanceAuthenticationKey);
            }
            {
                Log.Current.LogDebug($"writting ControlInstanceURL into settings.xml");
                SettingsHelper.WriteStringNode(xdoc, @"/Settings/ControlInstanceURL", _window.Setup.ControlInstanceURL);
            }
        }

        /// <summary>
        /// This fills `Setup` from an existing settings.xml, using the three paths `WriteSetting`
        /// uses.
        /// </summary>
        public void ReadSettingInfo(XPathNavigator nav)
        {
            {
                Log.Current.LogDebug($"reading InstanceName info from settings.xml");
                _window.Setup.InstanceName = SettingsHelper.ReadStringNode(nav, @"/Settings/InstanceName");
            }
            {
                Log.Current.LogDebug($"reading InstanceAuthenticationKey info from settings.xml");
                _window.Setup.InstanceAuthenticationKey = SettingsHelper.ReadStringNode(nav, @"/Settings/InstanceAuthenticationKey");
            }
            {
                Log.Current.LogDebug($"reading ControlInstanceURL info from settings.xml");
                _window.Setup.ControlInstanceURL = SettingsHelper.ReadStringNode(nav, @"/Settings/ControlInstanceURL");
            }
        }

        /// <summary>
        /// The authentication panel is visible only for Tenant and collapsed for every other type,
        /// Hosted included.
        /// </summary>
        public void BeforeShow()
        {
            this.pnl_controlInstanceAuth.Visibility = _window.Setup.ServerType == ServerType.Tenant ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
