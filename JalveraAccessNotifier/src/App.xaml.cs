using System.Globalization;
using System.IO.Pipes;
using System.Windows;
using Application = System.Windows.Application;

namespace JalveraAccessNotifier
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Strings load from the current culture's two-letter code before any window is created.
        /// The listener then follows later switch signals.
        /// </summary>
        public App()
        {
            string currentLang = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            ResourceLoader.Instance.SetCulture(currentLang);
            ResourceLoader.Instance.startWaitforSwitchLanguageThread();
        }
    }
}
