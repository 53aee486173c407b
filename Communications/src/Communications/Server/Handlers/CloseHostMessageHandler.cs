/*
 * Serves the viewer's CLOSE_HOST command: HandleMessage logs the request, calls Close on the
 * ServerTransferManager singleton, then answers with an ACK response that echoes the request's
 * MsgId so the viewer can match it.
 */
using System.Threading;
using System.Threading.Tasks;
using Communications.Handlers;
using Communications.Messages;
using Communications.WebSockets;
using TransferConnector.Utils;

namespace Communications.Server.Handlers
{
    public class CloseHostMessageHandler : ServerMessageHandler
    {
        public override MessageType[] GetMessageTypes()
        {
            return new MessageType[] { MessageType.CLOSE_HOST };
        }

        public override async Task<ExchangeMessageResponse> HandleMessage(ExchangeMessage message, CancellationToken token)
        {
            Logger.Instance.Log("Close requested by the viewer");
            ServerTransferManager.Instance.Close();
            return ExchangeMessageResponse.CreateResponse(true, message.MsgId, "ACK");
        }
    }
}
