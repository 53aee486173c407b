using Communications.Messages;
using System;

namespace TransferConnector.LocalModel
{
    /// <summary>
    /// Local file model; Attributes and LastWriteTime are local only, and only Attributes is sent
    /// in a folder's remote form.
    /// </summary>
    public class LocalFileInfo : LocalItemInfo
    {
        public LocalFileInfo() : base() { }
        public string Extension { get; set; }
        public override bool IsFolder => false;
        public override bool IsFile => true;
        public DateTime AccessTime { get; set; }
        public FileInformation Attributes { get; set; }
        public DateTime LastWriteTime { get; set; }
    }
}
