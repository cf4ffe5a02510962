/*
 * Wizard step, sixth in order and listed in the navigation list, that shows upgrade instructions
 * and is offered only when the setup detects an older version.
 */
using System.ComponentModel;
using System.Windows;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for WarningForUpgradeFromOld.xaml
    /// </summary>
    public partial class WarningForUpgradeFromOld : BaseWizardStep, IShowInNavigationList, IBeforeShowUI
    {
        public WarningForUpgradeFromOld(MainWindow window) : base(window)
        {
            InitializeComponent();
            _window = window;
        }

        public override int Order => 6;

        public override string Title => "Decisions 7 Upgrade Warning";

        public override string Description => "Instructions about running Decisions 7 and older versions on the same systems.";

        /// <summary>
        /// When the setup detects no older version, this step may be skipped.
        /// </summary>
        public override bool CanSkipStep => !_window.Setup.IsOlderVersionDetected;

        public bool IsActive { get; set; }
        public string DisplayText { get => "Decisions 7 Upgrade Warning"; }

        public void BeforeShow()
        {
            _window.listSteps.ItemsSource = _window.NavigationListSteps;
        }
    }
}
