/*
 * Lets the user choose the server type and stores it in Setup. DoWork maps the radio buttons to
 * Setup.ServerType, along with the offline and dynamic-loading flags. WriteSetting and
 * ReadSettingInfo carry the type through the settings XML as its name. BeforeShow and
 * AfterStepCompleted show the main window's advanced-settings check box only while this step is on
 * screen.
 */
using PelriVik.Utilities;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for ServerTypeStep.xaml
    /// </summary>
	public partial class ServerTypeStep : BaseWizardStep, ISettingWriter, ISettingReader, IBeforeShowUI, IAfterStepCompleted
    {
        public ServerTypeStep(MainWindow window) : base(window)
        {
            this.InitializeComponent();
        }
        
        public override int Order => 2;

        public override string Title => "Select Installation Type";

        public override string Description => "Select the type of installation for this server.";
        
        public override bool CanSkipStep => _window.Setup.IsInstalledOnLocalMachine;

        public override void DoWork(object sender, DoWorkEventArgs e)
        {
            base.DoWork(sender, e);
            // GetServerTypeFromUIControls reads radio buttons, so it runs inside
            // Dispatcher.Invoke.
            Dispatcher.Invoke(() =>
            {
                _window.Setup.ServerType = GetServerTypeFromUIControls();
            });
        }

        private ServerType GetServerTypeFromUIControls()
        {

            // Repository returns early, so the offline and dynamic-loading flags keep their
            // earlier values.
            if (rbRepositoryServer.IsChecked == true)
                return ServerType.Repository;

            // Failover and free trial both end up as Standard. The offline flag is only ever set
            // to true here and is never cleared by choosing another type.
            if (rbFailoverServer.IsChecked == true)
                _window.Setup.CheckInstallServerOfflineMode = true;
            // Any Standard choice other than free trial resets dynamic loading to false.
            if (rbFreeTrialServer.IsChecked == true)
                _window.Setup.AllowDynamicLoadingLocals = true;
            else
                _window.Setup.AllowDynamicLoadingLocals = false;
            return ServerType.Standard;
        }


        public void WriteSetting(XmlDocument xdoc)
        {
            if (xdoc == null)
                return;
            Log.Current.LogDebug("writting ApplicationServer info into settings.xml");
            // Development has no radio button in this step, but a value read from settings is
            // written back unchanged.
            switch (_window.Setup.ServerType)
            {
                case ServerType.Standard:
                    SettingsHelper.WriteStringNode(xdoc, "/Settings/ServerType", "Standard");
                    break;
                case ServerType.Development:
                    SettingsHelper.WriteStringNode(xdoc, "/Settings/ServerType", "Development");
                    break;
                case ServerType.Repository:
                    SettingsHelper.WriteStringNode(xdoc, "/Settings/ServerType", "Repository");
                    break;

            }
            // The Offline node is written only when the flag is true, so a false value adds no
            // node.
            if (_window.Setup.CheckInstallServerOfflineMode)
            {
                Log.Current.LogDebug("Setting server offline in settings.xml");
                SettingsHelper.WriteStringNode(xdoc, "/Settings/Offline", _window.Setup.CheckInstallServerOfflineMode.ToString().ToLower());
            }
        }
        public void ReadSettingInfo(System.Xml.XPath.XPathNavigator nav)
        {
            Log.Current.LogDebug("reading ApplicationServer info from settings.xml");
            string strType = PelriVik.Utilities.SettingsHelper.ReadStringNode(nav, "/Settings/ServerType");
            // A missing or unknown name falls back to Standard.
            switch (strType)
            {
                case "Development":
                    _window.Setup.ServerType = ServerType.Development;
                    break;
                case "Repository":
                    _window.Setup.ServerType = ServerType.Repository;
                    break;
                default:
                    _window.Setup.ServerType = ServerType.Standard;
                    break;
            }
            string dynamicLocalModuleLoading = PelriVik.Utilities.SettingsHelper.ReadStringNode(nav, "/Settings/DynamicLocalModuleLoading");
            // Boolean.Parse throws on a missing or non-boolean value. The empty catch then leaves
            // the flag as it was.
            try
            {
                _window.Setup.AllowDynamicLoadingLocals = Boolean.Parse(dynamicLocalModuleLoading);
            }
            catch
            {
            }
        }

        public void BeforeShow()
        {
            _window.checkAdvancedSettings.Visibility = Visibility.Visible;
        }
        public void AfterStepCompleted()
        {
            _window.checkAdvancedSettings.Visibility = Visibility.Collapsed;
        }
    }
}
