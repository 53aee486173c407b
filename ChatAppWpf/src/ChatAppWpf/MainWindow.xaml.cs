/*
 * Drives a chat window over one ChatSession and one ChatViewModel. The constructor hands the view
 * model delegates for emoji insertion, focus, scrolling and remote close, then attaches the
 * session and starts it. Sending trims the input, adds the message to the local list and passes it
 * to the session. Closing goes through OnClosing, where a confirmation dialog may cancel it; the
 * _closeConfirmed flag, shared with the remote-close delegate, lets a close skip that dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Net.Sockets;
using System;
using System.ComponentModel;
using System.Windows.Input;
using Communications.Utils;

namespace ChatAppWpf
{
    public enum MessageDeliveryStatus
    {
        PartiallyDelivered,
        Delivered,
        Undelivered
    }

    /// <summary>
    /// The chat window: the message list, the typing line and the input row, over one
    /// ChatSession.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ChatViewModel _viewModel = new ChatViewModel();
        private readonly Chat.UserControls.ChatSession _session = new Chat.UserControls.ChatSession();
        /// <summary>
        /// Once true, OnClosing skips the confirmation dialog; set by a remote close or by a close
        /// that has passed OnClosing.
        /// </summary>
        private bool _closeConfirmed;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            _viewModel.EmojiSelectAction = InsertEmoji;
            // The Dispatcher queues the work on the UI thread, so these delegates work whatever
            // thread calls them.
            _viewModel.ChatEnableAction = () => Dispatcher.BeginInvoke(new Action(() => txtMessage.Focus()));
            _viewModel.MessageReceiveAction = () => Dispatcher.BeginInvoke(new Action(ScrollToEnd));
            // The close signal of another process ends the chat without asking.
            _viewModel.CloseAction = () => Dispatcher.BeginInvoke(new Action(() =>
            {
                _closeConfirmed = true;
                Close();
            }));
            _viewModel.Init(_session);
            _session.Start();
        }

        private void InsertEmoji(string emoji)
        {
            int caret = txtMessage.CaretIndex;
            txtMessage.Text = txtMessage.Text.Insert(caret, emoji);
            // The caret moves past the inserted text: a caret at 3 and a two-character emoji give
            // 5. Length counts UTF-16 units, so a surrogate-pair emoji counts as 2.
            txtMessage.CaretIndex = caret + emoji.Length;
            txtMessage.Focus();
        }

        private void SendMessage()
        {
            var text = txtMessage.Text.Trim();
            // Empty or whitespace-only input sends nothing and leaves the box as it is.
            if (text.Length == 0)
                return;
            var message = new MessageItem(text, DateTime.Now)
            {
                MessageNumber = _viewModel.GetNextMessageId(),
                Sender = Settings.Instance.LocalMachineName
            };
            // The message is listed locally before it goes to the session.
            _viewModel.AddMessage(new ChatMessageTextItemMine(message));
            _session.SendMessage(message);
            txtMessage.Clear();
            ScrollToEnd();
        }

        private void ScrollToEnd()
        {
            if (lstMessages.Items.Count > 0)
                lstMessages.ScrollIntoView(lstMessages.Items[lstMessages.Items.Count - 1]);
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            SendMessage();
        }

        private void txtMessage_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SendMessage();
                // Marking Enter handled keeps the TextBox from processing the key further.
                e.Handled = true;
            }
        }

        /// <summary>
        /// While the user types, the peer is told so at most every two seconds.
        /// </summary>
        private void txtMessage_TextChanged(object sender, TextChangedEventArgs e)
        {
            // With the last notice at 0 s, a change at 1.5 s sends nothing and one at 2.1 s sends;
            // clearing the box never sends.
            if (txtMessage.Text.Length > 0 && DateTime.Now - _viewModel.lastTypingNotification > TimeSpan.FromSeconds(2))
            {
                _viewModel.lastTypingNotification = DateTime.Now;
                _session.SendTypingNotification();
            }
        }

        private void btnEmoji_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ShowEmojiPicker();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SaveChat();
        }

        /// <summary>
        /// With messages to lose, closing asks first through ConfirmationClose. The peer is told
        /// that the chat closed.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_closeConfirmed && _viewModel.HasMessage())
            {
                var confirmation = new ConfirmationClose(_viewModel, _session) { Owner = this };
                confirmation.ShowDialog();
                // A dialog that did not close the chat cancels the window close.
                if (!confirmation.IsClosed)
                {
                    e.Cancel = true;
                    return;
                }
            }
            // After this point the close goes ahead: the peer is told before the session is
            // closed.
            _closeConfirmed = true;
            _session.SendCloseRequest();
            _session.Close();
            _viewModel.SetExit(true);
            base.OnClosing(e);
        }
    }
}
