/*
 * Runs one database connection check in a dialog: loading adds a single check to the list and
 * starts a BackgroundWorker, which validates the connection string, tries to connect and records
 * Success, Warning or Failed on that check. On success the dialog closes itself when
 * autoCloseOnSuccess was passed as true, and callers read the outcome through GetTaskStatus and
 * GetTaskErrorMessage.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using PelriVik.Utilities;
using System.Security.Principal;


namespace PelriVik.WizUI
{
    public partial class TestConnectionDialog : Window
    {
        private MainWindow _window;
        private ObservableCollection<CheckTask> tasks = new ObservableCollection<CheckTask>();
        private BackgroundWorker worker;
        /// <summary>
        /// Set by the constructor; when false the dialog stays open after a successful test so the
        /// result remains visible.
        /// </summary>
        private bool autoCloseOnSuccess = true;

        public TestConnectionDialog(MainWindow wnd, bool autoCloseOnSuccess)
        {
            InitializeComponent();
            _window = wnd;
            listTasks.ItemsSource = tasks;
            InitializeBackgroundWorker();
            btnCancel.IsEnabled = true;
            this.autoCloseOnSuccess = autoCloseOnSuccess;
        }

        private void InitializeBackgroundWorker()
        {
            worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            tasks.Add(new TestConnectionTask(_window));
            worker.RunWorkerAsync();
        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (listTasks == null || listTasks.SelectedItem == null) return;

            CheckTask task = listTasks.SelectedItem as CheckTask;
            if (task != null && task.Status != TaskStatus.Success && !string.IsNullOrWhiteSpace(task.FailedDescription))
            {
                MessageBox.Show(task.FailedDescription, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Requests cancellation of a running test and closes the dialog at once, without waiting
        /// for the worker.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (worker.IsBusy)
                worker.CancelAsync();
            this.Close();
        }

        /// <summary>
        /// Result stays Running until the test ends. A WarningException from validation or the
        /// connection attempt yields Warning; any other exception yields Failed, with its message
        /// kept as the check's description and logged.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker wrk = sender as BackgroundWorker;
            wrk.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            e.Result = TaskStatus.Running;
            tasks[0].Status = TaskStatus.Running;

            try
            {
                DbHelper.ValidateConnectionString(_window.Setup.GetDBConnectionString(true), _window.Setup);

                // Try to connect
                DbHelper.TestDBConnection(_window.Setup);
                e.Result = TaskStatus.Success;
                tasks[0].Status = TaskStatus.Success;
            }
            catch (WarningException)
            {
                e.Result = TaskStatus.Warning;
                tasks[0].Status = TaskStatus.Warning;
            }
            catch (Exception ex)
            {
                tasks[0].FailedDescription = ex.Message;
                Log.Current.LogError(ex, "Database Check Failed");
                e.Result = TaskStatus.Failed;
                tasks[0].Status = TaskStatus.Failed;
            }
        }

        /// <summary>
        /// Closes the dialog only for a successful check with auto-close enabled; warnings and
        /// failures leave it open.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (tasks[0].Status == TaskStatus.Success && autoCloseOnSuccess)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Reports Waiting when no check has been added, otherwise the single check's status.
        /// </summary>
        internal TaskStatus GetTaskStatus()
        {
            return tasks != null && tasks.Count > 0 ? tasks[0].Status : TaskStatus.Waiting;
        }

        /// <summary>
        /// Returns the description only for a Failed check, otherwise null.
        /// </summary>
        internal string GetTaskErrorMessage()
        {
            return GetTaskStatus() == TaskStatus.Failed ? tasks[0].FailedDescription : null;
        }
    }
}
