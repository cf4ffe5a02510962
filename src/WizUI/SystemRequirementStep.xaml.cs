/*
 * Runs the wizard's system requirement checks one after another and shows their combined outcome.
 * When the control loads, or Refresh is clicked, the check list is rebuilt from the setup's
 * hosting and database choices and a DispatcherTimer starts. Each tick polls the current check and
 * starts the next one once it reaches Success, Failed or Warning; after the last one the results
 * are tallied, and Next stays disabled until that tally finds no failure. The step also writes the
 * installer setup file during its work if none has been saved yet, and shows or hides the shared
 * Refresh button as it is shown or navigated back from.
 */
using PelriVik.Model;
using PelriVik.Utilities;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace PelriVik.WizUI
{
    public partial class SystemRequirementStep : BaseWizardStep, IShowInNavigationList, IBeforeShowUI, IAfterStepCompleted, INavigateToBeforeStep
    {
        private ObservableCollection<CheckTask> _tasks;
        /// <summary>
        /// Position in Tasks of the check being polled; reset to 0 on each load and advanced by
        /// dt_Tick until it equals Tasks.Count.
        /// </summary>
        private int taskIndex;
        /// <summary>
        /// Flags that the first check has been started, so dt_Tick begins it only once per run.
        /// </summary>
        private bool firstTaskStarted;
        /// <summary>
        /// Drives the sequential checks on the UI thread; it runs only between a load and the end
        /// of the last check.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Aggregates set by CheckTaskStatus: _warn when any check ended in Warning, _fail when any
        /// ended in Failed; IsCompleted reads them to choose which result panel to show.
        /// </summary>
        private bool _warn = false;
        private bool _fail = false;
        private bool _isCompleted = false;

        public SystemRequirementStep(MainWindow window) : base(window)
        {
            InitializeComponent();
            Initialize();
        }

        public override int Order => 15;

        public override string Title => "System Requirements Check";

        public override string Description => "Testing software and hardware requirements.";

        public bool IsActive  { get ; set ; }
        public string DisplayText
        {
            get
            {
                return "System Requirements";
            }
        }

        /// <summary>
        /// Besides the base work, writes InstallerSetup.xml when the setup has not yet been saved
        /// anywhere, so a saved copy exists once this step is done.
        /// </summary>
        public override void DoWork(object sender, DoWorkEventArgs e)
        {
            base.DoWork(sender, e);
            if (string.IsNullOrEmpty(_window.Setup.SavedTo))
                _window.Setup.WriteInstallerSetup("InstallerSetup.xml");
        }

        private void Initialize()
        {
            _tasks = new ObservableCollection<CheckTask>();
            listTasks.ItemsSource = Tasks;
            _timer = new DispatcherTimer();
            // A one-millisecond interval makes the polling in dt_Tick effectively continuous while
            // checks run.
            _timer.Interval = TimeSpan.FromSeconds(0.001);
            _timer.Tick += dt_Tick;
        }

        /// <summary>
        /// Resets state and rebuilds the check list, so it serves both first display and
        /// btnRefresh_Click. Next is disabled and the timer stopped before the list is cleared, so
        /// an earlier run stops advancing over it.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            IsCompleted = false;
            _window.btnNext.IsEnabled = false;
            _timer.Stop();
            _timer.IsEnabled = false;
            taskIndex = 0;
            firstTaskStarted = false;
            Tasks.Clear();
            Tasks.Add(new OsCheckTask());
            Tasks.Add(new RebootPendingTask());
            Tasks.Add(new SystemRamCheckTask());
            Tasks.Add(new FxVersionCheckTask());

            if (_window.Setup.HostingType == HostingOptions.IISHosting)
            {
                Tasks.Add(new IISCheckTask());
                Tasks.Add(new CheckHostingBundleTask());
                Tasks.Add(new CheckWebSockectOnIISTask());
            }

            Tasks.Add(new AdministratorRoleCheckTask(null));

            Tasks.Add(new RemovedModulesCheckTask(_window.Setup));

            // Database checks apply only to MSSQL or Azure databases; if building them throws, any
            // not yet added are left out and the other checks still run.
            if (_window.Setup.DataBaseType == DataBaseType.MSSQL || _window.Setup.DataBaseType == DataBaseType.AZURE)
            {
                try
                {
                    Tasks.Add(new SQLServerCheckTask(_window.Setup.GetDBConnectionString(false), _window.Setup.TxtServiceAccountUsername, _window.Setup.TxtServiceAccountPassword, _window.Setup.SkipDatabaseConnectionTesting));
                    Tasks.Add(new MultiTenancyCheck(_window.Setup.GetDBConnectionString(true), DbHelper.TestDatabaseAlreadyExists(_window.Setup)));
                }
                catch (Exception)
                {
                }
            }

            Tasks.Add(new Upgrade6xTask(_window.Setup.CustomConnectionString, _window.Setup.TxtDBDatabase));

            // Self hosting gets a port check built from the HTTP and HTTPS settings, including
            // changed ports; IIS hosting instead checks the domain from the base URL and, where
            // needed, whether the application already exists on the site.
            if (_window.Setup.HostingType == HostingOptions.SelfHosting)
            {
                PortInfo ports = new PortInfo(_window.Setup.EnableHttp, _window.Setup.HttpPort, _window.Setup.EnableHttps, _window.Setup.HttpsPort){
                    ChangedHttpPort = _window.Setup.ChangedHttpPort, 
                    ChangedHttpsPort = _window.Setup.ChangedHttpsPort
                };
                Tasks.Add(new CheckPortIsOpen(ports));
            }
            else if (_window.Setup.HostingType == HostingOptions.IISHosting)
            {
                Tasks.Add(new CheckDomainIsReachable(_window.Setup.GetDomainNameFromBaseUrl()));

                string vdn = _window.Setup.GetVirtualDirectoryName();
                
                if (!_window.Setup.IsInstalledOnLocalMachine)
                {
                    //We only add this requirement for new installation (not update install)
                    Tasks.Add(new CheckApplicationExistOnIIS(_window.Setup.TxtSite, vdn));
                }
                else
                {
                    //but admins can change the wwwroot destination folder
                    //in this case we should override the exist folder, 
                    //or if they will install this server on another Virtual Directory we don't need to check this one.
                    string lastVDNInstalled = RegistryHelper.GetValueFromDecisionsRegistry("VirtualDirectoryName");
                    // Compares the virtual directory recorded in the registry with the one now
                    // chosen; the existence check is added only when they differ.
                    if (!lastVDNInstalled.Equals(vdn))
                       Tasks.Add(new CheckApplicationExistOnIIS(_window.Setup.TxtSite, vdn));
                }
            }

            // Polling starts only after the list is complete, so dt_Tick sees the final
            // Tasks.Count.
            _timer.IsEnabled = true;
            _timer.Start();
        }

        /// <summary>
        /// The Tasks member represents the properties and data binding
        /// for the task list when searching for required software.
        /// </summary>
        public ObservableCollection<CheckTask> Tasks
        {
            get { return _tasks; }
            set { _tasks = value; }
        }

        public bool IsWarning { get; set; }

        public bool IsFailed { get; set; }

        /// <summary>
        /// Setting this switches the visible panels: the wait text while not completed, then the
        /// fail grid when _fail is set, otherwise the success grid. For example, completed with
        /// _fail false and _warn true shows the success grid with the warning icon and hides the
        /// error count; any other state shows the error count.
        /// </summary>
        public bool IsCompleted
        {
            get { return _isCompleted; }
            set
            {
                _isCompleted = value;
                tbWait.Visibility = !_isCompleted ? Visibility.Visible : Visibility.Collapsed;
                gridFail.Visibility = _isCompleted && _fail ? Visibility.Visible : Visibility.Collapsed;
                gridSuccess.Visibility = _isCompleted && !_fail ? Visibility.Visible : Visibility.Collapsed;
                if (_isCompleted && !_fail)
                {
                    tbErrors.Visibility = Visibility.Collapsed;
                    if (_warn)
                        imgSuccess.Source = new BitmapImage(new Uri("../img/sign_warning-24.png", UriKind.Relative));
                    else
                        imgSuccess.Source = new BitmapImage(new Uri("../img/check-24.png", UriKind.Relative));
                    tbWarningsSuccess.Visibility = Visibility.Collapsed;
                }
                else tbErrors.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Starts the first check once, then tests whether the current one has finished; a check
        /// still Waiting or Running is polled again on the next tick. When the last check finishes,
        /// for example the eighth of eight so taskIndex reaches 8, results are tallied and the
        /// timer stopped; otherwise the next check starts on the same tick.
        /// </summary>
        private void dt_Tick(object sender, EventArgs e)
        {
            if (!firstTaskStarted)
            {
                firstTaskStarted = true;
                Tasks[taskIndex].BeginCheck();
            }

            if (Tasks[taskIndex].Status == TaskStatus.Success
                || Tasks[taskIndex].Status == TaskStatus.Failed
                || Tasks[taskIndex].Status == TaskStatus.Warning)
            {
                taskIndex++;
                if (taskIndex == Tasks.Count)
                {
                    CheckTaskStatus();
                    _timer.Stop();
                    _timer.IsEnabled = false;
                }
                else Tasks[taskIndex].BeginCheck();
            }
        }

        /// <summary>
        /// Counts Failed and Warning results across all checks and sets the aggregate flags before
        /// IsCompleted, so its setter picks the right panel, then writes the counts to the result
        /// text blocks.
        /// </summary>
        private void CheckTaskStatus()
        {
            bool bOk = true;
            _fail = false;
            _warn = false;
            int warnings = 0;
            int errors = 0;
            foreach (Task task in Tasks)
            {
                if (task.Status == TaskStatus.Failed)
                    errors++;
                if (task.Status == TaskStatus.Warning)
                    warnings++;
                _warn |= task.Status == TaskStatus.Warning;
                _fail |= task.Status == TaskStatus.Failed;
                bOk &= task.Status != TaskStatus.Waiting;
            }
            IsCompleted = true;
            IsWarning = _warn;
            IsFailed = _fail;
            #region Information

            tbErrors.Text = "Errors: " + errors;
            tbWarnings.Text = "Warnings: " + warnings;
            tbWarningsSuccess.Text = "Warnings: " + warnings;

            #endregion
            // Next is enabled only when no check is left Waiting and none failed; warnings alone
            // do not block it.
            if (bOk && !_fail)
            {
                _window.btnNext.IsEnabled = true;
            }
        }

        /// <summary>
        /// Clicking a status icon shows the selected check's failure description, unless the check
        /// succeeded or has no description.
        /// </summary>
        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (listTasks == null || listTasks.SelectedItem == null)
                return;
            string type = listTasks.SelectedItem.GetType().FullName;
            CheckTask task = listTasks.SelectedItem as CheckTask;
            if (task != null && task.Status != TaskStatus.Success && !string.IsNullOrWhiteSpace(task.FailedDescription))
            {
                showMessage(task.FailedDescription, type, task.Status);
            }
        }

        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string type = listTasks.SelectedItem.GetType().FullName;
            CheckTask task = listTasks.SelectedItem as CheckTask;
            if (task != null && task.Status != TaskStatus.Success && !string.IsNullOrWhiteSpace(task.FailedDescription))
            {
                showMessage(task.FailedDescription, type, task.Status);
            }
        }

        /// <summary>
        /// Shows the message only when a type name is given; a Failed status gets an Error caption
        /// and icon, any other status a Warning.
        /// </summary>
        public void showMessage(string message, string type, TaskStatus status)
        {
            if (!string.IsNullOrEmpty(type))
            {
                MessageBoxImage img = MessageBoxImage.Warning;
                string caption = "Warning";
                if (status == TaskStatus.Failed)
                {
                    img = MessageBoxImage.Error;
                    caption = "Error";
                }
                MessageBox.Show(message, caption, MessageBoxButton.OK, img);
            }
        }

        /// <summary>
        /// Opens the link's address through the shell with the open verb, so the system's default
        /// handler for that address is used.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Hyperlink link = (Hyperlink)sender;
            ProcessStartInfo startInfo = new ProcessStartInfo(link.NavigateUri.ToString());
            startInfo.UseShellExecute = true;
            startInfo.Verb = "open";
            Process.Start(startInfo);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            // Keeps the result block 50 units shorter than the control, never below zero: a new
            // height of 400 gives 350, a height of 30 gives 0.
            this.TaskResultBlock.Height = Math.Max(0, sizeInfo.NewSize.Height - 50);
            base.OnRenderSizeChanged(sizeInfo);
        }

        /// <summary>
        /// Shows the wizard's navigation list and reveals the shared Refresh button, which this
        /// step uses to rerun the checks.
        /// </summary>
        public void BeforeShow()
        {
            _window.listSteps.ItemsSource = _window.NavigationListSteps;
            _window.btnRefresh.Visibility = Visibility.Visible;
        }

        public void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            UserControl_Loaded(sender, e);
        }

        public void AfterStepCompleted()
        {
            _window.btnRefresh.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// When navigating back past this step, Refresh is hidden and Next re-enabled, since a
        /// check run may have left Next disabled.
        /// </summary>
        public void ResetToBefore()
        {
            _window.btnRefresh.Visibility = Visibility.Collapsed;
            _window.btnNext.IsEnabled = true;
        }
    }
}
