using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communications.Utils;
using TransferConnector.Communications;
using Xunit;
using static Tests.Transfer.TransferSession;

namespace Tests.Transfer
{
    /// <summary>
    /// Cancel, close and clipboard, through the real host process and the relay stand-in.
    /// </summary>
    [Collection("transfer")]
    public class SessionTests
    {
        private readonly TransferSession _session;
        private readonly string _remote;
        private readonly string _local;

        public SessionTests(TransferSession session)
        {
            _session = session;
            _remote = session.NewFolder(true);
            _local = session.NewFolder(false);
        }

        /// <summary>
        /// Starts a process with redirected output, reads all of its output, then waits for it to
        /// exit; reading before waiting lets the process finish even when its output is long.
        /// </summary>
        private static string Run(string file, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public async Task ACancelledDownloadStopsAndFreesTheHostsChannel()
        {
            // SetLength makes a 400 MiB file without writing its bytes, large enough that the
            // download is still running when it is cancelled.
            using (var big = File.Create(Path.Combine(_remote, "big.bin")))
                big.SetLength(400L * 1024 * 1024);
            File.WriteAllText(Path.Combine(_remote, "small.txt"), "small");
            var listing = await Within(_session.Client.GetRemoteDirInfoAsync(_remote, true, false, false, CancellationToken.None));
            var rfi = listing.SubFiles.Single(f => f.Name == "big.bin");
            var target = Path.Combine(_local, "big.bin");

            // The job is cancelled from its first progress callback; told stays null until then,
            // so the cancel and the host notification happen only once.
            Task<bool> told = null;
            Communications.Client.ClientJob.FileDownloadJob job = null;
            job = _session.Client.StartDownloadSingleFileJob(rfi, rfi.FullName, rfi.Name, target, rfi.FullName, rfi.Length,
                (n, total, percent, chunk) =>
                {
                    if (told == null)
                    {
                        job.Cancel();
                        // The host is told to cancel the transfer on the job's channel, and the
                        // result of that request is checked below.
                        told = _session.Client.CancelTransferAsync(job.ChannelId, CancellationToken.None);
                    }
                }, () => { }, (a, b) => { }, (a, b, c) => throw new Exception(c));
            await Within(job.RunJobAsync());
            // The job ends cancelled, the host acknowledges the cancel, and the partial target
            // file is removed.
            Assert.True(job.IsCancelled);
            Assert.True(await Within(told));
            Assert.False(File.Exists(target));

            var small = listing.SubFiles.Single(f => f.Name == "small.txt");
            // Two more downloads over the same session succeed, which shows the host's channel is
            // free again after the cancel.
            for (int i = 0; i < 2; i++)
            {
                var next = _session.Client.StartDownloadSingleFileJob(small, small.FullName, small.Name, Path.Combine(_local, "small" + i), small.FullName, small.Length,
                    (n, total, percent, chunk) => { }, () => { }, (a, b) => { }, (a, b, c) => throw new Exception(c));
                await Within(next.RunJobAsync());
                Assert.Equal("small", File.ReadAllText(Path.Combine(_local, "small" + i)));
            }
        }

        /// <summary>
        /// The call the transfer window makes when it closes, on a session of its own.
        /// </summary>
        [Fact]
        public async Task ClosingTheSessionEndsTheHost()
        {
            // A new topic gives this test its own host, so disconnecting does not end the shared
            // session's host.
            var settings = new Settings { RelayAddress = _session.RelayAddress, Proxy_topic = Guid.NewGuid().ToString("N") };
            var host = _session.StartHost(settings.Proxy_topic);
            var client = new TransferClient(settings.ClientAddress);
            Assert.True(await Within(client.Connect(CancellationToken.None, 0, false)));
            // Disconnect(true) is expected to make the host process exit within 20 seconds.
            await Within(client.Disconnect(true, CancellationToken.None));
            Assert.True(host.WaitForExit(20000));
        }

        [Fact]
        public async Task TextAndFilesReachTheHostsClipboard()
        {
            var text = "copied " + Guid.NewGuid();
            await Within(_session.Client.SendClipboardTextAsync(text, CancellationToken.None));
            string pasted = "";
            // Polls the clipboard up to 50 times, 100 ms apart, so about five seconds, until it
            // holds the sent text.
            for (int i = 0; i < 50 && pasted != text; i++, Thread.Sleep(100))
                pasted = Run("xclip", "-o -selection clipboard");
            Assert.Equal(text, pasted);

            var file = Path.Combine(_local, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "clipboard file");
            using (var stream = File.OpenRead(file))
                await Within(_session.Client.UploadClipboardFileAsync(file, stream, stream.Length, CancellationToken.None));
            // The file is uploaded as a stream and the upload is then completed.
            await Within(_session.Client.CompleteClipboardFileUpload(CancellationToken.None));
            // Mono's clipboard does not offer a file list to other X clients, so the file is
            // checked where the host wrote it for the clipboard.
            Assert.Equal("clipboard file", File.ReadAllText(Path.Combine(Path.GetTempPath(), Path.GetFileName(file))));
        }
    }
}
