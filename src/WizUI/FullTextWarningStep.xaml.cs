/*
 * Wizard step that shows a warning about SQL full-text search. It is skipped when full-text search
 * is reported as enabled, or when an existing local install is being updated without changing
 * settings.
 */
using PelriVik.Utilities;

namespace PelriVik.WizUI
{
	public partial class FullTextWarningStep : BaseWizardStep, IShowInNavigationList
	{
		public FullTextWarningStep(MainWindow window) : base(window)
		{
			this.InitializeComponent();
			this._window = window;
		}
		public override int Order
		{
			get
			{
				return 6;
			}
		}

		public override string Title
		{
			get
			{
				return "SQL Full Text Warning";
			}
		}

		public override string Description
		{
			get
			{
				return "Instructions and Warning about Full Text Search Available.";
			}
		}

		public override bool CanSkipStep
		{
			get
			{
				// The database check runs first on every read of this property. The install-state
				// test is reached only when that check returns false.
				return DbHelper.CheckFTSEnabled() 
					|| (this._window.Setup.IsInstalledOnLocalMachine && !this._window.Setup.ChangeSettingsOnUpdate);
			}
		}

		public bool IsActive { get; set; }

		public string DisplayText
		{
			get
			{
				return "Full Text Warning";
			}
		}
	}
}
