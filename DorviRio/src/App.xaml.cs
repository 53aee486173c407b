using System.Globalization;
using System.Windows;
using JalveraAccessNotifier;

namespace DorviRio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Strings load from the current culture's two-letter code before the window is created.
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
