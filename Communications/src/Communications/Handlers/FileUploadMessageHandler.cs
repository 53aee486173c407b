/*
 * Accepts the announcement of an incoming upload, either one file or a batch, and records the
 * expected file metadata in ServerTransferManager.Instance.FileInfos keyed by destination path.
 * For a single file it creates the destination folder when needed. It refuses to replace an
 * existing file unless Overwrite is set, and then describes the existing item in the reply. For a
 * batch it registers every file and replies with a listing of the destination folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Communications.Messages;
using Communications.Utils;
using Communications.WebSockets;
using TransferConnector.LocalModel;
using TransferConnector.Utils;

namespace Communications.Handlers
{
    public class FileUploadMessageHandler : ServerMessageHandler
    {
        public override MessageType[] GetMessageTypes()
        {
            return new MessageType[] { MessageType.FILE_UPLOAD };
        }

        public override async Task<ExchangeMessageResponse> HandleMessage(ExchangeMessage message, CancellationToken token)
        {
            if (message.MessageType == MessageType.FILE_UPLOAD)
                return await ProceedStartUploadFileAsync(message, token);
            else
                return null;
        }

        private async Task<ExchangeMessageResponse> ProceedStartUploadFileAsync(ExchangeMessage msg, CancellationToken token)
        {
            // The receive line is logged only when Overwrite is off.
            if (!msg.Overwrite)
                Logger.Instance.Log("Receiving file " + msg.Name + " to " + msg.Path);

            // A non-empty Name with no BatchFiles list selects the single-file path. A batch list
            // takes precedence whenever it is present, even when Name is set.
            if (!string.IsNullOrEmpty(msg.Name) && msg.BatchFiles == null)
            {
                string filePath = PathEx.Combine(msg.Path, msg.Name);

                if (!Directory.Exists(msg.Path))
                {
                    try
                    {
                        Directory.CreateDirectory(msg.Path);
                    }
                    catch (Exception e)
                    {
                        return ExchangeMessageResponse.CreateResponse(false, msg.MsgId, "Destination folder could not be created: " + e.Message);
                    }
                }

                // The failure response also carries Info describing the existing file, read
                // through LocalFileSystemBrowser and converted to the remote model.
                if (File.Exists(filePath) && !msg.Overwrite)
                {
                    ExchangeMessageResponse response = ExchangeMessageResponse.CreateResponse(false, msg.MsgId, "File already exists");
                    FileInfo finfo = new FileInfo(filePath);
                    if (finfo.Exists)
                    {
                        LocalFileSystemBrowser fsBrowser = new LocalFileSystemBrowser();
                        LocalDirectoryInfo parInfo = fsBrowser.GetLocalItem(filePath, false, false, false);
                        response.Info = parInfo.ConvertToRemote();
                    }
                    return response;
                }

                // The entry is registered under the combined destination path and replaces any
                // earlier entry for that same path.
                msg.Info.Length = msg.Length; //Store file size

                ServerTransferManager.Instance.FileInfos[filePath] = msg.Info;
            }
            else if (msg.BatchFiles != null && msg.BatchFiles.Count > 0)
            {
                ExchangeMessageResponse response = ExchangeMessageResponse.CreateResponse(true, msg.MsgId, "ACK");

                // Each batch file is keyed by its own FullName, not by msg.Path, and a repeated
                // name replaces the earlier entry.
                foreach (FileInformation file in msg.BatchFiles)
                {
                    ServerTransferManager.Instance.FileInfos[file.FullName] = file;

                }
                // When the destination folder exists, the ACK includes a recursive listing of it;
                // otherwise Info stays unset.
                DirectoryInfo dinfo = new DirectoryInfo(msg.Path);
                if (dinfo.Exists)
                {
                    LocalFileSystemBrowser fsBrowser = new LocalFileSystemBrowser();
                    LocalDirectoryInfo parInfo = fsBrowser.GetLocalItem(msg.Path, false, false, true);
                    response.Info = parInfo.ConvertToRemote();
                }
                return response;
            }

            // Reached after a single file is registered. It is also reached when Name is empty and
            // no batch is given, or when the batch list is empty, and then nothing is registered.
            return ExchangeMessageResponse.CreateResponse(true, msg.MsgId, "ACK");
        }
    }
}
