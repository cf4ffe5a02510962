using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for WebApplicationSettings.xaml
    /// </summary>
    public partial class WebApplicationSettings : BaseWizardStep, IShowInNavigationList, IBeforeShowUI
    {
        public override int Order => 9;
        public override string Title => "Web Application";
        public override string Description => "Advanced settings for web application configuration.";

        /// <summary>
        /// The step picks the IIS site and application pool, so it is skipped for self hosting,
        /// and when installing on the local machine without changing settings on update.
        /// </summary>
        public override bool CanSkipStep => _window.Setup.HostingType == HostingOptions.SelfHosting || (_window.Setup.IsInstalledOnLocalMachine && !_window.Setup.ChangeSettingsOnUpdate);

        public bool IsActive { get; set; }
        public string DisplayText
        {
            get
            {
                return Title;
            }
        }

        public WebApplicationSettings(MainWindow mainWindow) : base(mainWindow)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds one radio button per site, pre-checking the one matching TxtSite. If listing
        /// fails, the error label is shown and the grid stays empty, so DoWork does not demand a
        /// site.
        /// </summary>
        private void PopulateIISSites()
        {
			string[] sites = new string[0];
            try
            {
                sites = Utilities.IISHelper.GetIISSites();
            }
            catch (Exception ex)
            {
                Log.Current.LogError(ex.Message);
                borderError.Visibility = Visibility.Visible;
                lblErrorWebsite.Visibility = Visibility.Visible;
                lblErrorWebsite.Text = "Error getting IIS sites";
            }
			var counter = 0;
			foreach (var site in sites)
			{
				var radioBtn = new RadioButton();
				radioBtn.Content = site;
				// Nothing is pre-checked when TxtSite matches no site, which forces an explicit
				// choice in DoWork.
				radioBtn.IsChecked = site == _window.Setup.TxtSite;
				radioBtn.GroupName = "rbWebsiteGroup";
				radioBtn.Height = 15;
				radioBtn.Click += rbWebsite_Click;
				radioBtn.SetValue(Grid.RowProperty, counter);
				radioBtn.Margin = new Thickness(15, 0, 0, 5);
				counter++;
				// Fixed 20-unit rows keep each 15-high button plus its 5 bottom margin on its own
				// line.
				grdWebsite.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
				grdWebsite.Children.Add(radioBtn);
			}
		}

        /// <summary>
        /// Unlike sites, an empty or failed pool list shows the create button instead of leaving
        /// the section blank.
        /// </summary>
        private void PopulateIISApplicationPools()
        {
			string[] appPools = new string[0];
            try
            {
                appPools = Utilities.IISHelper.GetIISApplicationPools();
            }
            catch (Exception ex)
            {
                Log.Current.LogError(ex.Message);
                borderError.Visibility = Visibility.Visible;
                lblErrorAppPool.Visibility = Visibility.Visible;
                lblErrorAppPool.Text = "Error getting IIS Application Pools";
            }
			if (appPools != null && appPools.Length > 0)
            {
                var counter = 0;
                foreach (var pool in appPools)
                {
                    grdAppPool.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                    var radioBtn = new RadioButton();
                    radioBtn.Content = pool;
                    // With no saved pool, the first pool is pre-checked, so a list of pools never
                    // starts unselected.
                    radioBtn.IsChecked = (pool == _window.Setup.TxtApplicationPool) || (String.IsNullOrEmpty(_window.Setup.TxtApplicationPool) && counter == 0);
                    radioBtn.GroupName = "rbAppPoolGroup";
                    radioBtn.Click += rbAppPool_Click;
                    radioBtn.SetValue(Grid.RowProperty, counter);
                    radioBtn.Height = 15;
                    radioBtn.Margin = new Thickness(15, 0, 0, 5);
                    grdAppPool.Children.Add(radioBtn);
                    counter++;
                }
            }
            else
            {
                addAppPool.Visibility = Visibility.Visible;
            }
        }

        private void rbWebsite_Click(object sender, RoutedEventArgs e)
        {
            this._window.Setup.TxtSite = ((RadioButton)sender).Content.ToString();
        }

        private void rbAppPool_Click(object sender, RoutedEventArgs e)
        {
            this._window.Setup.TxtApplicationPool = ((RadioButton)sender).Content.ToString();
        }

        /// <summary>
        /// Grid children are UI elements, so checks run on the dispatcher thread. Both checks can
        /// fail and show two messages; only the pool check has an else branch.
        /// </summary>
        public override void DoWork(object sender, DoWorkEventArgs e)
        {
            base.DoWork(sender, e);
            this.Dispatcher.Invoke(() =>
            {
				//If any radio buttons available for site name but no radio button
				//is checked for the site name then don't proceed with next step and
				//show error msg
                if (grdWebsite.Children.Count > 0 && !IsWebsiteSelected())
                {
                    System.Windows.MessageBox.Show("Please select a Site.");
                    this.hasStepCompleted = false;
                }
				//If any radio buttons available for app pool name but no radio button
				//is checked for the app pool name then don't proceed with next step and
				//show error msg
                if (grdAppPool.Children.Count > 0 && !IsApplicationPoolSelected()) 
                {
                    System.Windows.MessageBox.Show("Please select an Application Pool.");
                    this.hasStepCompleted = false;
                }
				else
                {
                    // Copies the checked pool back into setup, covering the pre-checked default
                    // that was never clicked.
                    var appPools = grdAppPool.Children.OfType<RadioButton>().ToList();
                    if (appPools?.FirstOrDefault(t => t.IsChecked == true) != null)
                    {
                        _window.Setup.TxtApplicationPool = appPools.FirstOrDefault(t => t.IsChecked == true)?.Content?.ToString();
                    }
                }
            });

        }

		//Returns true if radio button for site name is checked
		private bool IsWebsiteSelected()
		{
			// The cast assumes the grid holds only radio buttons, as PopulateIISSites adds nothing
			// else.
			foreach (RadioButton radioBtn in grdWebsite.Children)
			{
				if (radioBtn.IsChecked == true)
					return true;
			}
			return false;
		}
		//Returns true if radio button for app pool name is checked
		private bool IsApplicationPoolSelected()
		{
			foreach (RadioButton radioBtn in grdAppPool.Children)
			{
				if (radioBtn.IsChecked == true)
					return true;
			}
			return false;
		}

		/// <summary>
		/// After creating the pool the grid is cleared and refilled. Row definitions are not
		/// cleared, so they accumulate but only add empty star rows.
		/// </summary>
		private void addAppPool_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Utilities.IISHelper.CreateApplicationPool(WizardSetup.DEFAULT_APPLICATION_POOL);
                addAppPool.Visibility = Visibility.Hidden;
                grdAppPool.Children.Clear();
                PopulateIISApplicationPools();
            }
            catch (Exception ex)
            {
                Log.Current.LogError(ex.Message);
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        public void BeforeShow()
        {
			// The page may be shown again, so the lists are emptied before they are refilled.
			grdWebsite.Children.Clear();
			grdWebsite.RowDefinitions.Clear();
			grdAppPool.Children.Clear();
			grdAppPool.RowDefinitions.Clear();
			//Method to populate available sites present in IIS manager
			//in Site Name section of Web Application settings
			PopulateIISSites();

			// Refreshing ItemsSource makes the navigation list pick up this step.
			PopulateIISApplicationPools();
            this._window.listSteps.ItemsSource = _window.NavigationListSteps;
        }
    }
}
