using Communications.Messages;
using Communications.Utils;
using Newtonsoft.Json;
using Communications.Server;
using Communications.Layers;
using Communications;
using TransferConnector.Utils;
using log4net;
using System.Security.Cryptography;
using Communications.Job;
using TransferConnector.RemoteModel;
using Communications.Client.ClientJob;
using TransferConnector.Communications;
using System.Net.Http.Headers;
using System.Net.Http;

namespace TransferConnector
{
    public class ClientCommandExecutor
    {
        private bool connected = false;
        private TransferClient _client;
        public ClientCommandExecutor()
        {
            _client = new TransferClient(global::Communications.Utils.Settings.Instance.ClientAddress);
        }
    }
}
