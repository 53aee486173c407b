/*
 * Wraps a RemoteItemInfo as an IShellItem, copying name, kind, path and length when it is built.
 * The desktop, PC, disk and system-folder checks look at the wrapped object and are true only for
 * directories. Children are never fetched here: Expand just returns true, and Update fills both
 * child caches from an expanded RemoteDirectoryInfo, wrapping each entry and pointing its
 * ParentItem back at this item. Clear empties either cache.
 */
using System.Collections.Generic;
using Communications.Messages;
using System.Drawing;
using System.Linq;
using TransferConnector.Interfaces;

namespace TransferConnector.RemoteModel
{
    public class RemoteShellItem : IShellItem
    {
        private string _name;
        private string _fileExtension;
        private string _path;
        private bool   _isFolder;
        private bool   _isFile;
        private RemoteItemInfo _info;

        public bool IsRemote => true;
        public bool IsDesktop => _info is RemoteDirectoryInfo && ((RemoteDirectoryInfo)_info).IsDesktop;
        public bool IsPC => _info is RemoteDirectoryInfo && ((RemoteDirectoryInfo) _info).IsMyComp;
        /// <summary>
        /// A file's IsSystemFolder is ignored, because the check needs a RemoteDirectoryInfo.
        /// </summary>
        public bool IsSystemFolder => Target is RemoteDirectoryInfo && ((RemoteDirectoryInfo) Target).IsSystemFolder;
        public bool IsFileSystem => true;
        public bool IsDisk => Target is RemoteDirectoryInfo && ((RemoteDirectoryInfo) Target).IsDisk;

        public RemoteItemInfo Target  => _info;

        public RemoteShellItem(RemoteItemInfo info)
        {
            _info     = info;
            _name     = info.Name;
            _isFile   = info.IsFile;
            _isFolder = info.IsFolder;
            _path     = info.FullName;
            this.Length = info.Length;
            // Only files get an extension, taken after the last dot: "Report.v2.pdf" gives "PDF",
            // and "notes." gives "".
            if (_isFile)
            {
                _fileExtension = "";
                if (info.Name.Contains('.'))
                {
                    var extension = info.Name.Split('.').LastOrDefault();
                    if (extension != null)
                        _fileExtension = extension.Trim().ToUpper();
                }
            }
        }

        public long   Length    { get; set; }
        public Icon   Icon      { get; set; }
        public string Text
        {
            get { return (!_isFile) ? (_name) : (_name + _fileExtension); }
        }
        /// <summary>
        /// Only an empty FullName falls back to Text; a null FullName is returned as null.
        /// </summary>
        public string Path      { get { return (_path == "") ? (Text) : (_path); } }
        public bool IsFolder    { get { return _isFolder; } }
        public IShellItem ParentItem { get; set; }

        /// <summary>
        /// Both caches start empty and get children only from Update.
        /// </summary>
        private List<RemoteShellItem> cachedSubFiles   = new List<RemoteShellItem>();
        private List<RemoteShellItem> cachedSubFolders = new List<RemoteShellItem>();

        public IEnumerable<IShellItem> SubFolders { get { return cachedSubFolders; } }
        public IEnumerable<IShellItem> SubFiles   { get { return cachedSubFiles; } }

        public int  ImageIndex  { get { return 0; } }
        public bool IsLink      { get { return false; } }

        public bool Expand(bool files, bool folders)
        {
            return true;
        }

        /// <summary>
        /// The two flags work separately, so one cache can be emptied while the other is kept.
        /// </summary>
        public void Clear(bool files, bool folders)
        {
            if (files)
            {
                cachedSubFiles.Clear();
            }
            if (folders)
            {
                cachedSubFolders.Clear();
            }
        }

        /// <summary>
        /// Update builds new lists instead of changing the old ones, so a sequence already taken
        /// from SubFolders or SubFiles keeps its old items. The new children start with empty
        /// caches of their own.
        /// </summary>
        public void Update(RemoteDirectoryInfo expanded)
        {
            cachedSubFolders = new List<RemoteShellItem>(expanded.SubFolders.Select(x => new RemoteShellItem(x) { ParentItem = this }));
            cachedSubFiles = new List<RemoteShellItem>(expanded.SubFiles.Select(x => new RemoteShellItem(x) { ParentItem = this }));
        }
    }
}
