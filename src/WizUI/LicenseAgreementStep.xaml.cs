/*
 * Shows the license agreement and keeps the wizard's Next button disabled until the agreement box
 * is ticked. Construction loads the RTF text, preferring a License.rtf beside the running assembly
 * and falling back to the embedded Text/License.rtf resource. It also sets the step as its own
 * data context. Before the step shows, BeforeShow empties the navigation list, so no steps are
 * listed beside the agreement.
 */
using System;
using System.Windows;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Collections.Generic;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for LicenseAgreementStep.xaml
    /// </summary>
    public partial class LicenseAgreementStep : BaseWizardStep, IBeforeShowUI
    {
        public LicenseAgreementStep(MainWindow mainWindow)
            : base(mainWindow)
        {
            InitializeComponent();
            // Initialize runs after InitializeComponent because it uses checkAgree and tbLicense.
            this.Initialize();
        }

        public void Initialize()
        {
            // Any failure, including one in the fallback load, is swallowed. The license box then
            // stays unfilled while the Next state set below is kept.
            try
            {
                ToggleNextButtonDisability();
                // Makes this step's own properties, such as ShowBackButton, available to bindings.
                DataContext = this;

                string licensePath = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "License.rtf");

                if (File.Exists(licensePath))
                {
                    try
                    {
                        byte[] fileBytes = File.ReadAllBytes(licensePath);
                        MemoryStream memoryStream = new MemoryStream(fileBytes);
                        // Loading into the selection puts the RTF content into the box. A read or
                        // parse failure falls back to the embedded copy.
                        tbLicense.Selection.Load(memoryStream, DataFormats.Rtf);
                    }
                    catch (Exception)
                    {
                        var rs = Application.GetResourceStream(new Uri("Text/License.rtf", UriKind.Relative));
                        tbLicense.Selection.Load(rs.Stream, DataFormats.Rtf);
                    }
                }
                else
                {
                    // With no file on disk, the embedded copy is used.
                    var rs = Application.GetResourceStream(new Uri("Text/License.rtf", UriKind.Relative));
                    tbLicense.Selection.Load(rs.Stream, DataFormats.Rtf);
                }
            }
            catch (Exception)
            {
            }
        }

        public Visibility ShowBackButton
        {
            get
            {
                // The back button shows only when the product is already installed on this
                // machine.
                if (_window.Setup.IsInstalledOnLocalMachine)
                {
                    return Visibility.Visible;
                }
                else
                    return Visibility.Collapsed;
            }
        }

        public override int Order
        {
            get { return 1; }
        }

        public override string Title
        {
            get { return "License Agreement"; }
        }

        public override string Description
        {
            get { return "Please verify the License terms before installing the setup."; }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            ToggleNextButtonDisability();
        }

        private void ToggleNextButtonDisability()
        {
            // Only an explicit false disables Next. Checked or indeterminate (null) enables it.
            if (checkAgree.IsChecked == false)
                _window.btnNext.IsEnabled = false;
            else
                _window.btnNext.IsEnabled = true;
        }

        public void BeforeShow()
        {
            // An empty list clears the navigation entries while the agreement is shown.
            _window.listSteps.ItemsSource = new List<IShowInNavigationList>();
        }
    }
}
