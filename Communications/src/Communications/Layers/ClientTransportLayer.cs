/*
 * Client side of a request/response exchange over one WebSocket. Each message is serialized to
 * JSON, UTF-8 encoded and compressed before sending. Replies are read frame by frame, joined,
 * decompressed and deserialized. SendMessageAsync pairs a request with its reply by MsgId,
 * skipping other replies, and reconnects and resends when the socket has dropped.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Communications.Messages;
using Communications.Utils;
using Communications.WebSockets;
using Newtonsoft.Json;
using TransferConnector.Utils;
using Logger = TransferConnector.Utils.Logger;

namespace Communications.Layers
{
    public class ClientTransportLayer
    {
        private readonly string _commandSocketAddress;
        private readonly WebSocketWrapper _interactionSocket;

        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by each constructor call, so it refers to the most recently created layer.
        /// </summary>
        internal static ClientTransportLayer _instance = null;

        public ClientTransportLayer(string commandSocketAddress, int addressId, bool isLocal)
        {
            Log.Info("ClientTransportLayer|" + commandSocketAddress);
            _instance = this;
            _commandSocketAddress = commandSocketAddress;
            _interactionSocket = WebSocketWrapper.Create(new Uri(commandSocketAddress), isLocal, addressId,false);
        }

        public async Task<bool> ConnectAsync(bool wait, CancellationToken token)
        {
            Log.Info("ConnectAsync|wait:" + wait);
            return await _interactionSocket.ConnectAsync(wait, token).ConfigureAwait(false);
        }

        /// <summary>
        /// With responseRequired false, the method returns null right after sending. Otherwise it
        /// keeps reading until a reply with the request's MsgId arrives; cancelling the token also
        /// ends it with null.
        /// </summary>
        public async Task<ExchangeMessageResponse> SendMessageAsync(ExchangeMessage msg, CancellationToken token,
            bool responseRequired = true)
        {
            Log.Info("SendMessageAsync|" + msg?.GetType() + "|MsgId:" + msg?.MsgId);
            await SendJsonAsync(msg, token).ConfigureAwait(false);
            ExchangeMessageResponse res = null;
            while (!token.IsCancellationRequested)
            {
                if (responseRequired)
                {
                    res = await ReceiveJsonAsync<ExchangeMessageResponse>(token).ConfigureAwait(false);
                    Log.Info("SendMessageAsync|Response|" + msg?.GetType() + "|MsgId:" + msg?.MsgId + "|IsOK:" +
                             res?.IsOK + "|rx-msgid:" + res?.MsgId + "|response lenght:" + res?.Length);
                    // A null reply with the socket no longer open is taken as a dropped
                    // connection. The request is sent again after reconnecting, and the loop goes
                    // on reading.
                    if (res == null && _interactionSocket._ws.State != WebSocketState.Open)
                    {
                        // retry connect and resend
                        await ConnectAsync(true, token).ConfigureAwait(false);
                        await SendJsonAsync(msg, token).ConfigureAwait(false);
                    }

                    if (res == null)
                        continue;

                    // A reply with a different MsgId is discarded, and reading continues.
                    if (res.MsgId != msg?.MsgId)
                    {
                        // message we did not wait for. continue until found
                        Log.Info("msg not relevant|" + res.MsgId + "|Length" + res.Length + "|Type:" + res.Description);
                        res = null;
                        continue;
                    }

                    return res;
                }

                return null;
            }

            return null;
        }


        private async Task SendJsonAsync(object obj, CancellationToken token)
        {
            // When the socket is not open, nothing is sent and the wrapper is flagged as
            // disconnected. The caller is not told and goes on to wait for a reply.
            if (_interactionSocket._ws.State == WebSocketState.Open)
            {
               
                string serialized = JsonConvert.SerializeObject(obj);
                Log.Debug("SendJsonAsync|" + serialized);
                await _interactionSocket.SendBytesAsync(Compression.Compress(System.Text.Encoding.UTF8.GetBytes(serialized)), true,token).ConfigureAwait(false);
            }
            else
            {
                _interactionSocket.IsConnected = false;
            }
        }

        /// <summary>
        /// Returns default(T) for an empty message, a non-JSON message, a JSON parse error or a
        /// dropped connection.
        /// </summary>
        private async Task<T> ReceiveJsonAsync<T>(CancellationToken token)
        {
            string msgStr = "";

            using (MemoryStream ms = new MemoryStream())
            {
                int totalReceived = 0;
                // A message may span several frames of at most MAXIMUM_TRANSMIT_UNIT bytes. Each
                // frame is appended until the final one; for example, frames of 100, 100 and 40
                // bytes become one 240-byte buffer before decompressing.
                while (true)
                {
                    ReceivedMessage received = await _interactionSocket.ReceiveAsync(token, Consts.MAXIMUM_TRANSMIT_UNIT)
                        .ConfigureAwait(false);

                    // Null from the wrapper is taken as a lost connection. The socket is closed,
                    // and whatever was gathered so far is still decoded.
                    if (received == null)
                    {
                        await Disconnect().ConfigureAwait(false);
                        break;
                    }

                    totalReceived += received.Count;
                    await ms.WriteAsync(received.Buffer, 0, received.Count, token).ConfigureAwait(false);

                    if (received.IsFinal || received.MessageType == WebSocketMessageType.Close)
                    {

                        break;
                    }
                }

                // Only the bytes written are used. With none, msgStr stays empty and default(T) is
                // returned.
                if (totalReceived > 0)
                {

                    var d = Compression.Decompress(ms.ToArray());
                    msgStr = System.Text.Encoding.UTF8.GetString(d);

                }
                Log.Info("ReceiveJsonAsync|" + msgStr);

                // Each PONG is discarded and the next message read, adding one level of recursion
                // per PONG.
                if (msgStr == "PONG")
                    return await
                        ReceiveJsonAsync<T>(token).ConfigureAwait(false); // PING arrived instead of expected message

                if (msgStr.StartsWith("{"))
                {
                    try
                    {
                        return (JsonConvert.DeserializeObject<T>(msgStr));
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.Message);
                        return default(T);
                    }
                }
            }

            return default(T);
        }

        public async Task Disconnect()
        {
            Log.Info("Disconnect");
            await _interactionSocket.Disconnect();
        }
    }
}
