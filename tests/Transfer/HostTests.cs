/*
 * Drives a real host process through the relay from the shared TransferSession: browsing, folder
 * and file operations, and download and upload jobs for one file, a folder tree and a group of
 * items. Every test gets fresh folders on the host side and on the viewer side. Files are written
 * with content that depends on size and name and with a fixed last-write time, and each copy is
 * compared byte for byte with its original, including that time. Every remote call is bounded by
 * Within, so a stalled transfer fails the test after 30 seconds instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communications.Utils;
using TransferConnector.Interfaces;
using TransferConnector.LocalModel;
using TransferConnector.RemoteModel;
using Xunit;
using static Tests.Transfer.TransferSession;

namespace Tests.Transfer
{
    /// <summary>
    /// The viewer's calls through the relay to a real host process; the host's folders are temp
    /// folders.
    /// </summary>
    [Collection("transfer")]
    public class HostTests
    {
        /// <summary>
        /// A fixed last-write time, so AssertSameFile can check that transfers carry the time
        /// across.
        /// </summary>
        private static readonly DateTime Date = new DateTime(2021, 3, 4, 5, 6, 7);
        private readonly TransferSession _session;
        private readonly string _remote;
        private readonly string _local;

        /// <summary>
        /// The session is shared by the whole "transfer" collection, while the folders are new for
        /// each test.
        /// </summary>
        public HostTests(TransferSession session)
        {
            _session = session;
            _remote = session.NewFolder(true);
            _local = session.NewFolder(false);
        }

        /// <summary>
        /// Byte i is i * 7 plus the name's length, so files of the same size with names of
        /// different lengths still differ. The parent folder is created first, because callers pass
        /// nested folders.
        /// </summary>
        private static string Write(string folder, string name, int size)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7 + name.Length)).ToArray());
            File.SetLastWriteTime(path, Date);
            return path;
        }

        /// <summary>
        /// The copy must match its original in bytes and in last-write time.
        /// </summary>
        private static void AssertSameFile(string expected, string actual)
        {
            Assert.Equal(File.ReadAllBytes(expected), File.ReadAllBytes(actual));
            Assert.Equal(Date, File.GetLastWriteTime(actual));
        }

        /// <summary>
        /// The same listing flags are used for every folder listing in these tests.
        /// </summary>
        private Task<RemoteDirectoryInfo> List(string path)
        {
            return Within(_session.Client.GetRemoteDirInfoAsync(path, true, false, false, CancellationToken.None));
        }

        [Fact]
        public async Task BrowsesTheRootTheDesktopAndAFolder()
        {
            // An empty path lists the root, named "This PC", which holds a Desktop entry and at
            // least one disk.
            var root = await Within(_session.Client.GetRemoteDirInfoAsync("", true, false, true, CancellationToken.None));
            Assert.Equal("This PC", root.Name);
            Assert.Contains(root.SubFolders, f => f.IsDesktop && f.Name == "Desktop");
            Assert.Contains(root.SubFolders, f => f.IsDisk);

            // The host runs with HOME set to HostHome, so this folder is the desktop it lists for
            // a null path.
            Write(Path.Combine(_session.HostHome, "Desktop"), "on-desktop.txt", 3);
            var desktop = await Within(_session.Client.GetRemoteDirInfoAsync(null, true, true, false, CancellationToken.None));
            Assert.Contains(desktop.SubFiles, f => f.Name == "on-desktop.txt");

            Directory.CreateDirectory(Path.Combine(_remote, "sub"));
            Write(_remote, "a.txt", 10);
            var listing = await List(_remote);
            Assert.Equal("sub", listing.SubFolders.Single().Name);
            Assert.Equal(10, listing.SubFiles.Single().Length);
            // A folder that does not exist lists as null, not as an empty listing.
            Assert.Null(await List(Path.Combine(_remote, "missing")));
        }

        [Fact]
        public async Task CreatesRenamesAndDeletesFoldersAndFiles()
        {
            var client = _session.Client;
            var folder = Path.Combine(_remote, "made");
            Assert.True(await Within(client.CreateFolderAsync(folder, CancellationToken.None)));
            Assert.True(await Within(client.RenameFolderAsync(folder, "renamed", CancellationToken.None)));
            Assert.True(Directory.Exists(Path.Combine(_remote, "renamed")));
            Assert.True(await Within(client.DeleteFolderAsync(Path.Combine(_remote, "renamed"), CancellationToken.None)));
            Assert.False(Directory.Exists(Path.Combine(_remote, "renamed")));

            var file = Write(_remote, "f.txt", 5);
            Write(_remote, "taken.txt", 5);
            // A rename onto a name that already exists reports false and leaves both files; the
            // final check shows only "taken.txt" remains.
            Assert.False(await Within(client.RenameFileAsync(file, "taken.txt", CancellationToken.None)));
            Assert.True(await Within(client.RenameFileAsync(file, "g.txt", CancellationToken.None)));
            Assert.True(await Within(client.DeleteFileAsync(Path.Combine(_remote, "g.txt"), CancellationToken.None)));
            Assert.Equal(new[] { "taken.txt" }, Directory.GetFiles(_remote).Select(Path.GetFileName));
        }

        [Fact]
        public async Task DownloadsAFileAFolderAndAGroup()
        {
            // One transmit unit plus 12345 bytes, so the file needs more than one transmit unit.
            var big = Write(_remote, "big.bin", Consts.MAXIMUM_TRANSMIT_UNIT + 12345);
            var tree = Path.Combine(_remote, "tree");
            for (int i = 0; i < 6; i++)
                Write(tree, "small" + i + ".txt", 100 + i);
            Write(Path.Combine(tree, "deeper"), "d.txt", 7);
            Directory.CreateDirectory(Path.Combine(tree, "empty"));
            var listing = await List(_remote);
            var rfi = listing.SubFiles.Single(f => f.Name == "big.bin");

            var done = 0;
            // The fourth callback is the completion callback, counted in done; an error callback
            // throws with its message so a failure surfaces when the job is awaited.
            var fileJob = _session.Client.StartDownloadSingleFileJob(rfi, rfi.FullName, rfi.Name, Path.Combine(_local, "big.bin"), rfi.FullName, rfi.Length,
                (n, total, percent, chunk) => { }, () => done++, (a, b) => { }, (a, b, c) => throw new Exception(c));
            await Within(fileJob.RunJobAsync());
            AssertSameFile(big, Path.Combine(_local, "big.bin"));

            // The folder job copies the "tree" folder into "f", so its files land under "f/tree",
            // including the nested file and the empty folder.
            var folderJob = _session.Client.StartDownloadFolderJob(Path.Combine(_local, "f"), listing.SubFolders.Single(),
                (n, total, percent, chunk) => { }, () => done++, (a, b) => { }, (a, b, c) => throw new Exception(c));
            await Within(folderJob.RunJobAsync());
            for (int i = 0; i < 6; i++)
                AssertSameFile(Path.Combine(tree, "small" + i + ".txt"), Path.Combine(_local, "f", "tree", "small" + i + ".txt"));
            AssertSameFile(Path.Combine(tree, "deeper", "d.txt"), Path.Combine(_local, "f", "tree", "deeper", "d.txt"));
            Assert.True(Directory.Exists(Path.Combine(_local, "f", "tree", "empty")));

            // The group is the root listing's folders followed by its files, each wrapped as a
            // shell item.
            var items = listing.SubFolders.Concat<RemoteItemInfo>(listing.SubFiles).Select(i => (IShellItem)new RemoteShellItem(i)).ToList();
            var groupJob = _session.Client.StartDownloadGroupJob(Path.Combine(_local, "g"), items,
                (n, total, percent) => { }, () => done++, (a, b) => { }, (a, b, c) => throw new Exception(c));
            // The group's target folder is created before the job runs.
            Directory.CreateDirectory(Path.Combine(_local, "g"));
            await Within(groupJob.RunJobAsync());
            AssertSameFile(big, Path.Combine(_local, "g", "big.bin"));
            AssertSameFile(Path.Combine(tree, "small5.txt"), Path.Combine(_local, "g", "tree", "small5.txt"));
            // One completion per job: the single file, the folder and the group.
            Assert.Equal(3, done);
        }

        [Fact]
        public async Task UploadsAFileAFolderAndAGroup()
        {
            // 200000 bytes, written on the viewer side for upload to the host.
            var file = Write(_local, "up.bin", 200000);
            var tree = Path.Combine(_local, "tree");
            for (int i = 0; i < 5; i++)
                Write(tree, "s" + i + ".txt", 50 + i);
            Write(Path.Combine(tree, "inner"), "i.txt", 9);

            var done = 0;
            var fileJob = _session.Client.StartUploadSingleFileJob(new FileInfo(file), _remote,
                (total, percent, chunk) => { }, () => done++, (a, b) => { }, (a, b, c) => throw new Exception(c));
            await Within(fileJob.RunJobAsync());
            AssertSameFile(file, Path.Combine(_remote, "up.bin"));

            // Temp files present before the folder upload are recorded, so the check below looks
            // only at files that appeared after it.
            var temps = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp");
            var folderJob = _session.Client.StartUploadFolderJob(Path.Combine(_remote, "f"), new DirectoryInfo(tree), 0,
                (n, total, percent, chunk) => { }, () => done++, (a, b) => { }, (a, b, c) => throw new Exception(c));
            await Within(folderJob.RunJobAsync());
            // The five small files went as one batch through a temp file of their 260 bytes.
            Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Except(temps), f => new FileInfo(f).Length == 260);
            for (int i = 0; i < 5; i++)
                AssertSameFile(Path.Combine(tree, "s" + i + ".txt"), Path.Combine(_remote, "f", "tree", "s" + i + ".txt"));
            AssertSameFile(Path.Combine(tree, "inner", "i.txt"), Path.Combine(_remote, "f", "tree", "inner", "i.txt"));

            // The group upload lists the local folder with the program's own browser and wraps its
            // folders and files as shell items, like the group download above.
            var browser = new LocalFileSystemBrowser();
            var local = browser.GetLocalItem(_local, false, false);
            var items = local.SubFolders.Concat<LocalItemInfo>(local.SubFiles).Select(i => (IShellItem)new LocalShellItem(i, browser)).ToList();
            Directory.CreateDirectory(Path.Combine(_remote, "g"));
            var groupJob = _session.Client.StartUploadGroupJob(Path.Combine(_remote, "g"), _local, items,
                (n, total, percent) => { }, () => done++, (a, b) => { }, (a, b, c) => throw new Exception(c));
            await Within(groupJob.RunJobAsync());
            AssertSameFile(file, Path.Combine(_remote, "g", "up.bin"));
            AssertSameFile(Path.Combine(tree, "inner", "i.txt"), Path.Combine(_remote, "g", "tree", "inner", "i.txt"));
            // Again, one completion per job.
            Assert.Equal(3, done);
        }

        [Fact]
        public async Task DownloadOfAMissingFileEndsWithoutAFile()
        {
            // The file is described but never written, so the host cannot send it.
            var rfi = new RemoteFileInfo { Name = "gone.txt", FullName = Path.Combine(_remote, "gone.txt"), Length = 5 };
            var job = _session.Client.StartDownloadSingleFileJob(rfi, rfi.FullName, rfi.Name, Path.Combine(_local, "gone.txt"), rfi.FullName, 5,
                (n, total, percent, chunk) => { }, () => { }, (a, b) => { }, (a, b, c) => { });
            await Within(job.RunJobAsync());
            // A download of a missing file ends as cancelled rather than throwing, and leaves no
            // local file behind.
            Assert.True(job.IsCancelled);
            Assert.False(File.Exists(Path.Combine(_local, "gone.txt")));

            // A group whose folder is gone fails, and still ends; so does a job cancelled before it runs.
            var folder = new RemoteDirectoryInfo { Name = "gone", FullName = Path.Combine(_remote, "gone") };
            var group = _session.Client.StartDownloadGroupJob(_local, new List<IShellItem> { new RemoteShellItem(folder) },
                (n, total, percent) => { }, () => { }, (a, b) => { }, (a, b, c) => { });
            // The group job throws, yet it is marked completed and its Done handle is already set,
            // so nothing waiting on it would block.
            await Assert.ThrowsAnyAsync<Exception>(() => Within(group.RunJobAsync()));
            Assert.True(group.IsCompleted);
            Assert.True(group.Done.WaitOne(0));
            var cancelled = _session.Client.StartDownloadSingleFileJob(rfi, rfi.FullName, rfi.Name, Path.Combine(_local, "gone.txt"), rfi.FullName, 5,
                (n, total, percent, chunk) => { }, () => { }, (a, b) => { }, (a, b, c) => { });
            // Cancelled before it runs, the job returns at once with Done set.
            cancelled.Cancel();
            await Within(cancelled.RunJobAsync());
            Assert.True(cancelled.Done.WaitOne(0));
        }
    }
}
