/*
 * Final review step that can save the collected Setup to a file before installation. Checking the
 * save option opens a save dialog and keeps the chosen path in a field. DoWork later reads both
 * check boxes on the UI thread and writes through WriteInstallerSetup when the encryption option
 * is checked, otherwise through WriteSettings.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using PelriVik.Utilities;
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for ReviewInstallerOptionsStep.xaml
    /// </summary>
	public partial class ReviewInstallerOptionsStep : BaseWizardStep, IShowInNavigationList
    {
        /// <summary>
        /// Shared between the checked handler and DoWork. While it is empty or whitespace, DoWork
        /// writes nothing.
        /// </summary>
        private string saveSettingfilePath = string.Empty;
        
        public ReviewInstallerOptionsStep(MainWindow window) : base(window)
		{
			this.InitializeComponent();
            PanelSaveSettingsFile.Visibility = Visibility.Visible;
        }
        
        public override int Order => 16;

        public override string Title => "Review Install Options";
        public override string Description => "Check all of your selections before the installation begins.";
    	#region Implementation of IShowInNavigationList
        
        public bool IsActive { get; set; }

        public string DisplayText
        {
            get { return Title; }
        }

        #endregion

        public override void DoWork(object sender, DoWorkEventArgs e)
        {
            base.DoWork(sender, e);
            // IsChecked is bool?, and the comparisons with true below treat null like false.
            bool? saveToFile = null, encryptedSetting = null;
            Dispatcher.Invoke(() =>
            {                
                saveToFile = checkSaveToFile.IsChecked;
                encryptedSetting = encryptedSettingFile.IsChecked;
            });
            var fileName = saveSettingfilePath;
            if (saveToFile == true)
            {
                if (encryptedSetting == true && !String.IsNullOrWhiteSpace(fileName))
                    _window.Setup.WriteInstallerSetup(fileName);
                else if (!String.IsNullOrWhiteSpace(fileName))
                    _window.Setup.WriteSettings(fileName);
            }
        }

        /// <summary>
        /// CheckSave To File Event. Asks for the target file and turns on encryption when the user checks the Save To File option
        /// </summary>
        private void checkSaveToFile_Checked(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            // Encryption is offered and checked by default each time saving is turned on.
            encryptedSettingFile.Visibility = Visibility.Visible;
            encryptedSettingFile.IsChecked = true;
            saveFileDialog.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
            bool? result = saveFileDialog.ShowDialog();
            if (result == true)
                saveSettingfilePath = saveFileDialog.FileName;
            else
                checkSaveToFile.IsChecked = false;
           
        }

        private void checkSaveToFile_Unchecked(object sender, RoutedEventArgs e)
        {
            // Only hides the option; its checked state and the saved path stay, and DoWork ignores
            // them while saving is unchecked.
            encryptedSettingFile.Visibility = Visibility.Collapsed;
        }
    }
}
