/*
 * Shows the wizard's closing page. BeforeShow stretches the window's layout root over two grid
 * rows and picks a success or error image, message and option panel from the setup's install
 * status. It then appends the collected installation messages. The button handlers either close
 * the window (optionally opening the base URL first), open the installer log, or return to the
 * first wizard step. AfterStepCompleted puts the layout root back to one row, so it pairs with
 * BeforeShow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace PelriVik.WizUI
{
	/// <summary>
	/// Interaction logic for FinalStep.xaml
	/// </summary>
	public partial class FinalStep : BaseWizardStep, IBeforeShowUI, IShowInNavigationList, IOverrideNavigationButton, IAfterStepCompleted
	{
		public FinalStep(MainWindow mainWindow)
			: base(mainWindow)
		{
			this._window = mainWindow;
			InitializeComponent();
		}

		#region IWizardStep

		public override int Order { get { return 18; } }
		public override string Title { get { return "Installation Finished"; } }
		public override string Description { get { return ""; } }
		/// <summary>
		/// The shared navigation buttons are hidden on this page, which leaves its own button
		/// handlers below as the only way onward.
		/// </summary>
		public override bool ShowNavigationButtons { get { return false; } }
		#endregion

		#region IShowInNavigationList

		public bool IsActive { get; set; }

		public string DisplayText
		{
			get
			{
				return "Done";
			}
		}
		#endregion

		#region IBeforeShowUI Members

        public void BeforeShow()
        {
            // This two-row span stays in place until AfterStepCompleted sets it back to 1, which
            // btnStartOver_Click does before leaving the page.
            Grid.SetRowSpan(this._window.LayoutRoot, 2);

            // A status other than Success or Error matches neither branch, so the image, text and
            // panels stay as the XAML or an earlier call left them.
            if (this._window.Setup.InstallStatus == InstallStatusEnum.Success)
            {
                this.FinishInstallImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/img/ok.png", UriKind.Relative));
                this.txtFinishInstallMessage.Text = "Decisions application installed successfully";
                this.SuccessInstallOptions.Visibility = Visibility.Visible;
                this.FailedInstallOptions.Visibility = Visibility.Collapsed;
            }
            else if (this._window.Setup.InstallStatus == InstallStatusEnum.Error)
            {
                this.FinishInstallImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/img/error.png", UriKind.Relative));
                this.txtFinishInstallMessage.Text = "There was error in installation process";
                this.SuccessInstallOptions.Visibility = Visibility.Collapsed;
                this.FailedInstallOptions.Visibility = Visibility.Visible;
            }

            this.SetMessages(this._window.Setup.InstallationMessages);
        }

        /// <summary>
        /// Each line is appended with a two-space indent and a newline, so lines "a" and "b" add "
        /// a\n  b\n". Nothing is cleared first, which is why btnStartOver_Click empties the box. An
        /// empty list appends nothing but still scrolls.
        /// </summary>
        public void SetMessages(System.Collections.ObjectModel.ObservableCollection<string> list)
        {
            foreach (string line in list)
            {
                this.txtMessages.Text += "  " + line + "\n";
            }

            this.txtMessages.ScrollToEnd();
        }
        #endregion

        private void btnFinish_Click(object sender, RoutedEventArgs e)
        {
			// IsChecked is a nullable bool, so comparing with true treats an indeterminate check
			// box as unchecked.
			if (this.checkLaunchPortalAfterInstallation.IsChecked == true)
			{
				try
				{
					// A failure to open the URL is only logged, so the window still closes
					// afterwards.
					this.TryOpenIE();
				}
				catch (Exception ex)
				{
					Log.Current.LogError(ex.ToString());
				}

				this._window.Close();
			}
			else
			{
				this._window.Close();
			}
		}

		private void btnStartOver_Click(object sender, RoutedEventArgs e)
		{
			// The one-row layout is restored and the old messages are cleared before returning to
			// the first entry of WizardSteps. The clearing matters because SetMessages only
			// appends.
			this.AfterStepCompleted();
			this._window.Setup.InstallationMessages.Clear();
			this.txtMessages.Text = string.Empty;
			this._window.CurrentStep = this._window.WizardSteps[0];
		}

		private void btnShowLogs_Click(object sender, RoutedEventArgs e)
		{
            Log.Current.Close();
            string fileName = AppDomain.CurrentDomain.FriendlyName;
            // The path is built from the app domain's friendly name under
            // SourcePath\InstallerLogs. For example, a friendly name of Setup.exe gives
            // InstallerLogs\Setup.exe.log.
            string logPath = Path.Combine(this._window.Setup.SourcePath, "InstallerLogs", $"{fileName}.log");
            Process p = new Process();
            p.StartInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = logPath,
            };
            p.Start();
        }

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			this._window.Close();
		}

		private void TryOpenIE()
		{
			// The shell opens the base URL with the default handler. Any exception propagates to
			// btnFinish_Click, which logs it.
			Process.Start(new ProcessStartInfo(this._window.Setup.TxtBaseUrl) { UseShellExecute = true });
		}

        public void AfterStepCompleted()
        {
            Grid.SetRowSpan(this._window.LayoutRoot, 1);
        }
    }
}
