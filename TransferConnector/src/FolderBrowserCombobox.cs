using System.Drawing;
using System.Windows.Forms;

namespace TransferConnector.Controls
{
    /// <summary>
    /// Address box of a file pane: a tool strip combo box of BrowserComboItems whose drop-down
    /// shows each folder's icon and name at its indent.
    /// </summary>
    public class FolderBrowserCombobox : ToolStripComboBox
    {
        private const int IndentWidth = 10;

        public FolderBrowserCombobox()
        {
            ComboBox.DrawMode = DrawMode.OwnerDrawFixed;
            ComboBox.ItemHeight = 18;
            ComboBox.DrawItem += ComboBox_DrawItem;
        }

        public BrowserComboItem CurrentItem
        {
            get { return SelectedItem as BrowserComboItem; }
            set { SelectedItem = value; }
        }

        private void ComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0 && Items[e.Index] is BrowserComboItem item)
            {
                // The edit part shows the item without indent, the list shows the tree.
                int x = e.Bounds.X + ((e.State & DrawItemState.ComboBoxEdit) != 0 ? 0 : item.Indent * IndentWidth);
                var icon = item.ShellItem.Icon;
                if (icon != null)
                    e.Graphics.DrawIcon(icon, new Rectangle(x + 2, e.Bounds.Y + (e.Bounds.Height - 16) / 2, 16, 16));
                var text = (e.State & DrawItemState.ComboBoxEdit) != 0 ? item.ShellItem.Path : item.ShellItem.Text;
                TextRenderer.DrawText(e.Graphics, text, e.Font, new Point(x + 20, e.Bounds.Y + 1), e.ForeColor);
            }
            e.DrawFocusRectangle();
        }
    }
}
