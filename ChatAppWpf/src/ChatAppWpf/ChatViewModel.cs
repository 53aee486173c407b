/*
 * Backs a WPF chat window. ChatViewModel keeps an observable list of message items and subscribes
 * to a ChatSession's events in Init. It posts each change to the application dispatcher so bound
 * controls update on the UI thread. Incoming messages, delivery acknowledgements, peer-typing
 * signals and close requests become list items or property changes, while three timers refresh
 * relative send times, clear a stale typing banner and animate three typing dots. A background
 * worker waits on a named system event so another process can ask the window to close, and
 * ConfirmationClose offers to save the transcript before closing.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows;
using System.Media;
using System.IO;
using System.Windows.Threading;
using System.Diagnostics;
using Communications.Utils;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Timers;

namespace ChatAppWpf
{
    /// <summary>
    /// Construct it, then call Init once with a session. The constructor only sets up the list, the
    /// emoji picker, the close listener and the title; the typing and send-time timers, the sound
    /// and the session handlers exist only after Init.
    /// </summary>
    public class ChatViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Assigned by Init; the view model only subscribes to its events here.
        /// </summary>
        private Chat.UserControls.ChatSession _chat;
        /// <summary>
        /// Stays null when notification.wav cannot be opened in Init; the resulting exception on
        /// Play is caught and traced in chat_MessageReceived.
        /// </summary>
        private SoundPlayer _player;
        /// <summary>
        /// Created in Init and also used as the lock object in ShowPeerTypingNotification and its
        /// own Tick handler, so those paths need Init to have run first.
        /// </summary>
        private DispatcherTimer timerTypingNotification;
        /// <summary>
        /// Created and started in Init; it refreshes each message's relative send time every 30
        /// seconds.
        /// </summary>
        private DispatcherTimer sendTimeUpdateTimer;
        private ObservableCollection<ChatMessageItem> messages;
        private string typingNotificationString;
        private bool isTypingNotificationShow = false;
        /// <summary>
        /// Runs BackgroundWorkerClose_DoWork from the constructor onward, off the UI thread.
        /// </summary>
        private BackgroundWorker BackgroundWorkerClose;
        /// <summary>
        /// Read by the close-listener loop after each wait of up to 500 ms, so SetExit(true) stops
        /// it within about half a second.
        /// </summary>
        private bool _exit = false;
        public EmojiPickerViewModel EmojiPickerViewModel { get; set; }
        /// <summary>
        /// Receives the string from the emoji picker through OnEmojiSelected; when left null,
        /// selections are dropped.
        /// </summary>
        public Action<string> EmojiSelectAction { get; set; }
        /// <summary>
        /// Invoked after a connection, once StartedChat has queued ChatEnabled = true.
        /// </summary>
        public Action ChatEnableAction { get; set; }
        /// <summary>
        /// Invoked on the background worker's thread, not the UI thread, whenever the named close
        /// event is signalled.
        /// </summary>
        public Action CloseAction { get; set; }
        /// <summary>
        /// Invoked after each incoming message has been added to Messages.
        /// </summary>
        public Action MessageReceiveAction { get; set; }
        private bool chatEnabled = true;
        private string titleImage = string.Empty;
        private string windowTitle = string.Empty;
        public DateTime lastTypingNotification = DateTime.MinValue;
        /// <summary>
        /// A System.Timers.Timer fires on a thread-pool thread every 250 ms. It runs only while
        /// IsTypingNotificationShow is true and drives the dot opacities.
        /// </summary>
        private System.Timers.Timer typingTimer = new System.Timers.Timer();
        private readonly object scheduleLock = new object();

        /// <summary>
        /// Used by ApplicationIsActivated together with GetWindowThreadProcessId to find which
        /// process owns the foreground window.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetWindowThreadProcessId(IntPtr handle, out int processId);

        /// <summary>
        /// Messages must exist before anything binds or adds to it, so it is set first.
        /// </summary>
        public ChatViewModel()
        {
            Messages = new ObservableCollection<ChatMessageItem>();
            setEmojiViewModel();
            startBackgroundWorker();
            // 250 ms per animation step; with three dot states the full cycle repeats every 750
            // ms.
            typingTimer.Interval = 250;
            typingTimer.Elapsed += new ElapsedEventHandler(Typing_Notification);
            // A blank or whitespace remote name falls back to the localized Unknown text, so start
            // and close lines always name a machine.
            MachineName = string.IsNullOrWhiteSpace(Settings.Instance.RemoteMachineName) ? Properties.Resources.Unknown : Settings.Instance.RemoteMachineName;
            setImage();
        }

        /// <summary>
        /// Sets the fixed window icon path and a title made of a fixed prefix and the localized
        /// word for chat.
        /// </summary>
        private void setImage()
        {
            TitleImage = "/Resources/jalvera_icon.png";
            WindowTitle = "CalvaBex " + Properties.Resources.Chat;
        }

        /// <summary>
        /// Starts the close listener right away, so a close signal works even before Init is
        /// called.
        /// </summary>
        private void startBackgroundWorker()
        {
            BackgroundWorkerClose = new BackgroundWorker();
            BackgroundWorkerClose.DoWork += new DoWorkEventHandler(BackgroundWorkerClose_DoWork);
            BackgroundWorkerClose.RunWorkerAsync();
        }

        /// <summary>
        /// Waits on a named auto-reset event whose name ends with Settings.Instance.MachineId, so
        /// any process opening the same name can signal it. WaitAny returns 0 when the event is set
        /// and a timeout code after 500 ms, which lets the loop recheck cancellation and _exit.
        /// Because the event is auto-reset, each Set wakes one wait and resets itself, and the loop
        /// keeps running, so every further signal invokes CloseAction again.
        /// </summary>
        private void BackgroundWorkerClose_DoWork(object sender, DoWorkEventArgs e)
        {
            // Opens or creates the event unsignalled; the using declaration disposes the handle
            // once the loop ends.
            using var ev = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "JALVERA-Chat-Close-" + Settings.Instance.MachineId);
            var evs = new System.Threading.WaitHandle[] { ev };

            while (!BackgroundWorkerClose.CancellationPending && !_exit)
            {
                if (System.Threading.WaitHandle.WaitAny(evs, 500) == 0)
                {
                    CloseAction?.Invoke();
                }
            }
        }

        /// <summary>
        /// Only sets the flag. The listener thread exits at its next timeout check rather than
        /// right away.
        /// </summary>
        public void SetExit(bool exit)
        {
            _exit = exit;
        }

        /// <summary>
        /// The picker is given OnEmojiSelected, not EmojiSelectAction directly, so an action
        /// assigned later by the view is still the one called.
        /// </summary>
        private void setEmojiViewModel()
        {
            EmojiPickerViewModel = new EmojiPickerViewModel(createEmojiSource());
            EmojiPickerViewModel.SelectAction = OnEmojiSelected;
        }

        private void OnEmojiSelected(string select)
        {
            EmojiSelectAction?.Invoke(select);
        }

        /// <summary>
        /// Every handler added here stays attached, and none is removed in this class, so calling
        /// Init twice would run each handler twice per event.
        /// </summary>
        public void Init(Chat.UserControls.ChatSession chat)
        {
            _chat = chat;
            _chat.Connected += _chatSession_Connected;
            _chat.MessageReceived += chat_MessageReceived;
            _chat.MessageDeliveryNotification += chat_MessageDeliveryNotification;
            _chat.PeerTyping += chat_PeerTyping;
            _chat.CloseRequest += _chat_CloseRequest;

            //Timer to clear the typing notification
            timerTypingNotification = new DispatcherTimer();
            // A typing banner that gets no new typing signal for 4 seconds is cleared by
            // timerTypingNotification_Tick.
            timerTypingNotification.Interval = TimeSpan.FromSeconds(4);
            timerTypingNotification.Tick += timerTypingNotification_Tick;

            //Start Timer to update 'sent time'
            sendTimeUpdateTimer = new DispatcherTimer();
            sendTimeUpdateTimer.Interval = TimeSpan.FromSeconds(30);
            sendTimeUpdateTimer.Tick += sendTimeUpdateNotification_Tick;
            sendTimeUpdateTimer.Start();

            // File.OpenRead resolves the name against the process's current directory. Any failure
            // is only traced, leaving _player null.
            try
            {
                _player = new SoundPlayer(File.OpenRead("notification.wav"));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Connection handling: the enable request is queued asynchronously, so ChatEnableAction
        /// may run before ChatEnabled actually turns true.
        /// </summary>
        private void _chatSession_Connected()
        {
            StartedChat();
            ChatEnableAction?.Invoke();
        }

        /// <summary>
        /// Callable from any thread. The change is posted with BeginInvoke, so reading ChatEnabled
        /// right after may still return the old value.
        /// </summary>
        public void SetChatEnabled(bool isEnable)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                ChatEnabled = isEnable;
            }));
        }

        /// <summary>
        /// Runs on the UI thread as a DispatcherTimer tick. Messages under a minute old keep their
        /// existing SendTimeString; older ones show hours once at least 60 minutes have passed.
        /// Convert.ToInt32 rounds half to even, e.g. 90 minutes gives hours 1.5, which becomes "2
        /// hr ago", and 45 minutes gives "45 min ago".
        /// </summary>
        void sendTimeUpdateNotification_Tick(object sender, EventArgs e)
        {
            double minutes = 0;
            double hours = 0;
            // Iterates over a ToList snapshot, so adding messages during the pass does not disturb
            // the enumeration.
            Messages.ToList().ForEach(x =>
                {
                    minutes = (DateTime.Now - x.Message.MessageDate).TotalMinutes;
                    if (minutes >= 1)
                    {
                        hours = minutes / 60;
                        x.SendTimeString = hours >= 1 ?
                            Convert.ToInt32(hours) + " " + Properties.Resources.Hr + " " + Properties.Resources.Ago :
                            Convert.ToInt32(minutes) + " " + Properties.Resources.Min + " " + Properties.Resources.Ago;
                    }
                });
        }

        /// <summary>
        /// Fires 4 seconds after the last restart and hides the banner by passing add = false.
        /// </summary>
        void timerTypingNotification_Tick(object sender, EventArgs e)
        {
            lock (timerTypingNotification)
            {
                ShowPeerTypingNotification(null, false);
            }
        }

        /// <summary>
        /// Appends a "chat started" line only when the list is not empty and its last item is an
        /// info line whose status is not ChatStart. So a reconnect after a ChatClosed line is
        /// announced, repeated starts add no duplicate, and a first connection on an empty list
        /// adds nothing.
        /// </summary>
        public void StartedChat()
        {
            SetChatEnabled(true);
            if (Messages.Any()
                && Messages[messages.Count - 1] is ChatMessageInfoItem
                && ((ChatMessageInfoItem)Messages[messages.Count - 1]).ConnectionStatus != ChatConnectionStatusType.ChatStart)
                AddMessage(new ChatMessageInfoItem(new MessageItem(Properties.Resources.ChatSessionStartedAt + " " + MachineName, DateTime.Now), ChatConnectionStatusType.ChatStart));
        }

        /// <summary>
        /// Disables input before appending the closed line, so the view cannot send while the
        /// closing notice is shown.
        /// </summary>
        void _chat_CloseRequest()
        {
            SetChatEnabled(false);
            AddMessage(new ChatMessageInfoItem(new MessageItem(Properties.Resources.ChatSessionClosedBy + " " + MachineName, DateTime.Now), ChatConnectionStatusType.ChatClosed));
        }

        private void chat_PeerTyping(String sender)
        {
            // typing notification
            ShowPeerTypingNotification(sender, true);
        }

        /// <summary>
        /// Looks up the item on the calling thread; Find takes the first match on MessageNumber,
        /// and an unknown id is ignored. Only the IsDelivered change is posted to the UI thread,
        /// because it updates a bound property.
        /// </summary>
        void chat_MessageDeliveryNotification(int msgId)
        {
            ChatMessageItem msgItem = Messages.ToList().Find(x => x.Message.MessageNumber == msgId);
            if (msgItem != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        msgItem.IsDelivered = true;
                    }));
            }
        }

        /// <summary>
        /// Sets the sender on the incoming item, then adds it synchronously through AddMessage. It
        /// clears the typing banner, since the peer's message has arrived. The sound plays only
        /// when another application's window is in the foreground.
        /// </summary>
        void chat_MessageReceived(string sender, MessageItem message)
        {
            message.Sender = sender;

            AddMessage(new ChatMessageTextItemOthers(message));
            ShowPeerTypingNotification(sender, false);
            MessageReceiveAction?.Invoke();
            try
            {
                if (!ApplicationIsActivated()) _player.Play();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.Write(e);
            }
        }

        /// <summary>
        /// Returns true only when the foreground window belongs to this process's id; with no
        /// foreground window it returns false.
        /// </summary>
        public static bool ApplicationIsActivated()
        {
            IntPtr activatedHandle = GetForegroundWindow();
            if (activatedHandle == IntPtr.Zero)
            {
                return false;       // No window is currently activated
            }

            int procId = Process.GetCurrentProcess().Id;
            int activeProcId;
            GetWindowThreadProcessId(activatedHandle, out activeProcId);

            return activeProcId == procId;
        }

        /// <summary>
        /// With add = true, Stop followed by Start resets the 4-second countdown, so each typing
        /// signal keeps the banner for another 4 seconds. With add = false the banner is emptied
        /// and the countdown stopped. The lock covers only the posting, since the work itself runs
        /// later on the UI thread.
        /// </summary>
        private void ShowPeerTypingNotification(string peerName, bool add)
        {
            lock (timerTypingNotification)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (add)
                    {
                        // Shown as the peer name, the localized "is typing" text and an ellipsis;
                        // a non-empty string also turns on the dot animation.
                        TypingNotificationString = peerName + " " + Properties.Resources.IsTyping + "...";
                        timerTypingNotification.Stop();
                        timerTypingNotification.Start();
                    }
                    else
                    {
                        TypingNotificationString = "";
                        timerTypingNotification.Stop();
                    }
                }));
            }
        }

        /// <summary>
        /// Uses the blocking Invoke, so the item is in Messages when this returns; called from the
        /// UI thread, it runs directly.
        /// </summary>
        public void AddMessage(ChatMessageItem chatmessageItem)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Messages.Add(chatmessageItem);
            }));
        }

        /// <summary>
        /// Writes one "Sender : Message" line for each text item, whether sent or received, in list
        /// order. Start and close info lines are left out, and a list with no text items yields an
        /// empty string.
        /// </summary>
        public string GetAllChat()
        {
            StringBuilder strBuilder = new StringBuilder();
            foreach (var msg in Messages)
            {
                if (msg is ChatMessageTextItemOthers)
                {
                    strBuilder.AppendLine(msg.Message.Sender + " : " + msg.Message.Message);
                }
                else if (msg is ChatMessageTextItemMine)
                {
                    strBuilder.AppendLine(msg.Message.Sender + " : " + msg.Message.Message);
                }
            }
            return strBuilder.ToString();
        }

        /// <summary>
        /// Counts only text items in either direction, so a list holding just info lines returns
        /// false; ConfirmationClose uses this to enable its save button.
        /// </summary>
        public bool HasMessage()
        {
            if (Messages.OfType<ChatMessageTextItemMine>().Any()
                || Messages.OfType<ChatMessageTextItemOthers>().Any())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only after the file is written. A cancelled dialog returns false, and any
        /// exception inside is shown in a message box and also returns false instead of reaching
        /// the caller. The suggested name is the local machine name, a hyphen and the current time
        /// to the second as yyyyMMddHHmmss.
        /// </summary>
        public bool SaveChat()
        {
            bool saved = false;

            try
            {
                string txtChat = GetAllChat();

                SaveFileDialog objSaveFileDialog = new SaveFileDialog();
                objSaveFileDialog.RestoreDirectory = true;
                objSaveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                objSaveFileDialog.OverwritePrompt = true;
                objSaveFileDialog.AddExtension = true;
                objSaveFileDialog.Filter = "Text file (*.txt)|*.txt";
                objSaveFileDialog.DefaultExt = ".txt";
                objSaveFileDialog.FileName = Settings.Instance.LocalMachineName + "-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                if (objSaveFileDialog.ShowDialog() == true)
                {
                    string dirPath = Path.GetDirectoryName(objSaveFileDialog.FileName);
                    // Creates the chosen folder if it no longer exists, so WriteAllText does not
                    // fail on a missing directory.
                    if (!Directory.Exists(dirPath))
                    {
                        Directory.CreateDirectory(dirPath);
                    }
                    System.IO.File.WriteAllText(objSaveFileDialog.FileName, txtChat);
                    saved = true;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Properties.Resources.SaveChatError, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return saved;
        }

        /// <summary>
        /// Replacing the collection raises Messages so bindings switch to the new list; adding
        /// items relies on the collection's own notifications.
        /// </summary>
        public ObservableCollection<ChatMessageItem> Messages
        {
            get
            {
                return messages;
            }
            set
            {
                messages = value;
                OnPropertyChanged("Messages");
            }
        }

        /// <summary>
        /// Every assignment also updates IsTypingNotificationShow: null, empty or whitespace text
        /// hides the banner and any other text shows it.
        /// </summary>
        public string TypingNotificationString
        {
            get
            {
                return typingNotificationString;
            }
            set
            {
                typingNotificationString = value;
                OnPropertyChanged("TypingNotificationString");
                IsTypingNotificationShow = !String.IsNullOrWhiteSpace(typingNotificationString);
            }
        }

        /// <summary>
        /// Starts or stops typingTimer, so the dots animate only while the banner is visible.
        /// Setting the same value again simply restarts or re-stops the timer.
        /// </summary>
        public bool IsTypingNotificationShow
        {
            get
            {
                return isTypingNotificationShow;
            }
            set
            {
                isTypingNotificationShow = value;
                OnPropertyChanged("IsTypingNotificationShow");
                if (IsTypingNotificationShow)
                    typingTimer.Start();
                else
                    typingTimer.Stop();
            }
        }

        public bool ChatEnabled
        {
            get { return chatEnabled; }
            set
            {
                chatEnabled = value;
                OnPropertyChanged("ChatEnabled");
            }
        }

        public string TitleImage
        {
            get { return titleImage; }
            set
            {
                titleImage = value;
                OnPropertyChanged("TitleImage");
            }
        }

        public string WindowTitle
        {
            get { return windowTitle; }
            set
            {
                windowTitle = value;
                OnPropertyChanged("WindowTitle");
            }
        }

        #region GetLastMessageNumber
        /// <summary>
        /// Expects an id that is present: when no item matches, Find returns null and reading
        /// .Message throws NullReferenceException.
        /// </summary>
        public MessageItem GetMessageById(int mId)
        {
            return Messages.ToList().Find(x => x.Message.MessageNumber == mId).Message;
        }

        /// <summary>
        /// Returns the largest MessageNumber plus one, counting every item including info lines,
        /// e.g. ids 1, 2 and 5 give 6. On an empty list Max throws, the exception is swallowed and
        /// 1 is returned; a maximum of 0 also gives 1.
        /// </summary>
        public int GetNextMessageId()
        {
            int nextMsgId = 1;

            try
            {
                int lastMsgId = Messages.ToList().Max(x => x.Message.MessageNumber);
                nextMsgId = lastMsgId == 0 ? 1 : lastMsgId + 1;
            }
            catch (Exception) { }

            return nextMsgId;
        }

        #endregion
        #region Emoji Picker

        /// <summary>
        /// Builds 56 picker entries, each with an image under the Chat assembly's Resources/emojis
        /// pack URI, a localized tooltip and a UtfValue; the UtfValue grows by one from each entry
        /// to the next.
        /// </summary>
        private List<Emojis> createEmojiSource()
        {
            string resourceAddress = "pack://application:,,,/Chat;component/Resources/emojis/";
            List<Emojis> emojiSource = new List<Emojis>()
            {
                new Emojis() { ImageSource = resourceAddress + "GrinningFace.png", ImageToolTip = Properties.Resources.GrinningFace, UtfValue = 128512},
                new Emojis() { ImageSource = resourceAddress + "GrinningFaceWithSmilingEyes.png", ImageToolTip = Properties.Resources.GrinningFaceWithSmilingEyes, UtfValue = 128513},
                new Emojis() { ImageSource = resourceAddress + "FaceWithTearsOfJoy.png", ImageToolTip = Properties.Resources.FaceWithTearsOfJoy, UtfValue = 128514},
                new Emojis() { ImageSource = resourceAddress + "SmilingFaceWithOpenMouth.png", ImageToolTip = Properties.Resources.SmilingFaceWithOpenMouth, UtfValue = 128515},
                new Emojis() { ImageSource = resourceAddress + "SmilingFaceWithOpenMouthAndSmilingEyes.png", ImageToolTip = Properties.Resources.SmilingFaceWithOpenMouthAndSmilingEyes, UtfValue = 128516},
                new Emojis() { ImageSource = resourceAddress + "SmilingFaceWithOpenMouthandColdSweat.png", ImageToolTip = Properties.Resources.SmilingFaceWithOpenMouthandColdSweat, UtfValue = 128517},
                new Emojis() { ImageSource = resourceAddress + "SmilingFaceWithOpenMouthAndTightly-closedEyes.png", ImageToolTip = Properties.Resources.SmilingFaceWithOpenMouthAndTightly_closedEyes, UtfValue = 128518},
                new Emojis() { ImageSource = resourceAddress + "SmilingFaceWithHalo.png", ImageToolTip = Properties.Resources.SmilingFaceWithHalo, UtfValue = 128519},
                new Emojis() { ImageSource = resourceAddress + "SmilingFaceWithHorns.png", ImageToolTip = Properties.Resources.SmilingFaceWithHorns, UtfValue = 128520},
                new Emojis() { ImageSource = resourceAddress + "WinkingFace.png", ImageToolTip = Properties.Resources.WinkingFace, UtfValue = 128521},
                new Emojis() { ImageSource = resourceAddress + "SmilingFaceWithSmilingEyes.png", ImageToolTip = Properties.Resources.SmilingFaceWithSmilingEyes, UtfValue = 128522},
                new Emojis() { ImageSource = resourceAddress + "FaceSavouringDeliciousFood.png", ImageToolTip = Properties.Resources.FaceSavouringDeliciousFood, UtfValue = 128523},
                new Emojis() { ImageSource = resourceAddress + "RelievedFace.png", ImageToolTip = Properties.Resources.RelievedFace, UtfValue = 128524},
                new Emojis() { ImageSource = resourceAddress + "SmilingFaceWithHeart-shapedEyes.png", ImageToolTip = Properties.Resources.SmilingFaceWithHeart_shapedEyes, UtfValue = 128525},
                new Emojis() { ImageSource = resourceAddress + "SmilingFaceWithSunglasses.png", ImageToolTip = Properties.Resources.SmilingFaceWithSunglasses, UtfValue = 128526},
                new Emojis() { ImageSource = resourceAddress + "SmirkingFace.png", ImageToolTip = Properties.Resources.SmirkingFace, UtfValue = 128527},
                new Emojis() { ImageSource = resourceAddress + "NeutralFace.png", ImageToolTip = Properties.Resources.NeutralFace, UtfValue = 128528},
                new Emojis() { ImageSource = resourceAddress + "ExpressionlessFace.png", ImageToolTip = Properties.Resources.ExpressionlessFace, UtfValue = 128529},
                new Emojis() { ImageSource = resourceAddress + "UnamusedFace.png", ImageToolTip = Properties.Resources.UnamusedFace, UtfValue = 128530},
                new Emojis() { ImageSource = resourceAddress + "FaceWithColdSweat.png", ImageToolTip = Properties.Resources.FaceWithColdSweat, UtfValue = 128531},
                new Emojis() { ImageSource = resourceAddress + "PensiveFace.png", ImageToolTip = Properties.Resources.PensiveFace, UtfValue = 128532},
                new Emojis() { ImageSource = resourceAddress + "ConfusedFace.png", ImageToolTip = Properties.Resources.ConfusedFace, UtfValue = 128533},
                new Emojis() { ImageSource = resourceAddress + "ConfoundedFace.png", ImageToolTip = Properties.Resources.ConfoundedFace, UtfValue = 128534},
                new Emojis() { ImageSource = resourceAddress + "KissingFace.png", ImageToolTip = Properties.Resources.KissingFace, UtfValue = 128535},
                new Emojis() { ImageSource = resourceAddress + "FaceThrowingAKiss.png", ImageToolTip = Properties.Resources.FaceThrowingAKiss, UtfValue = 128536},
                new Emojis() { ImageSource = resourceAddress + "KissingFaceWithSmilingEyes.png", ImageToolTip = Properties.Resources.KissingFaceWithSmilingEyes, UtfValue = 128537},
                new Emojis() { ImageSource = resourceAddress + "KissingFaceWithClosedEyes.png", ImageToolTip = Properties.Resources.KissingFaceWithClosedEyes, UtfValue = 128538},
                new Emojis() { ImageSource = resourceAddress + "FaceWithStuck-outTongue.png", ImageToolTip = Properties.Resources.FaceWithStuck_outTongue, UtfValue = 128539},
                new Emojis() { ImageSource = resourceAddress + "FaceWithStuck-outTongueAndWinkingEye.png", ImageToolTip = Properties.Resources.FaceWithStuck_outTongueAndWinkingEye, UtfValue = 128540},
                new Emojis() { ImageSource = resourceAddress + "FaceWithStuck-outTongueAndTightly-closedEyes.png", ImageToolTip = Properties.Resources.FaceWithStuck_outTongueAndTightly_closedEyes, UtfValue = 128541},
                new Emojis() { ImageSource = resourceAddress + "DisappointedFace.png", ImageToolTip = Properties.Resources.DisappointedFace, UtfValue = 128542},
                new Emojis() { ImageSource = resourceAddress + "WorriedFace.png", ImageToolTip = Properties.Resources.WorriedFace, UtfValue = 128543},
                new Emojis() { ImageSource = resourceAddress + "AngryFace.png", ImageToolTip = Properties.Resources.AngryFace, UtfValue = 128544},
                new Emojis() { ImageSource = resourceAddress + "PoutingFace.png", ImageToolTip = Properties.Resources.PoutingFace, UtfValue = 128545},
                new Emojis() { ImageSource = resourceAddress + "CryingFace.png", ImageToolTip = Properties.Resources.CryingFace, UtfValue = 128546},
                new Emojis() { ImageSource = resourceAddress + "PerseveringFace.png", ImageToolTip = Properties.Resources.PerseveringFace, UtfValue = 128547},
                new Emojis() { ImageSource = resourceAddress + "FaceWithLookOfTriumph.png", ImageToolTip = Properties.Resources.FaceWithLookOfTriumph, UtfValue = 128548},
                new Emojis() { ImageSource = resourceAddress + "DisappointedButRelievedFace.png", ImageToolTip = Properties.Resources.DisappointedButRelievedFace, UtfValue = 128549},
                new Emojis() { ImageSource = resourceAddress + "FrowningFaceWithOpenMouth.png", ImageToolTip = Properties.Resources.FrowningFaceWithOpenMouth, UtfValue = 128550},
                new Emojis() { ImageSource = resourceAddress + "AnguishedFace.png", ImageToolTip = Properties.Resources.AnguishedFace, UtfValue = 128551},
                new Emojis() { ImageSource = resourceAddress + "FearfulFace.png", ImageToolTip = Properties.Resources.FearfulFace, UtfValue = 128552},
                new Emojis() { ImageSource = resourceAddress + "WearyFace.png", ImageToolTip = Properties.Resources.WearyFace, UtfValue = 128553},
                new Emojis() { ImageSource = resourceAddress + "SleepyFace.png", ImageToolTip = Properties.Resources.SleepyFace, UtfValue = 128554},
                new Emojis() { ImageSource = resourceAddress + "TiredFace.png", ImageToolTip = Properties.Resources.TiredFace, UtfValue = 128555},
                new Emojis() { ImageSource = resourceAddress + "GrimacingFace.png", ImageToolTip = Properties.Resources.GrimacingFace, UtfValue = 128556},
                new Emojis() { ImageSource = resourceAddress + "LoudlyCryingFace.png", ImageToolTip = Properties.Resources.LoudlyCryingFace, UtfValue = 128557},
                new Emojis() { ImageSource = resourceAddress + "FaceWithOpenMouth.png", ImageToolTip = Properties.Resources.FaceWithOpenMouth, UtfValue = 128558},
                new Emojis() { ImageSource = resourceAddress + "HushedFace.png", ImageToolTip = Properties.Resources.HushedFace, UtfValue = 128559},
                new Emojis() { ImageSource = resourceAddress + "FaceWithOpenMouthAndColdSweat.png", ImageToolTip = Properties.Resources.FaceWithOpenMouthAndColdSweat, UtfValue = 128560},
                new Emojis() { ImageSource = resourceAddress + "FaceScreamingInFear.png", ImageToolTip = Properties.Resources.FaceScreamingInFear, UtfValue = 128561},
                new Emojis() { ImageSource = resourceAddress + "AstonishedFace.png", ImageToolTip = Properties.Resources.AstonishedFace, UtfValue = 128562},
                new Emojis() { ImageSource = resourceAddress + "FlushedFace.png", ImageToolTip = Properties.Resources.FlushedFace, UtfValue = 128563},
                new Emojis() { ImageSource = resourceAddress + "SleepingFace.png", ImageToolTip = Properties.Resources.SleepingFace, UtfValue = 128564},
                new Emojis() { ImageSource = resourceAddress + "DizzyFace.png", ImageToolTip = Properties.Resources.DizzyFace, UtfValue = 128565},
                new Emojis() { ImageSource = resourceAddress + "FaceWithoutMouth.png", ImageToolTip = Properties.Resources.FaceWithoutMouth, UtfValue = 128566},
                new Emojis() { ImageSource = resourceAddress + "FaceWithMedicalMask.png", ImageToolTip = Properties.Resources.FaceWithMedicalMask, UtfValue = 128567}
            };
            return emojiSource;
        }

        /// <summary>
        /// Asks the picker view model to show itself by passing true.
        /// </summary>
        public void ShowEmojiPicker()
        {
            EmojiPickerViewModel.ShowEmojiPicker(true);
        }

        #endregion Emoji Picker

        /// <summary>
        /// Every property in this class passes its name explicitly, so the CallerMemberName default
        /// is not relied on.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Scratch value used only inside the dispatched lambda of Typing_Notification, so it is
        /// touched only on the UI thread.
        /// </summary>
        double temp;
        /// <summary>
        /// Each step lowers every opacity by 0.25 and wraps to 1 once it would drop below 0.5.
        /// Starting at 1, 0.75 and 0.5, one step gives 0.75, 0.5 and 1, the next gives 0.5, 1 and
        /// 0.75, and the third returns to the start, so the three dots pulse one step apart.
        /// Exceptions from posting to the dispatcher are discarded.
        /// </summary>
        private void Typing_Notification(object sender, ElapsedEventArgs e)
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    temp = Opacity1 - .250;
                    if (temp < 0.5)
                        Opacity1 = 1;
                    else
                        Opacity1 = temp;

                    temp = Opacity2 - .250;
                    if (temp < 0.5)
                        Opacity2 = 1.00;
                    else
                        Opacity2 = temp;

                    temp = Opacity3 - .250;
                    if (temp < 0.5)
                        Opacity3 = 1.00;
                    else
                        Opacity3 = temp;
                }));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The three starting values sit one 0.25 step apart, which gives the dots their staggered
        /// phase.
        /// </summary>
        double opacity1 = 1;
        public double Opacity1
        {
            get { return opacity1; }
            set
            {
                opacity1 = value;
                OnPropertyChanged("Opacity1");
            }
        }

        double opacity2 = 0.750;
        public double Opacity2
        {
            get { return opacity2; }
            set
            {
                opacity2 = value;
                OnPropertyChanged("Opacity2");
            }
        }

        double opacity3 = 0.500;
        public double Opacity3
        {
            get { return opacity3; }
            set
            {
                opacity3 = value;
                OnPropertyChanged("Opacity3");
            }
        }

        /// <summary>
        /// Set once in the constructor and used in the start and close info lines.
        /// </summary>
        private string machineName;
        public string MachineName
        {
            get
            {
                return machineName;
            }
            set
            {
                machineName = value;
                OnPropertyChanged("MachineName");
            }
        }
    }

    public partial class ConfirmationClose : Window
    {
        /// <summary>
        /// Set to true only after the dialog closes through one of its buttons with the chat
        /// closed. It stays false when saving is cancelled or fails, or when the window is closed
        /// another way.
        /// </summary>
        public bool IsClosed { get; set; }

        ChatViewModel chatViewModel;
        Chat.UserControls.ChatSession chatSession;

        /// <summary>
        /// Leaves the view model unset; the save button needs the two-argument constructor to work.
        /// </summary>
        public ConfirmationClose()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Save-and-close is enabled only when there is at least one sent or received text message
        /// to write.
        /// </summary>
        public ConfirmationClose(ChatViewModel chatViewModel, Chat.UserControls.ChatSession chatSession)
        {
            InitializeComponent();
            this.chatViewModel = chatViewModel;
            this.chatSession = chatSession;
            btnSaveClose.IsEnabled = this.chatViewModel.HasMessage();
        }

        /// <summary>
        /// Closes only after a successful save; cancelling the file dialog keeps this window open
        /// so the user can choose again.
        /// </summary>
        private void SaveAndClose_Click(object sender, RoutedEventArgs e)
        {
            bool saved = false;
            try
            {
                saved = chatViewModel.SaveChat();
            }
            catch
            {
                return;
            }
            if (saved)
            {
                this.Close();
                IsClosed = true;
            }
        }

        /// <summary>
        /// Closes and marks IsClosed without writing anything.
        /// </summary>
        private void CloseWithoutSaving_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            IsClosed = true;
        }
    }

    /// <summary>
    /// One picker entry: the image path shown, its tooltip and the UtfValue taken from
    /// createEmojiSource.
    /// </summary>
    public class Emojis
    {
        public int UtfValue { get; set; }
        public string ImageToolTip { get; set; }
        public string ImageSource { get; set; }
    }

    public partial class EmojiPicker : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Loads the control's markup; its behaviour comes from the bound EmojiPickerViewModel.
        /// </summary>
        public EmojiPicker()
        {
            InitializeComponent();
        }

        private void tbSearch_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        private void tbSearch_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }
    }
}
