using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
namespace JalveraAccessNotifier
{
    /// <summary>
    /// Holds the language dictionary currently used for UI text and raises ResourceLoadNotify after
    /// a language switch.
    /// </summary>
    public sealed class ResourceLoader
    {
        ResourceDictionary resourceDictionary;
        private string languageSelected;
        private static ResourceLoader instance;
        public Action ResourceLoadNotify;

        string message = String.Empty;
        string closemessage = String.Empty;
        string closeToolTip = String.Empty;
        private ResourceLoader()
        { }
        public static ResourceLoader Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ResourceLoader();
                }
                return instance;
            }
        }
        /// <summary>
        /// Reads only the dictionary loaded by the latest SetCulture. A missing key gives an empty
        /// string, not the key.
        /// </summary>
        public string LoadString(string key)
        {
            if (resourceDictionary.Contains(key))
            {
                return resourceDictionary[key].ToString();
            }
            else
            {
                return String.Empty;
            }
        }
        /// <summary>
        /// The two-letter code of the language that the latest SetCulture loaded.
        /// </summary>
        public string GetLanguageSelected()
        {
            return languageSelected;
        }

        /// <summary>
        /// Maps a two-letter language code to a XAML file in this assembly's Resources folder.
        /// Unknown or empty codes fall back to English.xaml.
        /// </summary>
        public void SetCulture(string language, string countryname = "")
        {
            try
            {
                var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                var path = "pack://application:,,,/" + assemblyName + ";component/Resources/";
                string uriString = String.Empty;
                switch (language)
                {
                    case "ja":
                        path += "Japanese.xaml";
                        break;
                    case "es":
                        path += "Spanish.xaml";
                        break;
                    case "de":
                        path += "German.xaml";
                        break;
                    case "it":
                        path += "Italian.xaml";
                        break;
                    case "ko":
                        path += "Korean.xaml";
                        break;
                    case "nl":
                        path += "Dutch.xaml";
                        break;
                    case "fr":
                        path += "French.xaml";
                        break;
                    case "pt":
                        // With countryname, the code is joined as language-countryname, so ("pt",
                        // "br") gives "pt-br" and, compared upper-case, picks Brazil-pt.xaml.
                        // Without countryname, the current culture name decides. Anything else
                        // uses Portugal-pt.xaml.
                        if (!string.IsNullOrWhiteSpace(countryname))
                        {
                            uriString = language + "-" + countryname;
                        }
                        else
                        {
                            uriString = System.Globalization.CultureInfo.CurrentCulture.Name;
                        }
                        if (String.Equals("PT-BR", uriString.ToUpper()))
                        {
                            path += "Brazil-pt.xaml";
                        }
                        else
                        {
                            path += "Portugal-pt.xaml";
                        }
                        break;
                    case "tr":
                        path += "Turkish.xaml";
                        break;
                    default:
                        path += "English.xaml";
                        language = "en";
                        break;
                }
                languageSelected = language;
                resourceDictionary = new ResourceDictionary();
                resourceDictionary.Source = new Uri(path);
                // Each call appends another merged dictionary and leaves earlier ones in place.
                // For a key present in several, WPF lookups through application resources use the
                // last one merged.
                Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Returns the name, without extension, of a .lng file in the host's common data folder,
        /// but only when a showLangs flag file exists there. Returns empty when the flag or a .lng
        /// file is missing or the folder cannot be read, and SetCulture turns empty into English.
        /// The extension test is case-sensitive, and with several .lng files the pick follows
        /// enumeration order.
        /// </summary>
        public string SwitchLanguageTesting()
        {
            string newPrimaryLang = String.Empty;
            try
            {
                string prg_dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalvaBex Performance Host");
                string flag_file = Path.Combine(prg_dir, "showLangs");
                if (File.Exists(flag_file))
                {
                    newPrimaryLang = Directory.EnumerateFiles(prg_dir)      // list all file PATHS in directory
                          .Select(p => Path.GetFileName(p))                 // select file NAME from each file path
                          .Where(fn => Path.GetExtension(fn) == ".lng")     // select files that have an extension of ".lng"
                          .Select(fn => Path.GetFileNameWithoutExtension(fn)) // select just the (w/o extension)
                          .FirstOrDefault();     // the first file name of interest
                }
            }
            catch (Exception) { }
            return newPrimaryLang;
        }

        public void startWaitforSwitchLanguageThread()
        {
            Thread worker = new Thread(new ParameterizedThreadStart(x =>
            {
                waitforSwitchLanguage();
            }))
            {
                IsBackground = true
            };
            worker.Start(); // Start the actual work
        }
        /// <summary>
        /// Waits on the global SwitchLanguage event and reloads strings each time it is signalled.
        /// The one-second timeout lets the loop stop once Global.isAppExit is set.
        /// </summary>
        public void waitforSwitchLanguage()
        {
            try
            {
                bool created = false;
                EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset,
                    "Global\\SwitchLanguage", out created, GetEventWaitHandleSecurity());
                WaitHandle[] waitHandles = new WaitHandle[] { eventWaitHandle };
                while (Global.isAppExit == false)
                {
                    if (WaitHandle.WaitAny(waitHandles, 1000) == 0)
                    {
                        // The application's resources take a new dictionary on the UI thread only.
                        Application.Current.Dispatcher.Invoke(LangTestSupport);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// A file named "pt-br.lng" splits into "pt" and "BR", and parts after a second hyphen are
        /// ignored. Subscribers are notified after either branch so bound text is re-read.
        /// The listener thread runs this on the UI thread, so ResourceLoadNotify runs there too.
        /// </summary>
        public void LangTestSupport()
        {
            try
            {
                string newPrimaryLang = SwitchLanguageTesting();
                if (newPrimaryLang.Contains("-"))
                {
                    string[] parts = newPrimaryLang.Split(new char[] { '-' });
                    string language = parts[0];
                    string country = parts[1].ToUpper();
                    SetCulture(language, country);

                    if (ResourceLoadNotify != null)
                    {
                        ResourceLoadNotify();
                    }
                }
                else
                {
                    SetCulture(newPrimaryLang);
                    if (ResourceLoadNotify != null)
                    {
                        ResourceLoadNotify();
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Same World full-control rule as in EventListener, so processes under other accounts can
        /// signal SwitchLanguage.
        /// </summary>
        public System.Security.AccessControl.EventWaitHandleSecurity GetEventWaitHandleSecurity()
        {
            System.Security.AccessControl.EventWaitHandleAccessRule rule = new System.Security.AccessControl.EventWaitHandleAccessRule
                (new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
System.Security.AccessControl.EventWaitHandleRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);

            System.Security.AccessControl.EventWaitHandleSecurity eventWaitHandleSecurity = new System.Security.AccessControl.EventWaitHandleSecurity();
            eventWaitHandleSecurity.AddAccessRule(rule);
            return eventWaitHandleSecurity;
        }
    }
}
