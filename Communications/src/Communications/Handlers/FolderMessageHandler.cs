/*
 * Creates, deletes and renames folders on the local file system and replies with a response bound
 * to the request's MsgId. HandleMessage picks a worker by MessageType. Each worker catches and
 * logs exceptions through Logger and reports failure in the response, so file-system errors do not
 * reach the caller. Creation also accepts a batch of folder paths when no single Path is given.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Communications.Messages;
using TransferConnector.Utils;

namespace Communications.Handlers
{
    public class FolderMessageHandler : ServerMessageHandler
    {
        public override MessageType[] GetMessageTypes()
        {
            return new MessageType[] { MessageType.FOLDER_CREATE, MessageType.FOLDER_DELETE, MessageType.FOLDER_RENAME };
        }

        /// <summary>
        /// Unlisted message types produce null.
        /// </summary>
        public override async Task<ExchangeMessageResponse> HandleMessage(ExchangeMessage message, CancellationToken token)
        {
            switch (message.MessageType)
            {
                case MessageType.FOLDER_CREATE:
                    return await ProceedCreateFolderAsync(message);
                case MessageType.FOLDER_DELETE:
                    return await ProceedDeleteFolderAsync(message);
                case MessageType.FOLDER_RENAME:
                    return await ProceedRenameFolderAsync(message);
                default:
                    return null;
            }
        }

        private async Task<ExchangeMessageResponse> ProceedCreateFolderAsync(ExchangeMessage msg)
        {
            // A single Path wins over BatchFolders; the batch is read only when Path is null or
            // empty.
            if (!string.IsNullOrEmpty(msg.Path))
            {
                Logger.Instance.Log("Creating new folder " + msg.Path);
                try
                {
                    Directory.CreateDirectory(msg.Path);
                    // Directory.CreateDirectory also succeeds on a folder that already exists, so
                    // an existing folder is reported as created.
                    if (Directory.Exists(msg.Path))
                        return ExchangeMessageResponse.CreateResponse(true, msg.MsgId, "Folder created: " + msg.Path);
                }
                catch (Exception e)
                {
                    Logger.Instance.Log(e.Message);
                }
            }
            else if (msg.BatchFolders != null && msg.BatchFolders.Count > 0)
            {
                // One failing folder does not stop the others. The flag only switches the final
                // response to a failure, which then gives no count.
                bool isError = false;
                foreach (var folder in msg.BatchFolders)
                {
                    Logger.Instance.Log("Creating new folder " + folder);
                    try
                    {
                        Directory.CreateDirectory(folder);
                        
                    }
                    catch (Exception e)
                    {
                        isError = true;
                        Logger.Instance.Log(e.Message);
                    }
                }
                if (!isError)
                    return ExchangeMessageResponse.CreateResponse(true, msg.MsgId, $"Folder(s) created: {msg.BatchFolders.Count}");
                else
                    return ExchangeMessageResponse.CreateResponse(false, msg.MsgId, "Some errors happen during folder creation");
            }

            // Reached when creating a single Path throws or leaves no folder, or when neither Path
            // nor a non-empty batch is given.
            return ExchangeMessageResponse.CreateResponse(false, msg.MsgId, "Folder not created: " + msg.Path);
        }

        private async Task<ExchangeMessageResponse> ProceedRenameFolderAsync(ExchangeMessage msg)
        {
            if (!string.IsNullOrEmpty(msg.Path))
            {
                Logger.Instance.Log("Renaming folder " + msg.Path + " to " + msg.Name);
                try
                {
                    DirectoryInfo dir = new DirectoryInfo(msg.Path);
                    // The new name is placed beside the old folder in its parent. A root folder
                    // has no Parent, so this access throws and the rename is reported as failed.
                    string newPath = PathEx.Combine(dir.Parent.FullName, msg.Name);
                    // A name equal to the current one skips MoveTo, and the existence check below
                    // then reports success without any change. The comparison is an exact,
                    // case-sensitive string match, so a case-only difference still attempts the
                    // move.
                    if (msg.Path != newPath)
                    {
                        dir.MoveTo(newPath);
                    }
                    if (Directory.Exists(newPath))
                        return ExchangeMessageResponse.CreateResponse(true, msg.MsgId, "Folder renamed: " + msg.Path);
                }
                catch (Exception e)
                {
                    Logger.Instance.Log(e.Message);
                }
            }

            return ExchangeMessageResponse.CreateResponse(false, msg.MsgId, "Folder not renamed: " + msg.Path);
        }

        private async Task<ExchangeMessageResponse> ProceedDeleteFolderAsync(ExchangeMessage msg)
        {
            if (!string.IsNullOrEmpty(msg.Path))
            {
                Logger.Instance.Log("Recursively deleting folder " + msg.Path);
                try
                {
                    // RecursiveDelete reports success as a bool; a false result and an exception
                    // both lead to the failure response.
                    if (FileFolderUtils.RecursiveDelete(new DirectoryInfo(msg.Path)))
                        return ExchangeMessageResponse.CreateResponse(true, msg.MsgId, "Folder deleted: " + msg.Path);
                }
                catch (Exception e)
                {
                    Logger.Instance.Log(e.Message);
                }
            }

            return ExchangeMessageResponse.CreateResponse(false, msg.MsgId, "Folder not deleted: " + msg.Path);
        }
    }
}
