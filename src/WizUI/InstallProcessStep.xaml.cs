/*
 * Runs the installation screen. On load it hooks the setup's property and message events, starts
 * the install through Setup.BeginInstall with the UI dispatcher, and rotates a slideshow of
 * pictures every five seconds. Messages added to Setup.InstallationMessages are run on the
 * dispatcher to update a status line and an appended log, which the details button swaps in place
 * of the picture. When InstallStatus becomes Success or Error, the timer stops and the wizard
 * jumps to FinalStep. Canceled, which the cancel button sets after confirmation, shuts the
 * application down.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PelriVik.Utilities;
using System.Collections.Specialized;
using System.ComponentModel;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for InstallProcessStep.xaml
    /// </summary>
    public partial class InstallProcessStep : BaseWizardStep, IShowInNavigationList, IOverrideNavigationButton, IBeforeShowUI, IAfterStepCompleted
    {

        /// <summary>
        /// Advances the slideshow. It is stopped once the install succeeds or fails.
        /// </summary>
        private DispatcherTimer rotateImageTimer;
        private string[] imagePaths;
        /// <summary>
        /// Index of the picture the next advance will show, kept between 0 and 5.
        /// </summary>
        private int nextImage;

        public InstallProcessStep(MainWindow window) : base(window)
        {
            InitializeComponent();

            rotateImageTimer = new System.Windows.Threading.DispatcherTimer();
            // Five seconds between pictures.
            rotateImageTimer.Interval = new TimeSpan(0, 0, 5);
            rotateImageTimer.Tick += new EventHandler(rotateImageTimer_Tick);
            // Six pictures. The wrap checks in the tick handler and on load use index 5, so the
            // array length and those checks must change together.
            imagePaths = new string[6];
            nextImage = 0;
            imagePaths[0] = "../img/installer_440-1.png";
            imagePaths[1] = "../img/installer_440-2.PNG";
            imagePaths[2] = "../img/installer_440-3.png";
            imagePaths[3] = "../img/installer_440-4.png";
            imagePaths[4] = "../img/installer_440-5.png";
            imagePaths[5] = "../img/installer_440-6.png";
        }

        public override int Order
        {
            get { return 17; }
        }

        public override string Title
        {
            get { return "Installing"; }
        }

        public override string Description
        {
            get { return "Performing the installation of all elements selected."; }
        }

        public override bool ShowNavigationButtons
        {
            // Navigation buttons are hidden, so the step is left only through the install status
            // handler or cancellation.
            get { return false; }
        }

        public bool IsActive
        {
            get;
            set;
        }

        public string DisplayText
        {
            get { return "Install Process"; }
        }

        private void rotateImageTimer_Tick(object sender, EventArgs e)
        {
            imgDemo.Source = new BitmapImage(new Uri(imagePaths[nextImage], UriKind.Relative));
            // Shows the current picture, then advances with wrap-around: after index 5 comes 0.
            if (nextImage == 5)
                nextImage = 0;
            else
                nextImage++;
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Removing each handler before adding it keeps a single subscription even if the
            // control loads more than once. Removing a handler that is not attached does nothing.
            _window.Setup.PropertyChanged -= new PropertyChangedEventHandler(Setup_PropertyChanged);
            _window.Setup.InstallationMessages.CollectionChanged -= new NotifyCollectionChangedEventHandler(messages_CollectionChanged);
            _window.Setup.PropertyChanged += new PropertyChangedEventHandler(Setup_PropertyChanged);
            _window.Setup.InstallationMessages.CollectionChanged += new NotifyCollectionChangedEventHandler(messages_CollectionChanged);
            // Starts in picture mode, so the details button reads "Show Details".
            this.HideDetails();
            // Loaded runs on the UI thread, so the dispatcher passed here is the UI dispatcher.
            _window.Setup.BeginInstall(Dispatcher.CurrentDispatcher);
            // Shows a picture at once instead of waiting for the first tick. For example, on the
            // first load image 0 appears, and the tick five seconds later shows image 1.
            imgDemo.Source = new BitmapImage(new Uri(imagePaths[nextImage], UriKind.Relative));
            nextImage = nextImage == 5 ? 0 : nextImage + 1;
            rotateImageTimer.Start();
        }

        private void messages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (sender != null)
            {
                if (sender is ObservableCollection<string>)
                {
                    if ((sender as ObservableCollection<string>).Count > 0)
                    {
                        // Invoke runs the update on the control's dispatcher thread and waits for
                        // it, so the text boxes are touched only there.
                        Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
                        {
                            // NewStartingIndex is the position of the added item. Each new message
                            // replaces the status line and is appended to the log, indented by two
                            // spaces.
                            var updatedMessage = (sender as ObservableCollection<string>)[e.NewStartingIndex];
                            InstallerStatus.Text = updatedMessage;
                            txtMessages.Text += "  " + updatedMessage + "\n";
                            // Moving the caret and scrolling keep the newest line in view.
                            txtMessages.CaretIndex = txtMessages.Text.Length;
                            txtMessages.ScrollToEnd();
                        }));
                    }
                    else if ((sender as ObservableCollection<string>).Count == 0)
                    {
                        Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
                        {
                            // An emptied collection clears the log.
                            txtMessages.Text = string.Empty;
                        }));
                    }
                }
            }
        }
        private void Setup_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string property = e.PropertyName;
            WizardSetup setup = sender as WizardSetup;
            // Only InstallStatus changes matter. Other property names are ignored.
            if (property == "InstallStatus")
            {


                InstallStatusEnum status = setup.InstallStatus;
                if (status == InstallStatusEnum.Success || status == InstallStatusEnum.Error)
                {
                    rotateImageTimer.Stop();
                    // Finds FinalStep among the wizard steps and makes it current. If there is
                    // none, the wizard stays on this step.
                    FinalStep step = _window.WizardSteps.FirstOrDefault(t => t.GetType() == typeof(FinalStep)) as FinalStep;
                    if (step != null)
                        _window.CurrentStep = step;
                }

                // Canceled ends the whole application rather than moving to another step.
                if (status == InstallStatusEnum.Canceled)
                    System.Windows.Application.Current.Shutdown();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult answer = MessageBox.Show("Are you sure you want to cancel the setup?", "Cancel Installation", MessageBoxButton.YesNo);
            if (answer == MessageBoxResult.Yes)
            {
                // Disabling the button prevents a second cancel. Setting Canceled leads to
                // shutdown through Setup_PropertyChanged when the setup reports the change.
                btnCancel.IsEnabled = false;
                _window.Setup.InstallStatus = InstallStatusEnum.Canceled;
            }
        }

        private void btnShowDetails_Click(object sender, RoutedEventArgs e)
        {
            // The handler switches on the button's text, so ShowDetails and HideDetails must keep
            // setting exactly these strings.
            if (btnShowDetails.Content.ToString() == "Show Details")
            {
                ShowDetails();
            }
            else if (btnShowDetails.Content.ToString() == "Hide Details")
            {
                HideDetails();
            }
        }

        private void ShowDetails()
        {
            btnShowDetails.Content = "Hide Details";
            imgDemo.Visibility = System.Windows.Visibility.Hidden;
            txtMessages.Visibility = System.Windows.Visibility.Visible;
            // Records the choice on the setup as well as in the UI.
            _window.Setup.ShowDetails = true;
        }

        private void HideDetails()
        {
            btnShowDetails.Content = "Show Details";
            imgDemo.Visibility = System.Windows.Visibility.Visible;
            txtMessages.Visibility = System.Windows.Visibility.Hidden;
            _window.Setup.ShowDetails = false;
        }

        public void BeforeShow()
        {
            // Spans the layout root over two grid rows while this step shows. AfterStepCompleted
            // sets it back to one.
            System.Windows.Controls.Grid.SetRowSpan(_window.LayoutRoot, 2);
        }

        public void AfterStepCompleted()
        {
            System.Windows.Controls.Grid.SetRowSpan(_window.LayoutRoot, 1);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            // Leaves 100 pixels below the picture and never goes negative. For example, a height
            // of 450 gives 350, and a height of 80 gives 0.
            imgDemo.Height = Math.Max(0, sizeInfo.NewSize.Height - 100);
            base.OnRenderSizeChanged(sizeInfo);
        }
    }
}
