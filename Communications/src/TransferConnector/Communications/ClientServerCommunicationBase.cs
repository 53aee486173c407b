/*
 * Base for both ends of a session: stores the socket address given at construction, which
 * TransferClient and TransferServer pass to their transport layers in Connect.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TransferConnector.Communications
{
    public abstract class ClientServerCommunicationBase
    {
        protected string commandSocketAddress;

        public ClientServerCommunicationBase(string socketAddress)
        {
            commandSocketAddress = socketAddress;
        }

        public abstract Task<bool> Connect(CancellationToken token, int id, bool isLocal);
    }
}
