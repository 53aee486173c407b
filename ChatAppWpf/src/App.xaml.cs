using System.Windows;
using Communications.Utils;

namespace ChatAppWpf
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The key=value arguments fill the settings (names, chat endpoint and side) before the
        /// window opens.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Settings.Instance.LoadFromArgs(e.Args);
            new MainWindow().Show();
        }
    }
}
