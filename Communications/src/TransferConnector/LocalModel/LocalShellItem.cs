using Communications.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TransferConnector.Interfaces;

namespace TransferConnector.LocalModel
{
    /// <summary>
    /// Tree node over a local file or folder; children are loaded only on Expand and cached until
    /// Clear or the next Update.
    /// </summary>
    public class LocalShellItem : IShellItem
    {
        private string _name;
        private string _fileExtension;
        private string _path;
        private bool _isFolder;
        private bool _isFile;
        private LocalItemInfo _info;
        private LocalFileSystemBrowser _browser;

        public bool IsRemote => false;
        public bool IsDesktop => Target is LocalDirectoryInfo && (Target as LocalDirectoryInfo).IsDesktop;
        public bool IsPC => Target is LocalDirectoryInfo && (Target as LocalDirectoryInfo).IsMyComp;
        public bool IsSystemFolder => Target is LocalDirectoryInfo && (Target as LocalDirectoryInfo).IsSystemFolder;
        public bool IsFileSystem => true;
        public bool IsDisk => Target is LocalDirectoryInfo && (Target as LocalDirectoryInfo).IsDisk;
        public LocalItemInfo Target { get => _info; set => _info = value; }

        private List<LocalShellItem> cachedSubFiles = new List<LocalShellItem>();
        private List<LocalShellItem> cachedSubFolders = new List<LocalShellItem>();

        public LocalShellItem(LocalItemInfo info, LocalFileSystemBrowser browser)
        {
            _browser = browser;
            Target = info;
            _name = info.Name;
            _isFile = info.IsFile;
            _isFolder = info.IsFolder;
            _path = info.FullName;
            // The cast assumes every folder item is a LocalDirectoryInfo; files get no icon here.
            Icon = info.IsFolder ? ((LocalDirectoryInfo)info).Icon : null;
            Length = info.Length;
            // Extension is the text after the last dot, trimmed and upper-cased, e.g.
            // "report.v2.pdf" gives "PDF"; a name without a dot leaves it empty.
            if (_isFile)
            {
                _fileExtension = "";
                if (info.Name.Contains('.'))
                {
                    var extension = info.Name.Split('.').LastOrDefault();
                    if (extension != null)
                    {
                        _fileExtension = extension.Trim().ToUpper();
                    }
                }
            }
        }

        public long Length { get; set; }
        public Icon Icon { get; set; }

        /// <summary>
        /// Text appends the extension to the full name, so "a.txt" shows as "a.txtTXT".
        /// </summary>
        public string Text => _isFile ? _name + _fileExtension : _name;

        public string Path => _path;

        public bool IsFolder => _isFolder;

        public IShellItem ParentItem { get; set; }

        public IEnumerable<IShellItem> SubFolders => cachedSubFolders;

        public IEnumerable<IShellItem> SubFiles => cachedSubFiles;

        public int ImageIndex => 0;

        public bool IsLink => false;

        /// <summary>
        /// Reloads children from the browser. Returns false when the browser finds nothing or
        /// access is denied, true otherwise, including when there is no browser. The files and
        /// folders flags are not used.
        /// </summary>
        public bool Expand(bool files, bool folders)
        {
            if (_browser != null)
            {
                try
                {
                    var exp = _browser.GetLocalItem(this.Path, IsDesktop, IsPC, false);
                    if (exp != null)
                    {
                        Update(exp);
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (System.UnauthorizedAccessException)
                {
                    // Access denial is reported to the user with a modal box instead of
                    // rethrowing, so the caller only sees false.
                    MessageBox.Show("Not enough permissions to view this folder!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Clears only the chosen cached lists; the other list is kept.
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
        /// Replaces both cached lists with fresh items whose parent is this node; previously cached
        /// child items are dropped.
        /// </summary>
        public void Update(LocalDirectoryInfo expanded)
        {
            cachedSubFolders = new List<LocalShellItem>(expanded.SubFolders.Select(x => new LocalShellItem(x, _browser) { ParentItem = this }));
            cachedSubFiles = new List<LocalShellItem>(expanded.SubFiles.Select(x => new LocalShellItem(x, _browser) { ParentItem = this }));
        }
    }
}
