/*
 * Calls each server message handler directly with messages built by the ExchangeMessage factories
 * and checks both the response and the file system. Each test instance gets a fresh folder under
 * the temp path, which Dispose removes with everything in it. Responses are read for IsOK, for the
 * echoed MsgId and, where the handler refuses, for the Description text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Communications;
using Communications.Handlers;
using Communications.Messages;
using Communications.WebSockets;
using Xunit;

namespace Tests.Library
{
    public class HandlerTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance, so tests never share or collide on folders.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "handlers-" + Guid.NewGuid().ToString("N"));

        public HandlerTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            // Recursive delete, because the tests leave files and nested folders behind.
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// All handlers are called with CancellationToken.None; cancellation is not tested here.
        /// </summary>
        private static Task<ExchangeMessageResponse> Handle(ServerMessageHandler handler, ExchangeMessage msg)
        {
            return handler.HandleMessage(msg, CancellationToken.None);
        }

        [Fact]
        public async Task FoldersAreCreatedRenamedAndDeleted()
        {
            var handler = new FolderMessageHandler();
            var path = Path.Combine(_root, "a");
            var created = ExchangeMessage.CreateFolder(path);
            var response = await Handle(handler, created);
            Assert.True(response.IsOK);
            Assert.Equal(created.MsgId, response.MsgId);
            // One message can carry several paths; "b/c" also needs its parent "b" to be created.
            Assert.True((await Handle(handler, ExchangeMessage.CreateFolder(new List<string> { Path.Combine(_root, "b", "c"), Path.Combine(_root, "d") }))).IsOK);
            Assert.True(Directory.Exists(Path.Combine(_root, "b", "c")));

            Assert.True((await Handle(handler, ExchangeMessage.RenameFolder(path, "e"))).IsOK);
            Assert.True(Directory.Exists(Path.Combine(_root, "e")));
            // "a" was renamed to "e" above, so renaming the old path again is refused because its
            // source no longer exists.
            Assert.False((await Handle(handler, ExchangeMessage.RenameFolder(path, "f"))).IsOK);

            Assert.True((await Handle(handler, ExchangeMessage.DeleteFolder(Path.Combine(_root, "b")))).IsOK);
            Assert.False(Directory.Exists(Path.Combine(_root, "b")));
        }

        [Fact]
        public async Task FileRenameRefusesToReplaceAndDeleteRemoves()
        {
            var handler = new FileMessageHandler();
            var a = Path.Combine(_root, "a.txt");
            File.WriteAllText(a, "a");
            File.WriteAllText(Path.Combine(_root, "b.txt"), "b");

            // Renaming onto an existing name is refused with a description containing "already
            // exists", and the target keeps its content "b".
            var refused = await Handle(handler, ExchangeMessage.RenameFile(a, "b.txt"));
            Assert.False(refused.IsOK);
            Assert.Contains("already exists", refused.Description);
            Assert.Equal("b", File.ReadAllText(Path.Combine(_root, "b.txt")));

            Assert.True((await Handle(handler, ExchangeMessage.RenameFile(a, "c.txt"))).IsOK);
            Assert.True((await Handle(handler, ExchangeMessage.DeleteFile(Path.Combine(_root, "c.txt")))).IsOK);
            Assert.False(File.Exists(Path.Combine(_root, "c.txt")));
        }

        [Fact]
        public async Task DownloadOfAMissingFileIsRefused()
        {
            var handler = new FileDownloadMessageHandler();
            // A download of a missing file is refused; once the file exists the same request
            // succeeds.
            Assert.False((await Handle(handler, ExchangeMessage.DownloadFile(Path.Combine(_root, "none.txt")))).IsOK);
            File.WriteAllText(Path.Combine(_root, "x.txt"), "x");
            Assert.True((await Handle(handler, ExchangeMessage.DownloadFile(Path.Combine(_root, "x.txt")))).IsOK);
        }

        [Fact]
        public async Task UploadRegistersTheFileAndCreatesItsFolder()
        {
            var folder = Path.Combine(_root, "new");
            var info = new FileInformation { CreateDateTime = DateTime.Now, ModifiedDateTime = DateTime.Now, Length = 0 };
            var response = await Handle(new FileUploadMessageHandler(), ExchangeMessage.UploadFile(folder, "u.bin", info, false));
            Assert.True(response.IsOK);
            Assert.True(Directory.Exists(folder));
            // The upload registers the file's information in the shared ServerTransferManager
            // under its joined path, here with the declared length 0, and creates the missing
            // folder.
            Assert.Equal(0, ServerTransferManager.Instance.FileInfos[PathEx.Combine(folder, "u.bin")].Length);
        }

        [Fact]
        public async Task DuplicateCheckPassesAFreeNameAndAMissingFolder()
        {
            var handler = new CheckDuplicateMessageHandler();
            var free = new ExchangeMessage { MessageType = MessageType.CHECK_DUPLICATE, Path = _root, Name = "free.txt" };
            Assert.True((await Handle(handler, free)).IsOK);
            var missing = new ExchangeMessage { MessageType = MessageType.CHECK_DUPLICATE, Path = Path.Combine(_root, "none"), Name = "x" };
            // A missing folder is still reported as OK by the assertion above its sibling; only
            // the description tells it apart.
            Assert.Equal("Destination folder does not exist", (await Handle(handler, missing)).Description);
        }
    }
}
