using PelriVik.Utilities;
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Edits the installed server's Settings.xml as the server's own settings object, and saves it
    /// back.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The server's framework assembly the settings type comes from; it was loaded from its
        /// bytes, so it is handed out when the serializer asks for it by name.
        /// </summary>
        public Assembly decAssembly;

        public SettingsWindow()
        {
            InitializeComponent();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            ResolveEventHandler resolve = (s, args) => decAssembly != null && args.Name == decAssembly.FullName ? decAssembly : null;
            AppDomain.CurrentDomain.AssemblyResolve += resolve;
            try
            {
                SettingsHelper.SaveSettingFile(Path.Combine(WizardSetup.GetDecisionsServerPath(), "Settings.xml"), propertyGrid.SelectedObject);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Log.Current.LogError(ex, "Error saving Settings.xml");
                MessageBox.Show("Settings could not be saved: " + ex.Message, "Error");
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= resolve;
            }
        }
    }
}
