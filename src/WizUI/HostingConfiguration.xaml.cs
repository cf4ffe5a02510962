/*
 * Wizard step that lets the user choose between self hosting and IIS hosting. The radio buttons
 * start from the setup's HostingType, and every change writes the choice back to the setup. The
 * step is skipped unless advanced settings were requested and the product is not already installed
 * locally.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace PelriVik.WizUI
{
	public partial class HostingConfiguration : BaseWizardStep, IShowInNavigationList
	{
		public HostingConfiguration(MainWindow mainWindow) : base(mainWindow)
		{
			this.InitializeComponent();
			this.radioSelfHosting.IsChecked = this._window.Setup.HostingType == PelriVik.HostingOptions.SelfHosting;
			this.radioIISHosting.IsChecked = this._window.Setup.HostingType == PelriVik.HostingOptions.IISHosting;
		}

		/// <summary>
		/// The chosen mechanism decides the checks, the pages and how the server is hosted.
		/// </summary>
		private void HostingChanged(object sender, RoutedEventArgs e)
		{
			// Any state other than a checked self-hosting radio, including null, records IIS
			// hosting.
			this._window.Setup.HostingType = this.radioSelfHosting.IsChecked == true ? PelriVik.HostingOptions.SelfHosting : PelriVik.HostingOptions.IISHosting;
		}
		public override int Order
		{
			get
			{
				return 7;
			}
		}

		public override string Title
		{
			get
			{
				return "Hosting Options";
			}
		}

		public override string Description
		{
			get
			{
				return "Advanced settings for select Hosting Mechanism";
			}
		}

		public override bool CanSkipStep
		{
			get
			{
				// Both conditions must fail for the step to show: advanced settings were requested
				// and there is no local install.
				return !this._window.Setup.CheckAdvancedSettings 
					|| this._window.Setup.IsInstalledOnLocalMachine; 
			}
		}

		public bool IsActive { get; set; }

		public string DisplayText
		{
			get
			{
				return this.Title;
			}
		}

		private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			// The link opens through "cmd /c start" with no console window. Marking the event
			// handled stops it routing any further.
			Process.Start(new ProcessStartInfo("cmd", "/c start " + e.Uri.AbsoluteUri) { CreateNoWindow = true });
			e.Handled = true;
		}
	}
}
