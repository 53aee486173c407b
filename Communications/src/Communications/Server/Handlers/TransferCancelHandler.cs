/*
 * Serves CANCEL_TRANSFER commands: HandleMessage logs the channel, passes the message's ChannelId
 * to ServerTransferManager's Cancel and replies with an ACK echoing the request's MsgId.
 */
using System.Threading;
using System.Threading.Tasks;
using Communications.Handlers;
using Communications.Messages;
using Communications.WebSockets;
using TransferConnector.Utils;

namespace Communications.Server.Handlers
{
    /// <summary>
    /// Stops the transfer running on the channel named by the message's ChannelId.
    /// </summary>
    public class TransferCancelHandler : ServerMessageHandler
    {
        public override MessageType[] GetMessageTypes()
        {
            return new MessageType[] { MessageType.CANCEL_TRANSFER };
        }

        public override async Task<ExchangeMessageResponse> HandleMessage(ExchangeMessage message, CancellationToken token)
        {
            Logger.Instance.Log("Transfer cancelled on channel " + message.ChannelId);
            ServerTransferManager.Instance.Cancel(message.ChannelId);
            // IsOK is set true without checking any result from Cancel, and Info and Length keep
            // their defaults.
            return ExchangeMessageResponse.CreateResponse(true, message.MsgId, "ACK");
        }
    }
}
