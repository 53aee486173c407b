using System;
using System.ComponentModel;
using System.Reflection;
using Communications.LogRecordAPI;
using log4net;

namespace Communications.Utils
{
    /// <summary>
    /// Session settings, filled at start from key=value arguments named as the properties. Every
    /// address is derived from the relay address and the session topic, so host and viewer of one
    /// session meet on the same paths.
    /// </summary>
    public class Settings
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static Settings Instance { get; } = new Settings();

        public string RelayAddress { get; set; }
        public string Proxy_topic { get; set; }
        public string PrivateEndpoint { get; set; }
        public bool DisableTransferViaLan { get; set; }
        public int SocketCount { get; set; } = 4;
        public int RemoteOS { get; set; }

        public string LocalMachineName { get; set; } = Environment.MachineName;
        public string RemoteMachineName { get; set; }
        public string MachineId { get; set; }
        public string HostMachineId { get; set; } = "";
        public string LocalIp { get; set; }
        public string HostIp { get; set; }
        public string ViewerIp { get; set; }
        public string ConnectionType { get; set; }
        public ViewerType ViewerType { get; set; } = ViewerType.Windows;

        public string Token { get; set; }
        public string ViewerToken { get; set; }
        public string ViewerProxyTopic { get; set; }
        public string Session_id { get; set; }
        public string LogApiUrl { get; set; }
        public string SessionIdFetchUrl { get; set; }
        public string SessionIdEndUrl { get; set; }

        /// <summary>
        /// Chat: the host side listens on ChatEndpoint (address:port), the viewer side connects
        /// to it.
        /// </summary>
        public string ChatEndpoint { get; set; }
        public bool ChatListen { get; set; }

        public string ClientAddress => CreateAddress(RelayAddress, "command", "viewer");
        public string ServerAddress => CreateAddress(RelayAddress, "command", "host");

        public string CreateClientTransferAddresses(int i) => CreateAddress(RelayAddress, "transfer" + i, "viewer");
        public string CreateServerTransferAddresses(int i) => CreateAddress(RelayAddress, "transfer" + i, "host");
        public string CreateClientTransferPrivateAddresses(int i) => CreateAddress(PrivateEndpoint, "transfer" + i, "viewer");
        public string CreateServerTransferPrivateAddresses(int i) => CreateAddress(PrivateEndpoint, "transfer" + i, "host");

        private string CreateAddress(string baseAddress, string channel, string side)
        {
            if (string.IsNullOrWhiteSpace(baseAddress))
                return null;
            return baseAddress.TrimEnd('/') + "/" + Proxy_topic + "/" + channel + "/" + side;
        }

        /// <summary>
        /// Reads arguments of the form key=value; the value is everything after the first '='.
        /// Arguments with no '=' or with a key that names no property are skipped.
        /// </summary>
        public void LoadFromArgs(string[] args)
        {
            foreach (string argument in args)
            {
                int separator = argument.IndexOf('=');
                if (separator <= 0)
                    continue;
                PropertyInfo property = GetType().GetProperty(argument.Substring(0, separator));
                if (property == null || !property.CanWrite)
                    continue;
                try
                {
                    var converter = TypeDescriptor.GetConverter(property.PropertyType);
                    property.SetValue(this, converter.ConvertFromInvariantString(argument.Substring(separator + 1)));
                }
                catch (Exception e)
                {
                    Log.Error("Invalid value for " + property.Name + ": " + e.Message);
                }
            }
        }
    }
}
