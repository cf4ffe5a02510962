/*
 * Opening wizard page that offers install or update, removal, service restart and settings
 * editing. Its buttons are enabled according to whether the product is already installed on this
 * machine. Removal and restart run off the UI thread, on a Task or the thread pool, and push each
 * status text and button change back through the dispatcher. A restart either stops and starts
 * Windows services or runs iisreset and polls the base URL, depending on the hosting type. Every
 * setup property change clears the window's InstallStepsSet flag, and the uninstall-completed
 * message resets the page.
 */
using PelriVik.Utilities;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelriVik.WizUI
{
	/// <summary>
	/// Interaction logic for InstallerInitialStep.xaml
	/// </summary>
	public partial class InstallerInitialStep : BaseWizardStep
	{
		public InstallerInitialStep(MainWindow mainWindow)
			: base(mainWindow)
		{
			this.InitializeComponent();
			this.SetControlsState();
			// From here on, every property change raised by the setup passes through
			// Setup_PropertyChanged.
			this._window.Setup.PropertyChanged += this.Setup_PropertyChanged;
		}

		public override int Order { get { return 0; } }
		public override string Title { get { return "Installation Type"; } }
        
		public override string Description { get { return "The wizard guides you through installing, updating, and removing the Decisions Platform"; } }
		/// <summary>
		/// Shared navigation is hidden, so this page advances itself through btnReinstall_Click.
		/// </summary>
		public override bool ShowNavigationButtons { get { return false; } }

		/// <summary>
		/// The installed branch enables reinstall, remove, restart and edit settings and labels the
		/// main button UPDATE. The other branch disables remove and restart and labels it INSTALL,
		/// but leaves btnReinstall and btnEditSetting as the XAML or an earlier call set them.
		/// </summary>
		private void SetControlsState()
		{
			if (this._window.Setup.IsInstalledOnLocalMachine)
			{
				this.btnReinstall.IsEnabled = true;
				this.btnRemove.IsEnabled = true;
				this.btnRemove.Visibility = Visibility.Visible;
				this.txtInstall.Text = "UPDATE";
				this.cbChangeSettings.Visibility = Visibility.Visible;
				this.btnRestartService.IsEnabled = true;
				this.btnEditSetting.IsEnabled = true;
			}
			else
			{
				this.btnRemove.IsEnabled = false;
				this.btnRemove.Visibility = Visibility.Collapsed;
				this.txtInstall.Text = "INSTALL";
				this.btnRestartService.IsEnabled = false;
				this.cbChangeSettings.Visibility = Visibility.Collapsed;
			}
		}

		private void btnReinstall_Click(object sender, RoutedEventArgs e)
		{
			// An existing local install means ReInstall, the UPDATE path; otherwise it is a custom
			// install. GetNextStep then picks the following step from that choice.
			if (this._window.Setup.IsInstalledOnLocalMachine)
				this._window.Setup.InstallType = InstallType.ReInstall;
			else
				this._window.Setup.InstallType = InstallType.InstallCustom;

			this._window.CurrentStep = this._window.GetNextStep();
		}

		private void btnRemove_Click(object sender, RoutedEventArgs e)
		{
			MessageBoxResult dResult = MessageBox.Show("Are you sure you want to remove " + this._window.Setup.CompanyName + " Applications from computer?",
									   "Remove " + this._window.Setup.CompanyName + " applications", MessageBoxButton.YesNo, MessageBoxImage.Question);
			if (dResult == MessageBoxResult.Yes)
			{
				// Every action button is disabled before the background removal starts, so no
				// second action can begin while it runs.
				this.btnRemove.IsEnabled = false;
				this.Cursor = Cursors.Wait;
				this.txtRemove.Text = "REMOVING . . .";
				this.btnReinstall.IsEnabled = false;
				this.btnRestartService.IsEnabled = false;
				this.btnEditSetting.IsEnabled = false;
				cbChangeSettings.Visibility = Visibility.Collapsed;
				// UnInstall runs on a pool task. WPF controls may only be touched on their owning
				// thread, so all UI updates go back through Dispatcher.Invoke.
				Task.Run(() =>
				{
					try
					{
						this._window.Setup.UnInstall(new ConsoleReporter(), true);
						this.Dispatcher.Invoke(new Action(() =>
						{
							this.Cursor = Cursors.Arrow;
							this.AfterUninstallCompleted();
						}));
					}
					catch (Exception ex)
					{
						MessageBox.Show("Error Uninstalling Decisions." + Environment.NewLine + "Error Message : " + ex.Message, "Error Uninstalling Decisions", MessageBoxButton.OK, MessageBoxImage.Error);
						this.Dispatcher.Invoke(new Action(() =>
						{
							this.Cursor = Cursors.Arrow;
							this.btnReinstall.IsEnabled = true;
							this.txtRemove.Text = "REMOVE";
							// On failure, SetControlsState re-derives the button states from
							// whether the product still counts as installed.
							this.SetControlsState();
						}));
					}
				});
			}
		}

		/// <summary>
		/// InitializeComponent is called again, and Setup.Initialize runs before SetControlsState,
		/// so the button states follow IsInstalledOnLocalMachine as Initialize leaves it.
		/// ReadInstalledApplicationInfo runs last.
		/// </summary>
		private void AfterUninstallCompleted()
		{
			this.btnReinstall.IsEnabled = true;
			this.txtRemove.Text = "REMOVE";
			this.InitializeComponent();
			this._window.Setup.Initialize();
			this.SetControlsState();
			this._window.Setup.ReadInstalledApplicationInfo();
		}

		private void Setup_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The flag is cleared for any property change, not only InstallMessage.
			this._window.InstallStepsSet = false;
			string propertyName = e.PropertyName;
			WizardSetup setup = sender as WizardSetup;
			if (propertyName == "InstallMessage")
			{
				string message = setup.InstallMessage;
				if (message == WizardSetup.UNINSTALL_COMPLETED_MESSAGE)
				{
					// The page is reset from here only for the uninstall-completed message and
					// only while InstallType is InstallCustom.
					if (this._window.Setup.InstallType == InstallType.InstallCustom)
						this.AfterUninstallCompleted();
				}
			}
		}

		private void btnRestartService_Click(object sender, RoutedEventArgs e)
		{
			MessageBoxResult dResult = MessageBox.Show("Are you sure you want to Restart Services?",
											"Restart Services", MessageBoxButton.YesNo, MessageBoxImage.Question);


			if (dResult == MessageBoxResult.Yes)
			{
				this.cbChangeSettings.Visibility = Visibility.Collapsed;
				this.btnReinstall.IsEnabled = false;
				this.btnRemove.IsEnabled = false;
				// Hidden, not Collapsed, so the Remove button keeps its layout space while the
				// restart runs.
				this.btnRemove.Visibility = Visibility.Hidden;
				this.btnEditSetting.IsEnabled = false;
				this.txtRestartService.Text = "STOPPING...";
				this.btnRestartService.IsEnabled = false;

				// This handler runs on the UI thread, so Dispatcher.CurrentDispatcher is the UI
				// dispatcher. It is passed as the work item state so the pool thread can post
				// status updates.
				if (this._window.Setup.HostingType == HostingOptions.SelfHosting)
					ThreadPool.QueueUserWorkItem(this.RestartService, Dispatcher.CurrentDispatcher);
				else
					ThreadPool.QueueUserWorkItem(this.RestartIISAndLoadApplication, Dispatcher.CurrentDispatcher);
			}

		}

		private void btnEditSetting_Click(object sender, RoutedEventArgs e)
		{
			var curLoc = WizardSetup.GetDecisionsServerPath();
			// A null server path leaves nothing to edit, so the handler returns without a message.
			if (curLoc == null)
				return;
			if (Directory.Exists(curLoc))
			{
				Log.Current.LogDebug($"Application seems to be already installed at '{curLoc}'");
				var settingFilePath = Path.Combine(curLoc, "Settings.xml");
				if (File.Exists(settingFilePath)) {
					try
					{
						var frameworkPath = Path.Combine(WizardSetup.GetDecisionsServerBinariesPath(), "DecisionsFramework.dll");

						// Loading from a byte array does not keep the DLL file open. The same
						// Assembly instance goes to ReadSettingFile and to the settings window, so
						// both resolve settings types from it.
						var assembly = System.Reflection.Assembly.Load(File.ReadAllBytes(frameworkPath));
						var settingsObject = SettingsHelper.ReadSettingFile(settingFilePath, assembly);

						if (settingsObject != null)
						{
							SettingsWindow dec = new SettingsWindow();
							dec.propertyGrid.SelectedObject = settingsObject;
							dec.decAssembly = assembly;
							dec.Owner = Application.Current.MainWindow;
							dec.WindowStartupLocation = WindowStartupLocation.CenterOwner;
							dec.ShowDialog();
						}
						else
							MessageBox.Show("Settings file could not be read.");
					}
					catch (Exception ex)
					{
						Log.Current.LogError(ex, "Error loading during Settings.xml file");
						MessageBox.Show("Settings file could not be read." + Environment.NewLine + "Error Message : " + ex.Message);
					}
				}
			}
			else
				Log.Current.LogError("SHM service is installed on a location that doesn't exists");
		}

		/// <summary>
		/// Runs on a pool thread. It resets IIS, then requests the base URL and treats 200, 302 or
		/// 301 as the site being back, which restores the buttons. A null request object becomes a
		/// UriFormatException so it takes the same error path.
		/// </summary>
		private void RestartIISAndLoadApplication(object state)
		{
			Dispatcher dispatcher = state as Dispatcher;

			try
			{
				DoIISReset();
				HttpWebRequest hwr = this._window.Setup.GetHttpWebRequest(this._window.Setup.TxtBaseUrl);
				if (hwr != null)
				{
					// 900000 ms is 15 minutes allowed for the first response after the reset.
					hwr.Timeout = 900000;
					dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
						{
							this.txtRestartService.Text = "WAITING...";
						}));
					using HttpWebResponse response = hwr.GetResponse() as HttpWebResponse;
                    if (response.StatusCode == System.Net.HttpStatusCode.OK
                        || response.StatusCode == System.Net.HttpStatusCode.Found
                        || response.StatusCode == System.Net.HttpStatusCode.Moved)
					{
						dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
							{
								this.btnReinstall.IsEnabled = true;
								this.btnRemove.IsEnabled = true;
								this.btnRestartService.IsEnabled = true;
								this.cbChangeSettings.Visibility = Visibility.Visible;
								this.SetControlsState();
								this.txtRestartService.Text = "RESTART SERVICE";
							}));
					}
				}
				else
					throw new UriFormatException("Invalid URL " + this._window.Setup.TxtBaseUrl);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error Restarting Service.  You may not have enough permissions to run the installer." +
					Environment.NewLine + "Error Message : " + ex.Message, "Error Restarting Service", MessageBoxButton.OK, MessageBoxImage.Error);
				// On error, SetControlsState re-enables buttons according to install state and the
				// label shows RESTART ERROR.
				dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
					{
						this.SetControlsState();
						this.txtRestartService.Text = "RESTART ERROR";
					}));
			}
		}

		/// <summary>
		/// Stops the watcher service and then the main service, and waits a second. It then starts
		/// only SERVICE_NAME and watches its status.
		/// </summary>
		private void RestartService(object state)
		{
			try
			{
				Dispatcher dispatcher = state as Dispatcher;
				ServiceHelper.StopApplicationService(null, WizardSetup.WATCHER_SERVICE_NAME, WizardSetup.WATCHER_SERVICE_DISPLAY_NAME);
				ServiceHelper.StopApplicationService(null, WizardSetup.SERVICE_NAME, WizardSetup.SERVICE_DISPLAY_NAME);
				Thread.Sleep(1000);
				dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
					{
						this.txtRestartService.Text = "STARTING...";
					}));

				ServiceHelper.StartApplicationService(WizardSetup.SERVICE_NAME);

				using ServiceController ctrl = new ServiceController(WizardSetup.SERVICE_NAME);

				// The loop ends on Running or on any status other than StartPending, for example
				// Stopped after a failed start. Each pass waits 1 s and calls Refresh, because
				// ServiceController keeps its cached Status until refreshed.
				while (ctrl.Status != ServiceControllerStatus.Running)
				{
					Thread.Sleep(1000);
					ctrl.Refresh();
					dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
						{
							this.txtRestartService.Text = "WAITING...";
						}));
					if (ctrl.Status != ServiceControllerStatus.StartPending)
					{
						break;
					}
				}

				if (ctrl.Status != ServiceControllerStatus.Running)
					MessageBox.Show("Problem starting the service, please check your logs.");
				// The buttons are restored whether or not the service reached Running.
				dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
					{
						this.btnReinstall.IsEnabled = true;
						this.btnRemove.IsEnabled = true;
						this.btnRestartService.IsEnabled = true;
						this.cbChangeSettings.Visibility = Visibility.Visible;
						this.SetControlsState();
						this.txtRestartService.Text = "RESTART SERVICE";
					}));
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error Restarting Service.  You may not have enough permissions to run the installer." +
					Environment.NewLine + "Error Message : " + ex.Message, "Error Restarting Service", MessageBoxButton.OK, MessageBoxImage.Error);
				// The dispatcher is cast again here because the try block's local variable is out
				// of scope in the catch.
				Dispatcher dispatcher = state as Dispatcher;
				dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
					{
						this.SetControlsState();
						this.txtRestartService.Text = "RESTART ERROR";
					}));
			}
		}

		/// <summary>
		/// Runs iisreset.exe directly without the shell and blocks until it exits. The URL request
		/// in RestartIISAndLoadApplication therefore starts only after the reset has finished.
		/// </summary>
		private static void DoIISReset()
		{
			using Process iisProcess = new Process();
			iisProcess.StartInfo.FileName = "iisreset.exe";
			iisProcess.StartInfo.RedirectStandardOutput = true;
			iisProcess.StartInfo.UseShellExecute = false;
			iisProcess.Start();
			iisProcess.WaitForExit();
		}
	}
}
