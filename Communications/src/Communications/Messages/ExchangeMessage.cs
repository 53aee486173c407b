using System;
using System.Collections.Generic;

namespace Communications.Messages
{
    /// <summary>
    /// Command sent from the viewer to the host over the command connection as JSON; the host
    /// answers with an ExchangeMessageResponse carrying the same MsgId.
    /// </summary>
    public class ExchangeMessage
    {
        public string MsgId { get; set; } = Guid.NewGuid().ToString();
        public MessageType MessageType { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public bool Overwrite { get; set; }
        public long Length { get; set; }
        public FileInformation Info { get; set; }
        public List<FileInformation> BatchFiles { get; set; }
        public List<string> BatchFolders { get; set; }
        public bool IsDesktop { get; set; }
        public bool IsPC { get; set; }
        public bool IsRecursive { get; set; }
        public bool IncludeIcons { get; set; }
        public int ChannelId { get; set; }
        /// <summary>
        /// Clipboard content: the text, or the image or file bytes in base64.
        /// </summary>
        public string Data { get; set; }

        public static ExchangeMessage CreateFolder(string path)
        {
            return new ExchangeMessage { MessageType = MessageType.FOLDER_CREATE, Path = path };
        }

        public static ExchangeMessage CreateFolder(List<string> folders)
        {
            return new ExchangeMessage { MessageType = MessageType.FOLDER_CREATE, BatchFolders = folders };
        }

        public static ExchangeMessage DeleteFolder(string path)
        {
            return new ExchangeMessage { MessageType = MessageType.FOLDER_DELETE, Path = path };
        }

        public static ExchangeMessage RenameFolder(string path, string newName)
        {
            return new ExchangeMessage { MessageType = MessageType.FOLDER_RENAME, Path = path, Name = newName };
        }

        public static ExchangeMessage DeleteFile(string path)
        {
            return new ExchangeMessage { MessageType = MessageType.FILE_DELETE, Path = path };
        }

        public static ExchangeMessage RenameFile(string path, string newName)
        {
            return new ExchangeMessage { MessageType = MessageType.FILE_RENAME, Path = path, Name = newName };
        }

        /// <summary>
        /// The host always lists the folder with its direct children; IsRecursive asks for the
        /// whole tree.
        /// </summary>
        public static ExchangeMessage GetItem(string path, bool includeSubItems, bool isDesktop, bool isPC)
        {
            return new ExchangeMessage { MessageType = MessageType.GET_INFO, Path = path, IsDesktop = isDesktop, IsPC = isPC };
        }

        public static ExchangeMessage DownloadFile(string path)
        {
            return new ExchangeMessage { MessageType = MessageType.FILE_DOWNLOAD, Path = path };
        }

        public static ExchangeMessage UploadFile(string path, string name, FileInformation info, bool overwrite)
        {
            return new ExchangeMessage { MessageType = MessageType.FILE_UPLOAD, Path = path, Name = name, Info = info, Length = info.Length, Overwrite = overwrite };
        }

        public static ExchangeMessage UploadBatch(List<FileInformation> files, string path)
        {
            return new ExchangeMessage { MessageType = MessageType.FILE_UPLOAD, Path = path, BatchFiles = files };
        }

        public static ExchangeMessage CancelTransfer(int channelId)
        {
            return new ExchangeMessage { MessageType = MessageType.CANCEL_TRANSFER, ChannelId = channelId };
        }

        public static ExchangeMessage ClipboardText(string text)
        {
            return new ExchangeMessage { MessageType = MessageType.CLIPBOARD_TEXT, Data = text };
        }

        public static ExchangeMessage ClipboardImage(byte[] png)
        {
            return new ExchangeMessage { MessageType = MessageType.CLIPBOARD_IMAGE, Data = Convert.ToBase64String(png) };
        }

        public static ExchangeMessage ClipboardFile(string name, byte[] content)
        {
            return new ExchangeMessage { MessageType = MessageType.CLIPBOARD_FILE, Name = name, Length = content.Length, Data = Convert.ToBase64String(content) };
        }

        public static ExchangeMessage CloseHost()
        {
            return new ExchangeMessage { MessageType = MessageType.CLOSE_HOST };
        }

        public static ExchangeMessage ClipboardComplete()
        {
            return new ExchangeMessage { MessageType = MessageType.CLIPBOARD_SYNC_COMPLETE };
        }

        public static ExchangeMessage HostStarted(string endpoint)
        {
            return new ExchangeMessage { MessageType = MessageType.HOST_STARTED, Path = endpoint };
        }
    }
}
