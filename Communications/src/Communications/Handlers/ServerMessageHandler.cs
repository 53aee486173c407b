/*
 * Base for server message handlers: each lists the message types it accepts and builds a response
 * for one message.
 */
using System.Threading;
using System.Threading.Tasks;
using Communications.Messages;

namespace Communications.Handlers
{
    public abstract class ServerMessageHandler
    {
        public abstract MessageType[] GetMessageTypes();
        public abstract Task<ExchangeMessageResponse> HandleMessage(ExchangeMessage message, CancellationToken token);
    }
}
