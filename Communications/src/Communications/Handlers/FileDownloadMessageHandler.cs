/*
 * Answers a FILE_DOWNLOAD request by checking only whether the requested path exists as a file. It
 * reads no data, and an OK response carries an empty description. A missing file gets a failure
 * naming the reason. An exception, or a message of another type, gets the generic failure built at
 * the end.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Communications.Messages;
using Communications.Utils;
using TransferConnector.LocalModel;
using TransferConnector.Utils;

namespace Communications.Handlers
{
    public class FileDownloadMessageHandler : ServerMessageHandler
    {
        public override MessageType[] GetMessageTypes()
        {
            return new MessageType[] { MessageType.FILE_DOWNLOAD };
        }

        public override async Task<ExchangeMessageResponse> HandleMessage(ExchangeMessage msg, CancellationToken token)
        {
            if (msg.MessageType == MessageType.FILE_DOWNLOAD)
            {
                try
                {
                    Logger.Instance.Log("File download requested: " + msg.Path);
                    // msg.Path is used here as a full file path, not as a folder to combine with
                    // Name as in the duplicate check.
                    if (File.Exists(msg.Path))
                    {
                        return ExchangeMessageResponse.CreateResponse(true, msg.MsgId, "");
                    }
                    Logger.Instance.Log("File does not exist: "+msg.Path);
                    return ExchangeMessageResponse.CreateResponse(false, msg.MsgId, "File does not exist");
                           
                }
                catch (Exception e)
                {
                   Logger.Instance.Log(e.Message);
                }
                    
                       
            }
            
            // Reached after an exception or for any other message type. This handler never returns
            // null, so the transport layer always sends a reply.
            return new ExchangeMessageResponse()
            {
                IsOK = false,
                Description = "Unable to download requested file",
                MsgId = msg.MsgId
            };
        }
    }
}
