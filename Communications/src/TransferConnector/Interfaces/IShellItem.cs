using System.Collections.Generic;
using System.Drawing;
using TransferConnector.LocalModel;

namespace TransferConnector.Interfaces
{
    /// <summary>
    /// Common tree node contract for local and remote items; Expand loads children and returns
    /// false when they cannot be shown.
    /// </summary>
    public interface IShellItem
    {
        Icon Icon { get; }
        string Text { get; }
        string Path { get; }
        bool IsFolder { get; }
        IShellItem ParentItem { get; }
        IEnumerable<IShellItem> SubFolders { get; }
        IEnumerable<IShellItem> SubFiles { get; }
        bool IsSystemFolder { get; }
        bool IsFileSystem { get; }
        bool IsDisk { get; }
        int ImageIndex { get; }
        bool IsLink { get; }
        bool Expand(bool files, bool folders);
        void Clear(bool files, bool folders);
        bool IsRemote { get; }
        bool IsDesktop { get; }
        bool IsPC { get; }
    }
}
