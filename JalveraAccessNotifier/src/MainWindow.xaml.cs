using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace JalveraAccessNotifier
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private const int GWL_EX_STYLE = -20;
        /// <summary>
        /// Extended style flags used with GetWindowLong and SetWindowLong at GWL_EX_STYLE.
        /// </summary>
        private const int WS_EX_APPWINDOW = 0x00040000, WS_EX_TOOLWINDOW = 0x00000080;

        private NotificationPopup AccessPopup;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        string logoimage = string.Empty;

        int imageWidth = 24;
        int imageHeight = 26;
        /// <summary>
        /// As a field initializer, the view model, its pipe thread and the scribbler listener start
        /// before the constructor body runs.
        /// </summary>
        AccessDetailsViewModel vm = new AccessDetailsViewModel();
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = this;
            SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
            EventListener.SetTopmost += OnSetTopmost;
            this.KeyDown += MainWindow_KeyDown;

            getLogoImage();
        }

        /// <summary>
        /// Called from the listener thread, hence the dispatcher. Setting Topmost to true when it
        /// is already true changes nothing, so it is cleared first to bring the window back above
        /// topmost windows opened since.
        /// </summary>
        void OnSetTopmost()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Topmost = false;
                Topmost = true;
            }));
        }

        private void getLogoImage()
        {
            LogoImage = "/Icons/jalvera_Performance_blueLogo.png";
        }

        public string LogoImage
        {
            get
            {
                return logoimage;
            }
            set
            {
                logoimage = value;
            }
        }
        public int ImageWidth
        {
            get
            {
                return imageWidth;
            }
            set
            {
                imageWidth = value;
            }
        }
        public int ImageHeight
        {
            get
            {
                return imageHeight;
            }
            set
            {
                imageHeight = value;
            }
        }
        /// <summary>
        /// Swallows Alt+F4 so the widget cannot be closed from the keyboard.
        /// </summary>
        void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.System && e.SystemKey == Key.F4)
                e.Handled = true;
        }

        /// <summary>
        /// The popup is created once and reused, and it shares this window's view model.
        /// </summary>
        private void Mainbtn_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            if (AccessPopup == null)
            {
                AccessPopup = new NotificationPopup();
                AccessPopup.DataContext = vm;
            }

            AccessPopup.Show();
        }
        /// <summary>
        /// Places the window in the bottom-right corner of the primary screen, 85 px above the
        /// bottom. On a 1920x1080 screen a 100x60 window gets Left 1820 and Top 935. Width and
        /// Height must be set explicitly, because with auto size they are NaN.
        /// </summary>
        private void loadPosition()
        {
            Left = (System.Windows.SystemParameters.PrimaryScreenWidth - this.Width);
            Top = (System.Windows.SystemParameters.PrimaryScreenHeight - this.Height) - 85;
        }
        void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            loadPosition();
        }

        /// <summary>
        /// Otherwise the static delegates would keep a reference to this window.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            EventListener.SetTopmost -= OnSetTopmost;
            SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
        }

        /// <summary>
        /// The window handle exists only once the window is shown, so the style change happens
        /// here. The tool-window style keeps the window off the taskbar and out of Alt+Tab.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            loadPosition();
            // Get this window's handle
            IntPtr hwnd = new WindowInteropHelper(this).Handle;

            // Change the extended window style to not show a window button, but have a window menu. 
            SetWindowLong(hwnd, GWL_EX_STYLE, (GetWindowLong(hwnd, GWL_EX_STYLE) | WS_EX_TOOLWINDOW) & ~WS_EX_APPWINDOW);
        }
    }
}
