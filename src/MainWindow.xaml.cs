using PelriVik.WizUI;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace PelriVik
{
    /// <summary>
    /// The wizard: shows the steps in Order, skipping those that can be skipped, with the
    /// navigation list beside them. Its DataContext is the setup the pages bind to.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by the /postgres argument: PostgreSQL is offered on the database page.
        /// </summary>
        public static bool ALLOW_POSTGRES;
        /// <summary>
        /// Set by the /superadmin argument: the module pages are shown.
        /// </summary>
        public static bool SUPER_ADMIN_MODE;

        private WizardSetup setup;
        private IWizardStep currentStep;
        private List<IShowInNavigationList> navigationListSteps;

        /// <summary>
        /// A window that only carries a setup, as the console install makes it; it is not shown.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }

        public MainWindow(bool superAdmin) : this()
        {
            SUPER_ADMIN_MODE = superAdmin;
            WizardSetup newSetup = new WizardSetup();
            newSetup.Initialize();
            // The install record is read before the pages are made, since they set themselves up
            // for an installed server; the installed settings are read through the pages after.
            newSetup.ReadInstalledApplicationInfo();
            Setup = newSetup;
            WizardSteps = WizardStepsUtility.GetWizardStepsInstance(this);
            Setup.WizardSteps = WizardSteps;
            Setup.ReadInstalledSettings();

            DataBaseConfigurationStep databaseStep = WizardSteps.OfType<DataBaseConfigurationStep>().FirstOrDefault();
            if (databaseStep != null)
                databaseStep.radioPGSQL.Visibility = ALLOW_POSTGRES ? Visibility.Visible : Visibility.Collapsed;

            CurrentStep = WizardSteps[0];
        }

        /// <summary>
        /// Replacing the setup rebinds the pages to it.
        /// </summary>
        public WizardSetup Setup
        {
            get { return setup; }
            set
            {
                // What is installed on this machine stays when a setup is loaded from a file.
                if (setup != null)
                {
                    value.IsInstalledOnLocalMachine = setup.IsInstalledOnLocalMachine;
                    value.IsOlderVersionDetected = setup.IsOlderVersionDetected;
                }
                setup = value;
                if (WizardSteps != null)
                    setup.WizardSteps = WizardSteps;
                DataContext = setup;
                InstallStepsSet = false;
            }
        }

        /// <summary>
        /// Every step, in Order.
        /// </summary>
        public List<IWizardStep> WizardSteps { get; private set; }

        public IWizardStep CurrentStep
        {
            get { return currentStep; }
            set
            {
                if (value == null)
                    return;
                currentStep = value;
                listSteps.ItemsSource = NavigationListSteps;
                if (value is IBeforeShowUI beforeShow)
                    beforeShow.BeforeShow();
                txtTitle.Text = value.Title;
                txtDescription.Text = value.Description;
                stepContent.Content = value;
                panelNavigation.Visibility = value.ShowNavigationButtons ? Visibility.Visible : Visibility.Collapsed;
                btnBack.IsEnabled = GetPreviousStep() != null;
            }
        }

        /// <summary>
        /// False makes NavigationListSteps build the list again, as a setup change may change
        /// which steps are skipped.
        /// </summary>
        public bool InstallStepsSet { get; set; }

        /// <summary>
        /// The listed steps that are not skipped, the current one active.
        /// </summary>
        public List<IShowInNavigationList> NavigationListSteps
        {
            get
            {
                if (!InstallStepsSet || navigationListSteps == null)
                {
                    navigationListSteps = WizardSteps.Where(s => s is IShowInNavigationList && !s.CanSkipStep).Cast<IShowInNavigationList>().ToList();
                    InstallStepsSet = true;
                }
                foreach (IShowInNavigationList step in navigationListSteps)
                    step.IsActive = step == currentStep;
                return new List<IShowInNavigationList>(navigationListSteps);
            }
        }

        /// <summary>
        /// The next step in Order that cannot be skipped; null after the last.
        /// </summary>
        public IWizardStep GetNextStep()
        {
            return WizardSteps.Skip(WizardSteps.IndexOf(currentStep) + 1).FirstOrDefault(s => !s.CanSkipStep);
        }

        private IWizardStep GetPreviousStep()
        {
            return WizardSteps.Take(WizardSteps.IndexOf(currentStep)).LastOrDefault(s => !s.CanSkipStep);
        }

        public void ShowSpinner()
        {
            spinner.Visibility = Visibility.Visible;
            btnNext.IsEnabled = false;
            btnBack.IsEnabled = false;
            Cursor = Cursors.Wait;
        }

        public void HideSpinner()
        {
            spinner.Visibility = Visibility.Collapsed;
            btnNext.IsEnabled = true;
            btnBack.IsEnabled = GetPreviousStep() != null;
            Cursor = null;
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            CurrentStep.StartWork();
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentStep is INavigateToBeforeStep navigateBack)
                navigateBack.ResetToBefore();
            CurrentStep = GetPreviousStep();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to cancel the setup?", "Cancel Installation", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                Close();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            (CurrentStep as SystemRequirementStep)?.btnRefresh_Click(sender, e);
        }
    }
}
