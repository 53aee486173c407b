using System.Windows;

namespace JalveraAccessNotifier
{
    /// <summary>
    /// Shown by the chat button when the chat program is not installed beside this one.
    /// </summary>
    public partial class ChatMessagePopUp : Window
    {
        public ChatMessagePopUp()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
