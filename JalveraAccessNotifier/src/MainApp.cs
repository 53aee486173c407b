using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Threading;
using System.Security.Policy;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace JalveraAccessNotifier
{
    public class MainApp
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // With no arguments the process exits at once.
            if (args.Length != 0)
            {
                Global.isAppExit = false;
                Global.LoadFromArgs(args);
            }
            else
            {
                Environment.Exit(0);
            }

            bool isnew;
            // A second instance finds the mutex already owned and returns without showing a
            // window. The using block keeps the mutex held until Run returns. The name has no
            // Global\ prefix, so this check applies per session.
            using (new Mutex(true, "JalveraAccessNotifier", out isnew))
            {
                if (isnew)
                {
                    App app = new App();
                    app.InitializeComponent();
                    app.Run();
                }
            }
        }
    }
}
