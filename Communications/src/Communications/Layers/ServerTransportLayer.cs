/*
 * Server side of the WebSocket exchange. It keeps one connection open, answers pings, tracks the
 * proxy connection id, and passes each JSON request to the first handler whose GetMessageTypes
 * lists its type. A handler returns either a response, sent back as compressed JSON, or null for
 * no reply. BeginAcceptConnections is the receive loop and must run for anything to be handled. It
 * reconnects on its own when the socket closes or stays silent past a timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communications.Handlers;
using Communications.Messages;
using Communications.Utils;
using Communications.WebSockets;
using Newtonsoft.Json;
using TransferConnector.Utils;
using Logger = TransferConnector.Utils.Logger;

namespace Communications.Layers
{
    public class ServerTransportLayer
    {
        private readonly string _commandSocketAddress;
        private readonly WebSocketWrapper _interactionSocket;
        /// <summary>
        /// Order matters only when two handlers claim the same type, since HandleIncomingMessage
        /// stops at the first match.
        /// </summary>
        private readonly List<ServerMessageHandler> handlers;
        private bool _isFirstMsgReceived = false;
        private DateTime _lastMsgReceivedTime = DateTime.Now;

        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public ServerTransportLayer(string commandSocketAddress, int addressId, bool isLocal)
        {
            Log.Debug("ServerTransportLayer|" + commandSocketAddress);
            _commandSocketAddress = commandSocketAddress;
 
            _interactionSocket = WebSocketWrapper.Create(new Uri(commandSocketAddress),isLocal, addressId,true);
            handlers = new List<ServerMessageHandler>()
            {
                new FolderMessageHandler(),
                new FileMessageHandler(),
                new GetInfoMessageHandler(),
                new FileDownloadMessageHandler(),
                new FileUploadMessageHandler(),
                new ClipboardMessageHandler(),
                new Server.Handlers.TransferCancelHandler(),
                new Server.Handlers.CloseHostMessageHandler(),
                new CheckDuplicateMessageHandler(),
            };
        }

        public bool IsFirstMsgReceived => _isFirstMsgReceived;

        public async Task<bool> ConnectAsync(bool wait, CancellationToken token)
        {
            Log.Debug("ConnectAsync");
            // The wait argument is not passed on; true is always given.
            var result = await _interactionSocket.ConnectAsync(true, token).ConfigureAwait(false);
            if (result)
            {
                // When the connection id, taken from an earlier proxy "Connection established"
                // message, ends in "_new", a HostStarted message with the private endpoint is sent
                // first.
                if (_interactionSocket.CurrentConnectionId != null &&
                    _interactionSocket.CurrentConnectionId.EndsWith("_new"))
                {
                    await SendResponseAsync(ExchangeMessage.HostStarted(Utils.Settings.Instance.PrivateEndpoint), token)
                        .ConfigureAwait(false);
                }
            }

            return result;
        }

        public async Task BeginAcceptConnections(CancellationToken token)
        {
            Log.Debug("BeginAcceptConnections");
      
            // Skips the 500 ms pause only before the first reconnect; every later reconnect waits
            // 500 ms.
            bool firstReconnection = true;

            // Measures the time since the last non-empty frame or reconnect attempt. A cancelled
            // receive leads to a disconnect only when this time exceeds 15 seconds.
            Stopwatch pingTimeoutStopwatch = new Stopwatch();
            pingTimeoutStopwatch.Start();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // After ConnectAsync the loop starts over, so a failed connect is retried on
                    // the next pass.
                    if (!_interactionSocket.IsConnected || _interactionSocket._ws.State == WebSocketState.Closed)
                    {
                        pingTimeoutStopwatch.Restart();
                        if (firstReconnection == false)
                            await Task.Delay(500, token).ConfigureAwait(false);
                        else
                            firstReconnection = false;
                        Log.Warn("Connection closed, reconnecting");
                        await _interactionSocket.ConnectAsync(false, token).ConfigureAwait(false);
                        continue;
                    }

                    using CancellationTokenSource cts = new CancellationTokenSource(100000);
                    // Each receive is cancelled after 100,000 ms (100 s) or when the outer token
                    // fires. The resulting OperationCanceledException is handled below.
                    using var commandSource =
                        CancellationTokenSource.CreateLinkedTokenSource(token, cts.Token);

                    var received = await _interactionSocket.ReceiveAsync(commandSource.Token, Consts.MAXIMUM_TRANSMIT_UNIT);
                    Log.Debug("BeginAcceptConnections");
                    if (received != null && received.Count > 0)
                    {
                        pingTimeoutStopwatch.Restart();
                        // One ReceiveAsync result is treated as a whole compressed message.
                        var decompressedBytes = Compression.Decompress(received.Buffer);
                        try
                        {
                            var msgStr = Encoding.UTF8.GetString(decompressedBytes);
                            Log.Debug(_interactionSocket.AddressID + "|rx|" + msgStr);

                            // Pings are answered with a text PONG and never reach a handler.
                            if (msgStr.StartsWith("PING"))
                            {
                                _lastMsgReceivedTime = DateTime.Now;
                                await _interactionSocket.SendTextAsync("PONG", token).ConfigureAwait(false);

                                continue;
                            }

                            if (msgStr.Contains("Host disconnected"))
                            {
                                Log.Error(msgStr);
                                continue;
                            }
                          
                            // This proxy notice carries the connection id that ConnectAsync later
                            // checks for the "_new" suffix.
                            if (msgStr.Contains("Connection established with "))
                            {
                                var proxyMessage =
                                    JsonConvert.DeserializeObject<ProxyMessage>(msgStr);
                                if (proxyMessage != null)
                                {
                                    _interactionSocket.CurrentConnectionId = proxyMessage.connection_id;

                                }
                                continue;
                            }

                            // Only text starting with "{" is treated as a request; anything else
                            // is ignored.
                            if (msgStr.StartsWith("{"))
                            {
                                _lastMsgReceivedTime = DateTime.Now;
                                var parsedMessage = JsonConvert.DeserializeObject<ExchangeMessage>(msgStr);

                                // Handling is awaited inside the loop, so the next message is not
                                // read until this handler and its reply finish.
                                await HandleIncomingMessage(parsedMessage, token).ConfigureAwait(false);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error(e);
                        }
                    }
                }
                catch (OperationCanceledException oce)
                {
                    Log.Error(oce);
                    // A receive that times out after 100 s with no data in between leaves the
                    // stopwatch well over 15 s. The socket is then closed, and the next pass
                    // reconnects. A cancellation within 15 s of data leaves the connection open.
                    if (pingTimeoutStopwatch.Elapsed.TotalSeconds > 15)
                    {
                        try
                        {

                            await _interactionSocket.Disconnect().ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }
        }

        private async Task SendResponseAsync(object obj, CancellationToken token)
        {
            string serialized = JsonConvert.SerializeObject(obj);
            Log.Debug(">>" + serialized);

            var encodedBytes = Compression.Compress(Encoding.UTF8.GetBytes(serialized));
            await _interactionSocket.SendBytesAsync(encodedBytes, true, token)
                .ConfigureAwait(false);
        }


        private async Task HandleIncomingMessage(ExchangeMessage msg, CancellationToken token)
        {
            Log.Debug("HandleIncomingMessage|" + msg.MessageType);
            // Set even when no handler matches the type.
            _isFirstMsgReceived = true;
            foreach (var handler in handlers)
            {
                if (handler.GetMessageTypes().Contains(msg.MessageType))
                {
                    var res = await handler.HandleMessage(msg, token).ConfigureAwait(false);
                    // A null response, such as the one from clipboard sync-complete, sends
                    // nothing.
                    if (res != null)
                    {
                        await SendResponseAsync(res, token).ConfigureAwait(false);
                    }

                    // Only the first matching handler runs.
                    break;
                }
            }
        }

        public async Task Close()
        {
            Log.Debug("Close");
            await _interactionSocket.Disconnect().ConfigureAwait(false);
        }
    }
}
