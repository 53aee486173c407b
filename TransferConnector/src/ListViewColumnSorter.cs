using System;
using System.Collections;
using System.Windows.Forms;

namespace TransferConnector.Controls
{
    /// <summary>
    /// Orders list rows by the clicked column. A cell whose Tag holds its raw value (the name with
    /// its folder or file mark, the size, the date) is compared by that value, others by their text.
    /// </summary>
    public class ListViewColumnSorter : IComparer
    {
        public int SortColumn { get; set; }
        public SortOrder Order { get; set; } = SortOrder.None;

        public int Compare(object x, object y)
        {
            if (Order == SortOrder.None)
                return 0;
            var cellX = CellOf((ListViewItem)x);
            var cellY = CellOf((ListViewItem)y);
            int result;
            if (cellX?.Tag is IComparable valueX && cellY?.Tag != null && cellX.Tag.GetType() == cellY.Tag.GetType())
                result = cellX.Tag is string ? string.Compare((string)cellX.Tag, (string)cellY.Tag, StringComparison.CurrentCultureIgnoreCase) : valueX.CompareTo(cellY.Tag);
            else
                result = string.Compare(cellX?.Text, cellY?.Text, StringComparison.CurrentCultureIgnoreCase);
            return Order == SortOrder.Descending ? -result : result;
        }

        private ListViewItem.ListViewSubItem CellOf(ListViewItem item)
        {
            return SortColumn < item.SubItems.Count ? item.SubItems[SortColumn] : null;
        }
    }
}
