using System.ComponentModel;

namespace PelriVik.Model
{
    /// <summary>
    /// Something the wizard runs and shows in a list with its status; the status image binds to
    /// Status, so each change is announced.
    /// </summary>
    public class Task : INotifyPropertyChanged
    {
        private TaskStatus status = TaskStatus.Waiting;

        public event PropertyChangedEventHandler PropertyChanged;

        public TaskStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
