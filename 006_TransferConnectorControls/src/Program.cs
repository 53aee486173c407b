using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Communications.Utils;
using log4net;
using log4net.Config;
using TransferConnector.Communications;

namespace TransferConnector
{
    /// <summary>
    /// Start of the transfer program. With mode=host it is the host of a session: it answers the
    /// viewer's commands and transfers until the viewer closes it. Other arguments are key=value
    /// settings.
    /// </summary>
    static class Program
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [STAThread]
        static void Main(string[] args)
        {
            BasicConfigurator.Configure();
            Settings.Instance.LoadFromArgs(args);
            if (args.Contains("mode=host"))
                RunHost();
        }

        private static void RunHost()
        {
            var closed = new ManualResetEventSlim();
            var cancellation = new CancellationTokenSource();
            var server = new TransferServer(Settings.Instance.ServerAddress, closed.Set);
            server.Connect(cancellation.Token, 0, false).Wait();
            server.BeginReceiveMessageAsync(cancellation.Token).Wait();
            Log.Info("Host started on " + Settings.Instance.ServerAddress);
            closed.Wait();
            // Lets the answer to the close request reach the viewer before the connections go.
            Thread.Sleep(500);
            cancellation.Cancel();
            server.Disconnect().Wait();
            Log.Info("Host closed");
        }
    }
}
