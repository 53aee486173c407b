using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ChatAppWpf;
using Communications.Utils;

namespace Chat.UserControls
{
    /// <summary>
    /// The chat connection between the host's and the viewer's chat window. One side listens on
    /// Settings.ChatEndpoint, the other connects to it. Each message is its DataType as one byte,
    /// then its fields: a Text carries its number and text, a DeliveryNotification the number of
    /// the Text it answers, a NickUpdate the sender's name.
    /// </summary>
    public class ChatSession
    {
        private readonly object _sendLock = new object();
        private TcpClient _client;
        private BinaryWriter _writer;
        private string _peerName = "";

        public event Action Connected;
        public event Action<string, MessageItem> MessageReceived;
        public event Action<int> MessageDeliveryNotification;
        public event Action<string> PeerTyping;
        public event Action CloseRequest;

        /// <summary>
        /// Listens or connects in the background, as the settings say at this call; Connected is
        /// raised once the peer is there and has been told this side's name.
        /// </summary>
        public void Start()
        {
            var parts = Settings.Instance.ChatEndpoint.Split(':');
            var address = IPAddress.Parse(parts[0]);
            int port = int.Parse(parts[1]);
            bool listen = Settings.Instance.ChatListen;
            string name = Settings.Instance.LocalMachineName ?? "";
            var thread = new Thread(() => Run(address, port, listen, name)) { IsBackground = true };
            thread.Start();
        }

        private void Run(IPAddress address, int port, bool listen, string name)
        {
            try
            {
                if (listen)
                {
                    var listener = new TcpListener(address, port);
                    listener.Start();
                    _client = listener.AcceptTcpClient();
                    listener.Stop();
                }
                else
                {
                    // The listening side may not be up yet: a refused attempt is retried with a
                    // new client.
                    while (_client == null)
                    {
                        var client = new TcpClient();
                        try
                        {
                            client.Connect(address, port);
                            _client = client;
                        }
                        catch (SocketException)
                        {
                            client.Close();
                            Thread.Sleep(500);
                        }
                    }
                }
                var stream = _client.GetStream();
                _writer = new BinaryWriter(stream, Encoding.UTF8);
                Send(DataType.NickUpdate, w => w.Write(name));
                Connected?.Invoke();
                Receive(new BinaryReader(stream, Encoding.UTF8));
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }
        }

        private void Receive(BinaryReader reader)
        {
            while (true)
            {
                var type = (DataType)reader.ReadByte();
                switch (type)
                {
                    case DataType.Text:
                        var number = reader.ReadInt32();
                        var message = new MessageItem(reader.ReadString(), DateTime.Now) { MessageNumber = number, Sender = _peerName };
                        Send(DataType.DeliveryNotification, w => w.Write(number));
                        MessageReceived?.Invoke(_peerName, message);
                        break;
                    case DataType.DeliveryNotification:
                        var delivered = reader.ReadInt32();
                        MessageDeliveryNotification?.Invoke(delivered);
                        break;
                    case DataType.TypingNotification:
                        PeerTyping?.Invoke(_peerName);
                        break;
                    case DataType.CloseRequest:
                        CloseRequest?.Invoke();
                        break;
                    case DataType.NickUpdate:
                        _peerName = reader.ReadString();
                        break;
                }
            }
        }

        public void SendMessage(MessageItem message)
        {
            Send(DataType.Text, w =>
            {
                w.Write(message.MessageNumber);
                w.Write(message.Message);
            });
        }

        public void SendTypingNotification()
        {
            Send(DataType.TypingNotification, w => { });
        }

        public void SendCloseRequest()
        {
            Send(DataType.CloseRequest, w => { });
        }

        public void Close()
        {
            _client?.Close();
        }

        /// <summary>
        /// Nothing is sent before the peer is connected or after it has gone.
        /// </summary>
        private void Send(DataType type, Action<BinaryWriter> fields)
        {
            lock (_sendLock)
            {
                if (_writer == null)
                    return;
                try
                {
                    _writer.Write((byte)type);
                    fields(_writer);
                    _writer.Flush();
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    System.Diagnostics.Trace.WriteLine(e);
                }
            }
        }
    }
}
