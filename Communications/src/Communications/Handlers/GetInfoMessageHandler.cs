/*
 * Answers GET_INFO requests with a listing from LocalFileSystemBrowser, selected by the request's
 * Path, IsDesktop, IsPC and IsRecursive values, and converts it to the remote model for the reply.
 * A missing item and any exception each map to a failure response with a fixed description. Every
 * response echoes the request's MsgId.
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
    public class GetInfoMessageHandler : ServerMessageHandler
    {
        public override MessageType[] GetMessageTypes()
        {
            return new MessageType[] { MessageType.GET_INFO };
        }
        public override async Task<ExchangeMessageResponse> HandleMessage(ExchangeMessage message, CancellationToken token)
        {
            if (message.MessageType == MessageType.GET_INFO)
                return await ProceedGetItemAsync(message);
            else
                return null;
        }

        /// <summary>
        /// One browser instance is kept for the handler's lifetime and reused by every request.
        /// </summary>
        private LocalFileSystemBrowser _browser = new LocalFileSystemBrowser();
        private async Task<ExchangeMessageResponse> ProceedGetItemAsync(ExchangeMessage msg)
        {
            if (msg.IsDesktop)
                Logger.Instance.Log("Reading desktop folder content");
            else
                Logger.Instance.Log("Reading folder content: " + msg.Path);
            LocalDirectoryInfo ldirInfo = null;
            try
            {
                ldirInfo = _browser.GetLocalItem(msg.Path, msg.IsDesktop, msg.IsPC, msg.IsRecursive);
                // A null result from the browser is treated as a missing path rather than as an
                // error.
                if (ldirInfo != null)
                {
                    TransferConnector.RemoteModel.RemoteDirectoryInfo dirInfo = ldirInfo.ConvertToRemote();
                    return new ExchangeMessageResponse
                    {
                        IsOK = true,
                        Description = "",
                        Info = dirInfo,
                        MsgId = msg.MsgId,
                    };
                }
                else
                {
                    return new ExchangeMessageResponse
                    {
                        IsOK = false,
                        Description = "Local path not found",
                        Info = null,
                        MsgId = msg.MsgId,
                    };
                }
            }
            catch (Exception)
            {
                // Exception details are neither logged nor returned; the client sees only the
                // generic text.
                return new ExchangeMessageResponse
                {
                    IsOK = false,
                    Description = "An error occurred while performing this operation",
                    Info = null,
                    MsgId = msg.MsgId,
                };
            }
        }
    }
}
