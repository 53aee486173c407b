/*
 * Runs a host and a viewer ChatSession against each other on loopback and checks their events: a
 * text reaches the host and a delivery notice comes back, a reply reaches the viewer, and typing
 * and close notices arrive. Every handler adds a short string to one BlockingCollection, so each
 * step is a send followed by timed takes from that queue. The shared Settings are changed to start
 * each session, and the machine name is restored once both have started.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using Chat.UserControls;
using ChatAppWpf;
using Communications.Utils;
using Xunit;

namespace Tests.Chat
{
    /// <summary>
    /// A host and a viewer chat session on loopback, each started as its chat window starts it.
    /// </summary>
    public class ChatSessionTests
    {
        /// <summary>
        /// The session is built with no arguments, so endpoint, role and name are written to the
        /// shared Settings first; the Connected handler is attached before Start so an early
        /// connection still sets the event.
        /// </summary>
        private static ChatSession Start(int port, bool listen, string name, ManualResetEventSlim connected)
        {
            Settings.Instance.ChatEndpoint = "127.0.0.1:" + port;
            Settings.Instance.ChatListen = listen;
            Settings.Instance.LocalMachineName = name;
            var session = new ChatSession();
            session.Connected += connected.Set;
            session.Start();
            return session;
        }

        [Fact]
        public void TextsAreDeliveredAndTypingAndCloseArrive()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so the host session can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The local machine name is saved here and restored below, after both sessions have
            // started, so that later code sees its own value again.
            var machineName = Settings.Instance.LocalMachineName;
            var events = new BlockingCollection<string>();
            var hostConnected = new ManualResetEventSlim();
            var viewerConnected = new ManualResetEventSlim();
            var host = Start(port, true, "host-pc", hostConnected);
            var viewer = Start(port, false, "viewer-pc", viewerConnected);
            Settings.Instance.LocalMachineName = machineName;
            try
            {
                // Handlers are attached only after Start; the wait on both Connected events below
                // comes before any send, so no message is expected earlier.
                host.MessageReceived += (sender, message) => events.Add("text " + sender + " " + message.MessageNumber + " " + message.Message);
                host.PeerTyping += sender => events.Add("typing " + sender);
                host.CloseRequest += () => events.Add("close");
                viewer.MessageDeliveryNotification += number => events.Add("delivered " + number);
                viewer.MessageReceived += (sender, message) => events.Add("viewer got " + sender + " " + message.Message);
                Assert.True(hostConnected.Wait(10000) && viewerConnected.Wait(10000));

                viewer.SendMessage(new MessageItem("hello", DateTime.Now) { MessageNumber = 7 });
                Assert.True(events.TryTake(out var first, 10000));
                Assert.True(events.TryTake(out var second, 10000));
                // The delivery notice and the received text come from different sessions and may
                // arrive in either order. Sorting makes the check independent of that order:
                // "delivered 7" sorts before "text viewer-pc 7 hello".
                Assert.Equal(new[] { "delivered 7", "text viewer-pc 7 hello" }, new[] { first, second }.OrderBy(x => x));

                host.SendMessage(new MessageItem("hi", DateTime.Now) { MessageNumber = 1 });
                Assert.True(events.TryTake(out var reply, 10000));
                Assert.Equal("viewer got host-pc hi", reply);

                viewer.SendTypingNotification();
                Assert.True(events.TryTake(out var typing, 10000));
                Assert.Equal("typing viewer-pc", typing);
                viewer.SendCloseRequest();
                Assert.True(events.TryTake(out var close, 10000));
                Assert.Equal("close", close);
            }
            finally
            {
                // Both sessions are closed even when an assertion fails, so the port is released.
                viewer.Close();
                host.Close();
            }
        }
    }
}
