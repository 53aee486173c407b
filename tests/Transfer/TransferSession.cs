using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Communications.Dialogs;
using Communications.LogRecordAPI;
using Communications.Utils;
using Communications.WebSockets;
using TransferConnector;
using TransferConnector.Communications;
using Xunit;

namespace Tests.Transfer
{
    /// <summary>
    /// The relay stand-in and a host process of the transfer program, with this process as the
    /// viewer connected through the relay, as the transfer window connects.
    /// </summary>
    public class TransferSession : IDisposable
    {
        /// <summary>
        /// The folder of the test assembly, used to find the solution root and the build
        /// configuration.
        /// </summary>
        private static readonly string TestsFolder = Path.GetDirectoryName(new Uri(typeof(TransferSession).Assembly.CodeBase).LocalPath);
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The host's HOME, so its Desktop and home folders are temp folders that Dispose deletes.
        /// </summary>
        public string HostHome { get; } = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
        public string Work { get; } = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
        public TransferClient Client { get; }
        public Process Host { get; }
        private readonly Process _relay;
        private readonly string[] _settings;
        /// <summary>
        /// The topic the shared host and viewer meet on; StartHost replaces it to run another host
        /// on another topic.
        /// </summary>
        private readonly string _topic = Guid.NewGuid().ToString("N");
        /// <summary>
        /// The relay's standard output is collected so the relay can be waited on for its
        /// "connected" lines.
        /// </summary>
        private readonly RelayOutput _relayLines = new RelayOutput();
        private MainForm _window;
        private Thread _ui;

        public TransferSession()
        {
            Directory.CreateDirectory(Path.Combine(HostHome, "Desktop"));
            Directory.CreateDirectory(Work);
            var port = FreePort();
            // The relay receives only its port as an argument; output reading starts after the
            // handler is attached, so no line is missed.
            _relay = Start("dotnet", Quote(Built("stubs/relay", "net10.0", "Relay.dll")) + " " + port, null);
            _relay.OutputDataReceived += (s, e) => _relayLines.Add(e.Data);
            _relay.BeginOutputReadLine();
            var relay = "127.0.0.1:" + port;
            // SocketCount=2 gives the two transfer channels StartHost waits for. The log endpoints
            // point at the relay, and the angle-bracket parts of LogApiUrl are kept as they stand
            // in the setting.
            _settings = new[] { "RelayAddress=ws://" + relay, "Proxy_topic=" + _topic, "SocketCount=2",
                "SessionIdFetchUrl=http://" + relay + "/log/session", "SessionIdEndUrl=http://" + relay + "/log/end",
                "LogApiUrl=http://" + relay + "/log/records?session_id=<file_session_id>&token=<token>&proxy_topic=<proxy_topic>" };
            // The host is started, and its connections confirmed, before the viewer connects.
            Host = StartHost(_topic);

            // The viewer in this process reads the same settings through the shared Settings
            // instance before the log, the client and the transfer manager are set up.
            Settings.Instance.LoadFromArgs(_settings);
            FTLogRecord.Init();
            Client = new TransferClient(Settings.Instance.ClientAddress);
            // Connecting and initializing block the constructor; connecting is given 20 seconds.
            Assert.True(Client.Connect(CancellationToken.None, 0, false).Wait(20000));
            ClientTransferManager.Instance.Initialize().Wait();
        }

        /// <summary>
        /// Starts a host process for the topic and waits until its command and transfer
        /// connections are at the relay.
        /// </summary>
        public Process StartHost(string topic)
        {
            // Each setting is quoted as one argument, with the session's topic replaced by the
            // requested one.
            var arguments = string.Join(" ", _settings.Select(x => "\"" + x.Replace(_topic, topic) + "\""));
            // HOME is set to HostHome, so the host's home and desktop are the temp folders.
            var host = Start("mono", Quote(Built("TransferConnector/src", "net48", "TransferConnector.exe")) + " mode=host " + arguments, HostHome);
            host.BeginOutputReadLine();
            // The relay prints a "connected" line per path, topic/channel/host; the host counts as
            // started only when the command channel and both transfer channels have appeared.
            foreach (var channel in new[] { "command", "transfer0", "transfer1" })
                Assert.True(RelayPrinted("/" + topic + "/" + channel + "/host connected"), channel + " of the host did not connect");
            return host;
        }

        /// <summary>
        /// The relay address is the value of the first setting, without its "RelayAddress=" prefix.
        /// </summary>
        public string RelayAddress => _settings[0].Substring("RelayAddress=".Length);

