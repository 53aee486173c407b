using System.ComponentModel;
using System.Windows;

namespace JalveraAccessNotifier
{
    /// <summary>
    /// The list of connected viewers, opened from the widget; closing it shows the widget again.
    /// </summary>
    public partial class NotificationPopup : Window
    {
        public NotificationPopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The popup is reused by the widget, so it hides instead of closing.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            Application.Current.MainWindow.Show();
        }
    }
}
