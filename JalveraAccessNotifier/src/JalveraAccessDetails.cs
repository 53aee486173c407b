using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CalvaBexSuit.Common;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Threading;
using System.Windows.Threading;

namespace JalveraAccessNotifier
{
    /// <summary>
    /// One remote machine in the list. MachineId is the key used for de-duplication and in messages
    /// to the host.
    /// </summary>
    public class AccessDetails : INotifyPropertyChanged
    {
        private string machine_name;
        private string machine_id;
        public string MachineName
        {
            get
            {
                return machine_name;
            }
            set
            {
                machine_name = value;
                OnPropertyChanged("MachineName");
            }
        }
        public string MachineId
        {
            get
            {
                return machine_id;
            }
            set
            {
                machine_id = value;
                OnPropertyChanged("MachineId");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
    /// <summary>
    /// View model for the widget. It exchanges one-line, '|'-separated messages with the host over
    /// a named pipe and exits the process when the session list empties or the host says so.
    /// </summary>
    public class AccessDetailsViewModel : IDisposable, INotifyPropertyChanged
    {
        private bool IsPipeThreadExit;
        private NamedPipeClientStream pipeClientStream;
        private string totalSessionCount;
        private Visibility showWhiteboard;
        private Visibility showSessionCount;
        private bool isWhiteboardClicked;

        string imagepath = string.Empty;
        string titletext = string.Empty;
        string message = String.Empty;
        string closemessage = String.Empty;
        string closeToolTip = String.Empty;

        private ObservableCollection<AccessDetails> _accessMachineList;

        public DelegateCommand EndSessionCommand { get; set; }

        public DelegateCommand EndallSessionsCommand { get; set; }

        public DelegateCommand WhiteBoardCommand { get; set; }

        public DelegateCommand ChatCommand { get; set; }

        public AccessDetailsViewModel()
        {
            // Started before the list exists. Incoming lines are queued to the dispatcher, and
            // this constructor runs on the UI thread, so they are applied only after the list
            // below is created.
            StartAccessDetailPipeClient("AcessDetailsNotificationPipe");
            RegisterEvents(true);
            _accessMachineList = new ObservableCollection<AccessDetails>();
            ShowWhiteboard = Global.CanShowWhiteboard == true ? Visibility.Visible : Visibility.Collapsed;
            ResourceLoader.Instance.ResourceLoadNotify += this.OnResourceLoadNotified;
            EventListener.StartWaitforScribblerLaunchThread();
            setvalues();
        }
        /// <summary>
        /// Called from the language listener thread, not the UI thread.
        /// </summary>
        private void OnResourceLoadNotified()
        {
            setvalues();
        }
        private void setvalues()
        {
            ImagePath = "/Icons/rpcicon.png";

            Titletext = "CalvaBex Performance";

            Message = ResourceLoader.Instance.LoadString("YourComputerIsRemotelyAccessedBy");

            CloseMessage = ResourceLoader.Instance.LoadString("CloseAllSessions");

            ShowSessionCount = Visibility.Visible;

            CloseToolTip = ResourceLoader.Instance.LoadString("EndAllSessions");
        }
        /// <summary>
        /// Sent to the host. The numbers overlap AccessViewStatus, where 1001 means CloseSession
        /// outbound but Add inbound, so the direction decides the meaning.
        /// </summary>
        public enum AccessDetailsCommands
        { CloseSession = 1001, CloseAllSessions = 1002, ExitConnection = 1003, WhiteBoard = 1004, Chat = 1005 };
        /// <summary>
        /// Received from the host as the first field of each line.
        /// </summary>
        public enum AccessViewStatus { Add = 1001, Remove = 1002, Close = 1003, WhiteboardClose = 1004 };
        public ObservableCollection<AccessDetails> AccessMachineList
        {
            get { return _accessMachineList; }
            set { _accessMachineList = value; }
        }
        public string TotalSessionCount
        {
            get { return totalSessionCount; }
            set
            {
                totalSessionCount = value;
                OnPropertyChanged("TotalSessionCount");
            }
        }

        public Visibility ShowWhiteboard
        {
            get
            {
                return showWhiteboard;
            }
            set
            {
                showWhiteboard = value;
                OnPropertyChanged("ShowWhiteboard");
            }
        }
        public Visibility ShowSessionCount
        {
            get { return showSessionCount; }
            set
            {
                showSessionCount = value;
                OnPropertyChanged("ShowSessionCount");
            }
        }

        public void RegisterEvents(bool isRegister)
        {
            if (isRegister)
            {
                EndSessionCommand = new DelegateCommand(delegate (object x)
                {
                    OnEndSessionClicked(x);
                });
                EndallSessionsCommand = new DelegateCommand(delegate (object x)
                {
                    OnEndallSessionsClicked(x);
                });
                WhiteBoardCommand = new DelegateCommand(delegate (object x)
                {
                    OnWhiteBoardClicked(x);
                });
                ChatCommand = new DelegateCommand(delegate (object x)
                {
                    OnChatClicked(x);
                });
            }
            else
            {
                EndSessionCommand = null;
                EndallSessionsCommand = null;
                WhiteBoardCommand = null;
                ChatCommand = null;
            }
        }
        /// <summary>
        /// When Chat.exe is missing beside this executable, a local chat dialog opens. Otherwise
        /// the host is sent "1005". x must be the owning Window.
        /// </summary>
        private void OnChatClicked(object x)
        {
            try
            {
                if (!IsChatExists())
                {
                    ChatMessagePopUp chatpop = new ChatMessagePopUp();
                    chatpop.Owner = (Window)x;
                    chatpop.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    chatpop.ShowDialog();
                }
                else
                {
                    int status = (int)AccessDetailsCommands.Chat;
                    string message = status.ToString();
                    WriteAccesspipe(message, status);
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Toggles the whiteboard. Opening is refused while a ScribblerOverlay process already
        /// runs, but closing is always sent. Example line: "1004|4312", where the number is this
        /// process id.
        /// </summary>
        private void OnWhiteBoardClicked(object x)
        {
            if (!IsWhiteboardClicked && Process.GetProcessesByName("ScribblerOverlay").Length != 0)
            {
                return;
            }
            IsWhiteboardClicked = !IsWhiteboardClicked;
            int status = (int)AccessDetailsCommands.WhiteBoard;
            string message = status.ToString() + "|" + Process.GetCurrentProcess().Id.ToString();
            WriteAccesspipe(message, status);
        }
        /// <summary>
        /// Sends every listed id after the command, so ids a and b give "1002|a|b". For this
        /// command WriteAccesspipe then exits the app.
        /// </summary>
        private void OnYesClicked(object x)
        {
            string machineList = "";
            int status = (int)AccessDetailsCommands.CloseAllSessions;
            foreach (AccessDetails acc in AccessMachineList)
            {
                machineList = machineList + "|" + acc.MachineId;
            }
            string message = status.ToString() + machineList;
            WriteAccesspipe(message, status);
        }
        private void setTotalCount()
        {
            // Null-conditional gives null only if the list itself is null.
            TotalSessionCount = AccessMachineList?.Count.ToString();
        }
        private void StartAccessDetailPipeClient(string NotificationpipeName)
        {
            IsPipeThreadExit = false;

            Thread worker = new Thread(new ThreadStart(() =>
            {
                connectionPipe(NotificationpipeName);
            }))
            {
                IsBackground = true
            };
            worker.Start(); // Start the actual work
        }
        /// <summary>
        /// Connect() has no timeout and blocks this background thread until the host pipe exists.
        /// Any failure ends the thread, and no host messages arrive after that.
        /// </summary>
        private void connectionPipe(string NotificationpipeName)
        {
            try
            {
                pipeClientStream = new NamedPipeClientStream(".", NotificationpipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

                pipeClientStream.Connect();
                ReadPipe();
            }
            catch
            { }
        }

        /// <summary>
        /// Reads one message per line. A blank line only causes a 10 ms pause before the next
        /// read. The loop ends once closePipe sets IsPipeThreadExit, or when the host's end of the
        /// pipe closes, which is taken as its Close message.
        /// </summary>
        private void ReadPipe()
        {
            using (var sr = new StreamReader(pipeClientStream))
            {
                while (IsPipeThreadExit == false)
                {
                    var message = sr.ReadLine();
                    if (message == null)
                    {
                        ReadAccesspipe(((int)AccessViewStatus.Close).ToString());
                        break;
                    }
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        ReadAccesspipe(message);
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(10);
                    }
                }
            }
        }

        /// <summary>
        /// Expects "status|name|id", so "1001|PC-7|42" adds PC-7 unless id 42 is already listed. A
        /// blank name shows the localized Unknown. Parsing runs on the pipe thread, and list
        /// changes are queued to the UI thread that owns the bound collection.
        /// </summary>
        public void ReadAccesspipe(string message)
        {
            string[] AccessList = message.Split(new char[] { '|' });
            string status = AccessList[0];
            string machinename = AccessList.Length > 1 ? (string.IsNullOrWhiteSpace(AccessList[1]) ? ResourceLoader.Instance.LoadString("Unknown") : AccessList[1]) : string.Empty;
            string machineId = AccessList.Length > 2 ? AccessList[2] : string.Empty;

            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                if (Convert.ToInt32(status) == (int)AccessViewStatus.Add)
                {
                    if (!AccessMachineList.Any(x => x.MachineId == machineId))
                        AccessMachineList.Add(new AccessDetails { MachineName = machinename, MachineId = machineId });
                }
                else if (Convert.ToInt32(status) == (int)AccessViewStatus.Remove)
                {
                    RemoveDetail(machineId);
                }
                else if (Convert.ToInt32(status) == (int)AccessViewStatus.WhiteboardClose)
                {
                    IsWhiteboardClicked = false;
                }
                else
                {
                    // Any status other than Add, Remove or WhiteboardClose, including Close, exits
                    // the app.
                    CloseAndExitApp();
                }
                setTotalCount();
            }));
        }

        /// <summary>
        /// Removes the entry locally without waiting for the host. Removing the last one exits the
        /// app.
        /// </summary>
        private void OnEndSessionClicked(object x)
        {
            AccessDetails accessinfo = (AccessDetails)x;
            int status = (int)AccessDetailsCommands.CloseSession;
            string message = status.ToString() + "|" + accessinfo.MachineId;
            WriteAccesspipe(message, status);
            RemoveDetail(accessinfo.MachineId);
        }
        /*Role of onEndallSessionClicked is to stop all the active sessions
         with connected PC's*/
        private void OnEndallSessionsClicked(object x)
        {
            // The dialog is modal. Choosing Yes sends the close-all line and ends the process
            // before ShowDialog returns, so the unsubscribe below runs only when the dialog is
            // dismissed some other way.
            MessageboxWindow popup = new MessageboxWindow();
            MessageboxViewModel viewmodel = new MessageboxViewModel();
            viewmodel.YesClick += OnYesClicked;
            popup.DataContext = viewmodel;
            popup.Owner = (Window)x;
            popup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            popup.ShowDialog();
            viewmodel.YesClick -= OnYesClicked;
        }

        /// <summary>
        /// Nothing is written while the pipe is not connected or the write fails, but
        /// CloseAllSessions still leads to ExitApp.
        /// </summary>
        public void WriteAccesspipe(string message, int command)
        {
            try
            {
                if (pipeClientStream != null && pipeClientStream.IsConnected == true)
                {
                    StreamWriter writer = new StreamWriter(pipeClientStream);
                    writer.WriteLine(message);
                    writer.Flush();
                }
            }
            catch
            {

            }
            if (command == (int)AccessDetailsCommands.CloseAllSessions)
            {
                ExitApp();
            }
        }
        /// <summary>
        /// Tells the host the connection is ending with "1003", waits 200 ms, then closes the pipe
        /// and ends the process. ExitConnection does not lead back into ExitApp from
        /// WriteAccesspipe.
        /// </summary>
        public void ExitApp()
        {
            int status = (int)AccessDetailsCommands.ExitConnection;
            WriteAccesspipe(status.ToString(), status);
            Thread.Sleep(200);
            CloseAndExitApp();
        }
        /// <summary>
        /// Environment.Exit ends the process at once, so nothing after this call runs.
        /// </summary>
        private void CloseAndExitApp()
        {
            Dispose();
            closePipe();
            Environment.Exit(0);
        }
        private void closePipe()
        {
            // Set before closing so ReadPipe stops looping.
            IsPipeThreadExit = true;
            if (pipeClientStream != null)
            {
                pipeClientStream.Close();
                pipeClientStream = null;
            }
        }
        private void RemoveDetail(string machineId)
        {
            // Unknown ids are ignored.
            AccessDetails machinedetail = AccessMachineList.ToList().Find(i => i.MachineId == machineId);
            if (machinedetail != null)
            {
                AccessMachineList.Remove(machinedetail);
                // The widget never stays open with an empty list, so removing the last machine
                // exits.
                if (AccessMachineList.Count == 0)
                {
                    ExitApp();
                }
            }
        }
        public bool IsWhiteboardClicked
        {
            get
            {
                return isWhiteboardClicked;
            }
            set
            {
                isWhiteboardClicked = value;
                OnPropertyChanged("IsWhiteboardClicked");
            }
        }

        public string ImagePath
        {
            get
            {
                return imagepath;
            }
            set
            {
                imagepath = value;
                OnPropertyChanged("ImagePath");
            }
        }

        public string Titletext
        {
            get
            {
                return titletext;
            }
            set
            {
                titletext = value;
                OnPropertyChanged("Titletext");
            }
        }

        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
                OnPropertyChanged("Message");
            }
        }

        public string CloseMessage
        {
            get
            {
                return closemessage;
            }
            set
            {
                closemessage = value;
                OnPropertyChanged("CloseMessage");
            }
        }

        public string CloseToolTip
        {
            get
            {
                return closeToolTip;
            }
            set
            {
                closeToolTip = value;
                OnPropertyChanged("CloseToolTip");
            }
        }

        /// <summary>
        /// Looks only in the application base directory.
        /// </summary>
        public bool IsChatExists()
        {
            return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Chat.exe"));
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Only drops the commands. The pipe and the process exit are handled by CloseAndExitApp.
        /// </summary>
        public void Dispose()
        {
            RegisterEvents(false);
        }
    }
}
