/*
 * A modal dialog that asks for an application pool name. Save copies the text box into
 * ApplicationPoolName and closes with a true result, and Cancel closes with false.
 */
using System.Windows;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for AddApplicationPool.xaml
    /// </summary>
    public partial class AddApplicationPool : Window
    {
        public AddApplicationPool()
        {
            InitializeComponent();
        }
        public string ApplicationPoolName { get; set; }


        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            ApplicationPoolName = applicationPoolName.Text;
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
