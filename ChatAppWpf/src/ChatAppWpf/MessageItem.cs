using System;
using System.ComponentModel;

namespace ChatAppWpf
{
    /// <summary>
    /// One chat message as sent and received; MessageNumber pairs a text with its delivery
    /// notification.
    /// </summary>
    public class MessageItem
    {
        public MessageItem(string message, DateTime messageDate)
        {
            Message = message;
            MessageDate = messageDate;
        }

        public string Message { get; set; }
        public DateTime MessageDate { get; set; }
        public int MessageNumber { get; set; }
        public string Sender { get; set; }
    }

    public enum ChatConnectionStatusType
    {
        ChatStart,
        ChatClosed
    }

    /// <summary>
    /// An entry of the message list; its time text and delivered mark change while it is shown.
    /// </summary>
    public abstract class ChatMessageItem : INotifyPropertyChanged
    {
        private string sendTimeString;
        private bool isDelivered;

        protected ChatMessageItem(MessageItem message)
        {
            Message = message;
            sendTimeString = message.MessageDate.ToShortTimeString();
        }

        public MessageItem Message { get; }

        public string SendTimeString
        {
            get { return sendTimeString; }
            set
            {
                sendTimeString = value;
                OnPropertyChanged("SendTimeString");
            }
        }

        public bool IsDelivered
        {
            get { return isDelivered; }
            set
            {
                isDelivered = value;
                OnPropertyChanged("IsDelivered");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class ChatMessageTextItemMine : ChatMessageItem
    {
        public ChatMessageTextItemMine(MessageItem message) : base(message) { }
    }

    public class ChatMessageTextItemOthers : ChatMessageItem
    {
        public ChatMessageTextItemOthers(MessageItem message) : base(message) { }
    }

    public class ChatMessageInfoItem : ChatMessageItem
    {
        public ChatMessageInfoItem(MessageItem message, ChatConnectionStatusType connectionStatus) : base(message)
        {
            ConnectionStatus = connectionStatus;
        }

        public ChatConnectionStatusType ConnectionStatus { get; }
    }
}
