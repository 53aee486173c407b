/*
 * Handles file delete and rename requests on the local file system and turns each outcome into a
 * success or failure response tied to the request's MsgId. HandleMessage picks one of two private
 * workers by MessageType. Both workers run synchronously despite their async signatures and log
 * through the shared Logger. They report failure in the returned response rather than throwing,
 * because every exception is caught and logged.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Communications.Messages;
using TransferConnector.Utils;

namespace Communications.Handlers
{
    public class FileMessageHandler : ServerMessageHandler
    {
        public override MessageType[] GetMessageTypes()
        {
            return new MessageType[] { MessageType.FILE_DELETE, MessageType.FILE_RENAME };
        }

        /// <summary>
        /// Any message type other than the two listed by GetMessageTypes yields null rather than a
        /// response.
        /// </summary>
        public override async Task<ExchangeMessageResponse> HandleMessage(ExchangeMessage message, CancellationToken token)
        {
            switch (message.MessageType)
            {
                case MessageType.FILE_DELETE:
                    return await ProceedDeleteFileAsync(message);
                case MessageType.FILE_RENAME:
                    return await ProceedRenameFileAsync(message);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The target is msg.Name combined with the directory of msg.Path, e.g. Path C:\a\x.txt and
        /// Name y.txt give C:\a\y.txt.
        /// </summary>
        private async Task<ExchangeMessageResponse> ProceedRenameFileAsync(ExchangeMessage msg)
        {
            if (!string.IsNullOrEmpty(msg.Path))
            {
                Logger.Instance.Log("Renaming file " + msg.Path + " to " + msg.Name);
                try
                {
                    FileInfo file = new FileInfo(msg.Path);
                    string newPath = PathEx.Combine(file.DirectoryName, msg.Name);
                    // An existing target is reported, not overwritten, and the client is asked for
                    // another name.
                    if (File.Exists(newPath))
                    {
                        return ExchangeMessageResponse.CreateResponse(false, msg.MsgId, "File " + msg.Name  + " already exists! Propose new name");
                    }
                    file.MoveTo(newPath);
                    // Success is confirmed only by the target existing after the move, and the
                    // message quotes the old path; otherwise the method falls through to the
                    // failure response.
                    if (File.Exists(newPath))
                        return ExchangeMessageResponse.CreateResponse(true, msg.MsgId, "File renamed: " + msg.Path);
                }
                catch (Exception e)
                {
                    Logger.Instance.Log(e.Message);
                }
            }

            return ExchangeMessageResponse.CreateResponse(false, msg.MsgId, "File not renamed: " + msg.Path);
        }

        private async Task<ExchangeMessageResponse> ProceedDeleteFileAsync(ExchangeMessage msg)
        {
            if (!string.IsNullOrEmpty(msg.Path))
            {
                Logger.Instance.Log("Deleting the file " + msg.Path);
                int i = 0;
                // Tries the delete up to five times with no pause between attempts and stops at
                // the first attempt after which the file is gone. A file that is already missing
                // counts as deleted, because File.Delete does not throw for it.
                while (i++ < 5)
                {
                    try
                    {
                        System.IO.File.Delete(msg.Path);
                        if (!System.IO.File.Exists(msg.Path))
                            return ExchangeMessageResponse.CreateResponse(true, msg.MsgId, "File deleted: " + msg.Path);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Log(e.Message);
                    }
                }
            }

            return ExchangeMessageResponse.CreateResponse(false, msg.MsgId, "File not deleted: " + msg.Path);
        }
    }
}
