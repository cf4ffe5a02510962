using PelriVik.Utilities;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Base for wizard steps: StartWork runs DoWork on a BackgroundWorker, and OnCompleteWork
    /// advances the window only if hasStepCompleted is still true and DoWork did not throw.
    /// </summary>
    public class BaseWizardStep : UserControl, IWizardStep
    {
        protected MainWindow _window;
        protected bool hasStepCompleted;

        private BackgroundWorker worker;


        public BaseWizardStep(MainWindow mainWindow)
        {
            _window = mainWindow;

            worker = new BackgroundWorker();
            worker.DoWork += DoWork;
            worker.ProgressChanged += CheckProgress;
            worker.WorkerReportsProgress = true;
            worker.RunWorkerCompleted += OnCompleteWork;
        }

        public virtual int Order
        {
            get
            {
                return 0;
            }
        }

        public virtual string Title
        {
            get
            {
                return string.Empty;
            }
        }

        public virtual string Description
        {
            get
            {
                return string.Empty;
            }
        }

        public virtual bool CanSkipStep
        {
            get
            {
                return false;
            }
        }

        public virtual bool ShowNavigationButtons
        {
            get
            {
                return true;
            }
        }

        public virtual void StartWork()
        {
            hasStepCompleted = false;
            // Reset first so a step that fails in DoWork leaves the wizard on the current step.
            worker.RunWorkerAsync();
        }

        public virtual void DoWork(object sender, DoWorkEventArgs e)
        {
            // ReportProgress goes through the UI dispatcher so the spinner shows before the rest
            // of DoWork runs.
            Dispatcher.Invoke(() =>
            {
                worker.ReportProgress(1);  // indicates to show busy indicator
            });

            // Derived steps call this base first and then clear the flag on failure, so the
            // default is success.
            hasStepCompleted = true;
        }

        public virtual void CheckProgress(object sender, ProgressChangedEventArgs e)
        {
            _window.ShowSpinner();
        }

        public virtual void OnCompleteWork(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread, as RunWorkerCompleted is raised on the thread that called
            // RunWorkerAsync. An exception from DoWork is shown and keeps the wizard on this step.
            if (e.Error != null)
                MessageBox.Show(e.Error.Message, "Error");
            else if (hasStepCompleted)
            {
                if(_window.CurrentStep is IAfterStepCompleted)
                    (_window.CurrentStep as IAfterStepCompleted).AfterStepCompleted();
                _window.CurrentStep = _window.GetNextStep();
            }

            _window.HideSpinner();
        }
    }
}
