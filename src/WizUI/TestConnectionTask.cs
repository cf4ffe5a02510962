using PelriVik.Model;

namespace PelriVik.WizUI
{
    /// <summary>
    /// CheckTask for testing the database connection.
    /// </summary>
    public class TestConnectionTask : CheckTask
    {
        private MainWindow _window;

        /// <summary>
        /// The constructor text is the label shown in the dialog's list.
        /// </summary>
        public TestConnectionTask(MainWindow win) : base("Testing database connection")
        {
            _window = win;
        }
    }
}
