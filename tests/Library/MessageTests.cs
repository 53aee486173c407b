/*
 * Checks the wire and path helpers without a connection. Messages and responses, including nested
 * folder listings, survive a Newtonsoft.Json round trip; compression round-trips and leaves plain
 * text unchanged; PathEx and DirectoryEx join and split paths in the remote system's style;
 * Settings parses command-line arguments and derives the relay addresses for host and viewer from
 * them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Communications;
using Communications.Messages;
using Communications.Utils;
using Newtonsoft.Json;
using TransferConnector.RemoteModel;
using TransferConnector.Utils;
using Xunit;

namespace Tests.Library
{
    public class MessageTests
    {
        [Fact]
        public void MessageAndListingSurviveTheWire()
        {
            var date = new DateTime(2024, 5, 6, 7, 8, 9);
            var info = new FileInformation { CreateDateTime = date, ModifiedDateTime = date, IsHidden = true, Length = 42, FullName = "/r/a.txt" };
            var sent = ExchangeMessage.UploadBatch(new List<FileInformation> { info }, "/r");
            // Serializing and deserializing with default Json settings is the round trip a message
            // makes over the connection.
            var received = JsonConvert.DeserializeObject<ExchangeMessage>(JsonConvert.SerializeObject(sent));
            Assert.Equal(sent.MsgId, received.MsgId);
            Assert.Equal(MessageType.FILE_UPLOAD, received.MessageType);
            Assert.Equal(date, received.BatchFiles[0].ModifiedDateTime);
            Assert.True(received.BatchFiles[0].IsHidden);
            Assert.Equal(42, received.BatchFiles[0].Length);

            // The response echoes the request's MsgId so the sender can match it to the request.
            var response = ExchangeMessageResponse.CreateResponse(true, sent.MsgId, "ACK");
            response.Info = new RemoteDirectoryInfo
            {
                FullName = "/r", Name = "r",
                SubFolders = { new RemoteDirectoryInfo { FullName = "/r/d", Name = "d" } },
                SubFiles = { new RemoteFileInfo { FullName = "/r/a.txt", Name = "a.txt", Length = 42, Attributes = info } }
            };
            var back = JsonConvert.DeserializeObject<ExchangeMessageResponse>(JsonConvert.SerializeObject(response));
            Assert.True(back.IsOK);
            // IsFolder and IsFile are read back from the deserialized listing, so they must follow
            // from the types and data that survive the round trip.
            Assert.True(back.Info.IsFolder);
            Assert.Equal("d", back.Info.SubFolders[0].Name);
            Assert.True(back.Info.SubFiles[0].IsFile);
            Assert.Equal(date, back.Info.SubFiles[0].Attributes.CreateDateTime);
            // The listing here has one subfolder "d" with no content and one file, and it flattens
            // to a single item.
            Assert.Single(FileFolderUtils.GetFlatList(back.Info));
        }

        [Fact]
        public void EveryMessageHasItsOwnId()
        {
            Assert.NotEqual(ExchangeMessage.CloseHost().MsgId, ExchangeMessage.CloseHost().MsgId);
        }

        [Fact]
        public void CompressionRoundTripsAndPassesPlainTextThrough()
        {
            var bytes = Encoding.UTF8.GetBytes("{\"MsgId\":\"1\"}");
            Assert.Equal(bytes, Compression.Decompress(Compression.Compress(bytes)));
            var plain = Encoding.UTF8.GetBytes("PING");
            // Input that was never compressed, such as "PING", comes back unchanged from
            // Decompress.
            Assert.Equal(plain, Compression.Decompress(plain));
        }

        [Fact]
        public void PathsJoinInTheRemoteSystemsStyle()
        {
            // A leading separator on the second part is dropped instead of restarting at the root:
            // "C:\data" and "\a.txt" join as Path.Combine would, and "/home/u/" and "/a.txt" give
            // "/home/u/a.txt".
            Assert.Equal(System.IO.Path.Combine("C:\\data", "a.txt"), PathEx.Combine("C:\\data", "\\a.txt"));
            Assert.Equal("/home/u/a.txt", PathEx.Combine("/home/u/", "/a.txt"));
            // A trailing slash is ignored ("/a/b/" has parent "/a"), and a top-level or bare name
            // has the empty string as its parent.
            Assert.Equal("/a", DirectoryEx.GetParent("/a/b/"));
            Assert.Equal("", DirectoryEx.GetParent("/a"));
            Assert.Equal("", DirectoryEx.GetParent("a"));
        }

        [Fact]
        public void HostAndViewerAddressesMeetOnTheSamePaths()
        {
            var settings = new Settings();
            // "nokey" has no '=' and is passed over without error; the LogApiUrl value keeps its
            // own '=' and '&', so only the first '=' separates name from value.
            settings.LoadFromArgs(new[] { "RelayAddress=ws://127.0.0.1:5000/", "Proxy_topic=t1", "SocketCount=2", "DisableTransferViaLan=true", "nokey", "LogApiUrl=http://h/x?a=1&b=2" });
            Assert.Equal(2, settings.SocketCount);
            Assert.True(settings.DisableTransferViaLan);
            Assert.Equal("http://h/x?a=1&b=2", settings.LogApiUrl);
            // Both command addresses are relay/topic/command followed by the role, "viewer" or
            // "host".
            Assert.Equal("ws://127.0.0.1:5000/t1/command/viewer", settings.ClientAddress);
            Assert.Equal("ws://127.0.0.1:5000/t1/command/host", settings.ServerAddress);
            // With the role removed, the viewer's and the host's transfer addresses for the same
            // index are equal, so both sides meet on the same relay path.
            Assert.Equal(settings.CreateClientTransferAddresses(1).Replace("/viewer", ""), settings.CreateServerTransferAddresses(1).Replace("/host", ""));
            // With index 0 there is no private transfer address, and null is returned.
            Assert.Null(settings.CreateClientTransferPrivateAddresses(0));
        }
    }
}
