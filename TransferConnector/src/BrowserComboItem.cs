using TransferConnector.Interfaces;

namespace TransferConnector.Controls
{
    /// <summary>
    /// One folder of the address box; Indent is its depth in the tree the drop-down shows.
    /// </summary>
    public class BrowserComboItem
    {
        public IShellItem ShellItem { get; }
        public int Indent { get; }

        public BrowserComboItem(IShellItem shellItem, int indent)
        {
            ShellItem = shellItem;
            Indent = indent;
        }

        /// <summary>
        /// The address box's text for this item is the folder's path.
        /// </summary>
        public override string ToString()
        {
            return ShellItem.Path;
        }
    }
}
