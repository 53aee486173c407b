using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Communications.Dialogs;
using Communications.LogRecordAPI;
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
            if (!string.IsNullOrWhiteSpace(Settings.Instance.LogApiUrl))
                FTLogRecord.Init();
            var form = new MainForm(client);
            OverwriteDialog.ParentForm = form;
            Application.Run(form);
            FTLogRecord._instance?.Close();
        }

        private static void RunHost()
        {
            var closed = new ManualResetEventSlim();
            var cancellation = new CancellationTokenSource();
            var server = new TransferServer(Settings.Instance.ServerAddress, closed.Set);
            server.Connect(cancellation.Token, 0, false).Wait();
            server.BeginReceiveMessageAsync(cancellation.Token).Wait();
            Log.Info("Host started on " + Settings.Instance.ServerAddress);
            // The host has no window, but runs the message loop that serves what it puts on the
            // clipboard, until the viewer closes it.
            var context = new ApplicationContext();
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                if (closed.IsSet)
                    context.ExitThread();
            };
            timer.Start();
            Application.Run(context);
            // Lets the answer to the close request reach the viewer before the connections go.
            Thread.Sleep(500);
            cancellation.Cancel();
            server.Disconnect().Wait();
            Log.Info("Host closed");
        }
    }
}