        /// <summary>
        /// Whether the relay printed a line with the text, waiting for it up to 30 seconds.
        /// </summary>
        public bool RelayPrinted(string text) => _relayLines.WaitFor(text, 30000);

        /// <summary>
        /// A new empty folder for one test: on the host's side, or on this viewer's side.
        /// </summary>
        public string NewFolder(bool onHost)
        {
            var folder = Path.Combine(onHost ? HostHome : Work, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The transfer window on this client, opened on its own UI thread at first use; one
        /// window for the whole run, as the program has.
        /// </summary>
        public MainForm Window
        {
            get
            {
                // The window is created and run on its own STA thread with a message loop; the
                // getter blocks until the window is shown, at most 30 seconds. Later calls return
                // the same window.
                if (_window == null)
                {
                    var shown = new ManualResetEventSlim();
                    _ui = new Thread(() =>
                    {
                        _window = new MainForm(Client);
                        // Overwrite dialogs are given this window as their parent.
                        OverwriteDialog.ParentForm = _window;
                        _window.Shown += (s, e) => shown.Set();
                        Application.Run(_window);
                    });
                    _ui.SetApartmentState(ApartmentState.STA);
                    _ui.Start();
                    Assert.True(shown.Wait(30000));
                }
                return _window;
            }
        }

        /// <summary>
        /// Fails with "timed out" when the task has not finished within the given seconds, default
        /// 30; otherwise returns its result or rethrows its exception. A timed-out task keeps
        /// running.
        /// </summary>
        public static async Task<T> Within<T>(Task<T> task, int seconds = 30)
        {
            Assert.True(await Task.WhenAny(task, Task.Delay(seconds * 1000)) == task, "timed out");
            return await task;
        }

        public static async Task Within(Task task, int seconds = 30)
        {
            Assert.True(await Task.WhenAny(task, Task.Delay(seconds * 1000)) == task, "timed out");
            await task;
        }

        public void Dispose()
        {
            // Application.ExitThread must run on the window's own thread, so it is invoked there,
            // and the UI thread gets 10 seconds to end before the processes are killed.
            _window?.Invoke(new Action(Application.ExitThread));
            _ui?.Join(10000);
            foreach (var process in new[] { Host, _relay })
            {
                // A process that ends between the check and Kill throws InvalidOperationException,
                // which is ignored.
                try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            }
            Directory.Delete(HostHome, true);
            Directory.Delete(Work, true);
        }

        private static Process Start(string file, string arguments, string home)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            // Only the host gets a changed HOME; the relay is started with null and keeps this
            // process's environment.
            if (home != null)
                info.EnvironmentVariables["HOME"] = home;
            return Process.Start(info);
        }

        private static string Built(string project, string framework, string file)
        {
            // The tests' own output path decides whether the Release or Debug build of the other
            // projects is used.
            var config = TestsFolder.Contains("Release") ? "Release" : "Debug";
            return Path.Combine(Root, project, "bin", config, framework, file);
        }

        private static string Quote(string path) => "\"" + path + "\"";

        /// <summary>
        /// Port 0 makes the system choose a free port, and stopping the listener releases it for
        /// the caller. Another process can still take it before it is used.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(TestsFolder);
            // Walks up from the test folder until a folder holds RemoteSupport.slnx, which is
            // taken as the root for built projects.
            while (!dir.GetFiles("RemoteSupport.slnx").Any())
                dir = dir.Parent;
            return dir.FullName;
        }

        private class RelayOutput
        {
            private readonly System.Collections.Generic.List<string> _lines = new System.Collections.Generic.List<string>();

            public void Add(string line)
            {
                // Every added line wakes all waiters, which then check for their text again.
                lock (_lines) { _lines.Add(line); Monitor.PulseAll(_lines); }
            }

            public bool WaitFor(string text, int milliseconds)
            {
                // The deadline is fixed once, so the remaining time shrinks across wake-ups.
                // Monitor.Wait returns false on timeout, and then the lines are checked one last
                // time. Null lines, which the output stream can deliver, are skipped.
                var until = DateTime.Now.AddMilliseconds(milliseconds);
                lock (_lines)
                {
                    while (!_lines.Any(l => l != null && l.Contains(text)))
                    {
                        var left = until - DateTime.Now;
                        if (left <= TimeSpan.Zero || !Monitor.Wait(_lines, left))
                            return _lines.Any(l => l != null && l.Contains(text));
                    }
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Every test class marked with the "transfer" collection shares one TransferSession, and xUnit
    /// runs those classes one at a time.
    /// </summary>
    [CollectionDefinition("transfer")]
    public class TransferCollection : ICollectionFixture<TransferSession>
    {
    }
}
