/*
 * Checks that ListViewColumnSorter orders rows by the typed values in their sub-item tags rather
 * than by the shown text, in both orders, and falls back to the text for rows without tags.
 */
using System;
using System.Windows.Forms;
using TransferConnector.Controls;
using Xunit;

namespace Tests.Window
{
    public class ControlTests
    {
        /// <summary>
        /// Builds a row of three cells, each tagged with its typed value: the name as a string, the
        /// size as a long and the date as a DateTime, next to their display texts.
        /// </summary>
        private static ListViewItem Row(string name, string sizeText, long size, DateTime date)
        {
            var row = new ListViewItem(name);
            row.SubItems[0].Tag = name;
            row.SubItems.Add(new ListViewItem.ListViewSubItem(row, sizeText) { Tag = size });
            row.SubItems.Add(new ListViewItem.ListViewSubItem(row, date.ToString()) { Tag = date });
            return row;
        }

        [Fact]
        public void SorterComparesTheRowsValuesNotTheirText()
        {
            var small = Row("!FILE!b", "9 KB", 9000, new DateTime(2020, 1, 2));
            var large = Row("!FILE!A", "10 KB", 10000, new DateTime(2019, 12, 31));
            var sorter = new ListViewColumnSorter();
            Assert.Equal(0, sorter.Compare(small, large));

            sorter.Order = SortOrder.Ascending;
            sorter.SortColumn = 1;
            // By text "9 KB" would follow "10 KB", but the tags 9000 and 10000 put the small row
            // first.
            Assert.True(sorter.Compare(small, large) < 0);
            sorter.SortColumn = 2;
            Assert.True(sorter.Compare(large, small) < 0);
            sorter.SortColumn = 0;
            Assert.True(sorter.Compare(large, small) < 0);
            Assert.True(sorter.Compare(Row("!FILE!z", "", 0, DateTime.Now), Row("!FOLDER!a", "", 0, DateTime.Now)) < 0);

            sorter.Order = SortOrder.Descending;
            Assert.True(sorter.Compare(large, small) > 0);
            var untagged = new ListViewItem("x");
            untagged.SubItems.Add("2");
            var other = new ListViewItem("y");
            other.SubItems.Add("1");
            sorter.SortColumn = 1;
            // Neither row has tags, so the texts "2" and "1" decide, and descending order puts "2"
            // first.
            Assert.True(sorter.Compare(untagged, other) < 0);
        }
    }
}
