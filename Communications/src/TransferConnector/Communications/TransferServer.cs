/*
 * Runs the server side of a session: the constructor hands the close callback to the
 * ServerTransferManager singleton, and Connect creates the ServerTransportLayer.
 * BeginReceiveMessageAsync must follow Connect, since it initializes the manager and then starts
 * the transport's accept loop on a background task. Disconnect stops the manager before closing
 * the transport.
 */
using Communications.LogRecordAPI;
using Communications.Layers;
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net.Config;
using System.Reflection;
using log4net;
using Communications.WebSockets;


namespace TransferConnector.Communications
{
    public class TransferServer : ClientServerCommunicationBase
    {
        /// <summary>
        /// False until Connect has created a transport layer, then whether its first message has
        /// arrived.
        /// </summary>
        public bool IsOtherSideConnected { get { return _transportLayer?.IsFirstMsgReceived ?? false; } }

        private Action CloseRequest;
        private ServerTransportLayer _transportLayer;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #region Associated Layers

        public TransferServer(string address, Action closeRequest)
            : base(address)
        {

            Log.Info("TransferServer|" + address);
            ServerTransferManager.Instance.CloseRequest = closeRequest;
        }

        public async Task BeginReceiveMessageAsync(CancellationToken token)
        {
            Log.Info("BeginReceiveMessageAsync");

            await ServerTransferManager.Instance.Initialize(token).ConfigureAwait(false);
            // The accept loop is not awaited, so this method returns once initialization finishes
            // and exceptions from the loop never reach the caller.
            Task.Run(async () => await _transportLayer.BeginAcceptConnections(token).ConfigureAwait(false));
        }

        public override async Task<bool> Connect(CancellationToken token, int addressId, bool isLocal)
        {
            Log.Info("Connect");

            _transportLayer = new ServerTransportLayer(commandSocketAddress, addressId, isLocal);
            return await _transportLayer.ConnectAsync(false, token);
        }

        public async Task Disconnect()
        {
            Log.Info("Disconnect");
            ServerTransferManager.Instance.Stop();
            // Throws NullReferenceException if Connect never ran, after the manager has already
            // been stopped.
            await _transportLayer.Close();
        }
        #endregion



    }
}
