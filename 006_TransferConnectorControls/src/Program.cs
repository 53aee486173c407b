using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Communications.Dialogs;
using Communications.Utils;
using Communications.WebSockets;
using log4net;
using log4net.Config;
using TransferConnector.Communications;

namespace TransferConnector
{
    /// <summary>
    /// Start of the transfer program. With mode=host it is the host of a session: it answers the
    /// viewer's commands and transfers until the viewer closes it. Otherwise it is the viewer: the
    /// transfer window connected to the host. Other arguments are key=value settings.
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
            else
                RunViewer();
        }

        private static void RunViewer()
        {
            Application.EnableVisualStyles();
            var client = new TransferClient(Settings.Instance.ClientAddress);
            client.Connect(CancellationToken.None, 0, false).Wait();
            ClientTransferManager.Instance.Initialize().Wait();
            var form = new MainForm(client);
            OverwriteDialog.ParentForm = form;
            Application.Run(form);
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
