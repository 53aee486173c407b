using Communications.Messages;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TransferConnector.RemoteModel;
using TransferConnector.Utils;

namespace TransferConnector.LocalModel
{
    /// <summary>
    /// Local folder model; holds its loaded child folders and files so the whole subtree can be
    /// converted for a remote peer in one call.
    /// </summary>
    public class LocalDirectoryInfo : LocalItemInfo
    {
        public LocalDirectoryInfo() : base() { }
        public override bool IsFolder => true;
        public override bool IsFile => false;
        public bool IsDesktop { get; set; }
        public bool IsMyComp { get; set; }
        public bool IsDisk { get; set; }
        public DateTime AccessTime { get; set; }
        public List<LocalDirectoryInfo> SubFolders { get; set; } = new List<LocalDirectoryInfo>();
        public List<LocalFileInfo> SubFiles { get; set; } = new List<LocalFileInfo>();
        public Icon Icon { get; set; }
        /// <summary>
        /// Recursive deep conversion: every descendant folder is converted too, so cost grows with
        /// the size of the loaded subtree.
        /// </summary>
        public RemoteDirectoryInfo ConvertToRemote()
        {
            return new RemoteDirectoryInfo
            {
                FullName = this.FullName,
                Icon = (this.IsSystemFolder ? this.Icon?.ToBase64() : null),
                IsSystemFolder = this.IsSystemFolder,
                AccessTime = this.AccessTime,
                IsDisk = this.IsDisk,
                IsFile = this.IsFile,
                IsFolder = this.IsFolder,
                IsMyComp = this.IsMyComp,
                IsDesktop = this.IsDesktop,
                Level = this.Level,
                Name = this.Name,
                Length = this.Length,
                SubFiles = this.SubFiles.Select(x => new RemoteFileInfo
                {
                    Name = x.Name,
                    FullName = x.FullName,
                    Length = x.Length,
                    AccessTime = x.AccessTime,
                    Extension = x.Extension,
                    Level = x.Level,
                    Attributes = x.Attributes
                }).ToList(),
                SubFolders = this.SubFolders.Select(x => x.ConvertToRemote()).ToList()
            };
        }
    }
}
