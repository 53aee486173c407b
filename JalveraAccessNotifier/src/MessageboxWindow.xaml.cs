using System.Windows;

namespace JalveraAccessNotifier
{
    /// <summary>
    /// Yes and No question; Yes runs the view model's YesCommand, No closes the window.
    /// </summary>
    public partial class MessageboxWindow : Window
    {
        public MessageboxWindow()
        {
            InitializeComponent();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
