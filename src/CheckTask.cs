/*
 * Subclasses override DoCheck to run their test and set FailedDescription before returning Failed
 * or Warning. The base class runs DoCheck on a thread-pool task and publishes the outcome through
 * Status. Each property setter raises PropertyChanged on whichever thread makes the change.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace PelriVik
{
    /// <summary>
    /// A requirement check shown in the wizard's lists: BeginCheck runs DoCheck off the UI thread
    /// and sets Status from its result.
    /// </summary>
    public class CheckTask : Model.Task
    {
        private string title;
        private bool isLink;
        private string linkAddress;
        private string failedDescription;

        public CheckTask(string title)
        {
            this.title = title;
        }

        public string Title
        {
            get { return title; }
            set { title = value; OnPropertyChanged(nameof(Title)); }
        }

        public bool IsLink
        {
            get { return isLink; }
            set { isLink = value; OnPropertyChanged(nameof(IsLink)); }
        }

        public string LinkAddress
        {
            get { return linkAddress; }
            set { linkAddress = value; OnPropertyChanged(nameof(LinkAddress)); }
        }

        public string FailedDescription
        {
            get { return failedDescription; }
            set { failedDescription = value; OnPropertyChanged(nameof(FailedDescription)); }
        }

        /// <summary>
        /// The application's dispatcher, read only when a check changes what the list shows.
        /// </summary>
        protected Dispatcher Dispatcher
        {
            // Outside a running WPF application this falls back to the calling thread's
            // dispatcher, which creates one if that thread has none.
            get { return Application.Current != null ? Application.Current.Dispatcher : Dispatcher.CurrentDispatcher; }
        }

        /// <summary>
        /// Status becomes Running on the caller's thread before the worker starts, so the list
        /// shows it at once. BeginCheck returns without waiting, and the outcome arrives later as a
        /// Status change.
        /// </summary>
        public void BeginCheck()
        {
            Status = TaskStatus.Running;
            System.Threading.Tasks.Task.Run(() =>
            {
                TaskStatus result;
                try
                {
                    result = DoCheck();
                }
                catch (Exception ex)
                {
                    Log.Current.LogError(ex, "Error running check " + Title);
                    FailedDescription = ex.Message;
                    result = TaskStatus.Failed;
                }
                // Status is set last, so a listener that reacts to Failed or Warning already finds
                // FailedDescription filled in.
                Status = result;
            });
        }

        /// <summary>
        /// The base check has nothing to test and always passes.
        /// </summary>
        public virtual TaskStatus DoCheck()
        {
            return TaskStatus.Success;
        }

        public override string ToString()
        {
            return Title;
        }
    }
}
