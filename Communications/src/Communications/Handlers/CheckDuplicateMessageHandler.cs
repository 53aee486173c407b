/*
 * Answers a CHECK_DUPLICATE request by looking on the local disk for files the sender is about to
 * write. A single named file and a batch of files take separate branches, and both resolve names
 * against the message's Path. If any file already exists, the response is not OK and its Info
 * lists the existing items; otherwise an ACK is returned for the transport layer to send back.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Communications.Messages;
using Communications.Utils;
using TransferConnector.LocalModel;
using TransferConnector.Utils;

namespace Communications.Handlers
{
    /// <summary>
    /// this class checks for duplicate files
    /// </summary>
    public class CheckDuplicateMessageHandler : ServerMessageHandler
    {
        public override MessageType[] GetMessageTypes()
        {
            return new MessageType[] {MessageType.CHECK_DUPLICATE};
        }

        public override async Task<ExchangeMessageResponse> HandleMessage(ExchangeMessage message,
            CancellationToken token)
        {
            // Any other type yields null, and the transport layer sends no reply for a null
            // result.
            if (message.MessageType == MessageType.CHECK_DUPLICATE)
            {
                return await CheckDuplicates(message,token);
            }

            return null;
        }

        private async Task<ExchangeMessageResponse> CheckDuplicates(ExchangeMessage msg, CancellationToken token)
        {
            

            // Only a request that does not overwrite is logged as an incoming file.
            if (msg.Overwrite == false)
                Logger.Instance.Log("Receiving file " + msg.Name + " to " + msg.Path);
            // The single-file branch needs a Name and no batch list. A message that has a batch
            // list goes to the batch branch even if it also has a Name.
            if (!string.IsNullOrEmpty(msg.Name) && msg.BatchFiles == null)
            {
                string toPath = PathEx.Combine(msg.Path, msg.Name);
                
                // A missing destination folder returns an OK response carrying this text rather
                // than a failure, so the duplicate check passes.
                if (!System.IO.Directory.Exists(msg.Path))
                {
                    return ExchangeMessageResponse.CreateResponse(true, msg.MsgId,"Destination folder does not exist");
                }

                if (File.Exists(toPath))
                {
                    var resp = ExchangeMessageResponse.CreateResponse(false, msg.MsgId,
                        "File already exists");
                    if (new FileInfo(toPath).Exists)
                    {
                        // Info carries the existing file's details, converted to the remote model,
                        // alongside the failure.
                        LocalDirectoryInfo oldInfo = new LocalFileSystemBrowser().GetLocalItem(toPath,false,false,false);
                        resp.Info = oldInfo.ConvertToRemote();
                    }

                    return resp;
                }

            }else
            {
                // An empty batch list, or a message with neither a Name nor a batch, falls through
                // to the final ACK.
                if (msg.BatchFiles != null && msg.BatchFiles.Count>0)
                {
                    LocalDirectoryInfo existingFiles = new LocalDirectoryInfo();
                    LocalFileSystemBrowser browser = new LocalFileSystemBrowser();
                                      
                    foreach (var batchFile in msg.BatchFiles)
                    {
                        // Each batch entry's RemotePath is resolved under msg.Path before its
                        // existence is checked.
                        string toPath = PathEx.Combine(msg.Path, batchFile.RemotePath);
                        if (File.Exists(toPath))
                        {
                            var localFileInfo = browser.GetLocalFileInfo(toPath);
                            existingFiles.SubFiles.Add(localFileInfo);
                        }
                                 
                    }

                    // All clashes are collected before answering, so one response lists every
                    // existing file. For example, a batch of five where two files exist returns
                    // one failure with two SubFiles.
                    if (existingFiles.SubFiles.Count > 0)
                    {
                        var err = ExchangeMessageResponse.CreateResponse(false, msg.MsgId,
                            "Files already exist");
                        err.Info = existingFiles.ConvertToRemote();
                        return err;
                    }
                        
                }
            }
            
            return ExchangeMessageResponse.CreateResponse(true, msg.MsgId, "ACK");
            
        }
    }
}
