/*
 * A Windows Forms user control that lists one folder, either of the local file system or of a
 * remote machine reached through TransferClient, and lets the user browse, sort, rename, create,
 * delete and transfer items. IsRemote chooses the side. Navigate fills the list from an
 * IShellItem, keeps the shown folder in _current and earlier folders in _history, and wraps the
 * work in NavigateStart and NavigateEnd, which also reset the context-menu state. Label editing is
 * one state machine shared by BeforeLabelEdit, the key handlers and AfterLabelEdit through
 * newFolderItem, editingItem and cancelEdit. Drops, the menu and the public upload and download
 * methods start queue jobs on RemoteClient, whose callbacks return to the UI thread to add rows or
 * relist.
 */
using log4net;
using TransferConnector.Interfaces;
using TransferConnector.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Communications;
using LocalFileSystemBrowser = Communications.Utils.LocalFileSystemBrowser;
using Settings = Communications.Utils.Settings;
using TransferConnector.LocalModel;
using TransferConnector.RemoteModel;
using TransferConnector.Communications;

namespace TransferConnector.Controls
{
    /// <summary>
    /// Holds the state of one view: the shown folder, the back history, the label-edit flags and
    /// the sort state. Each instance serves one side, local or remote, so IsRemote, RemoteClient
    /// and MainForm are expected to be set by the owner before the control is used.
    /// </summary>
    public class FSListView : UserControl
    {
        [DllImport("user32", EntryPoint = "GetDC")]
        static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32", EntryPoint = "ReleaseDC")]
        static extern IntPtr ReleaseDC(IntPtr hwnd, IntPtr hdc);

        /// <summary>
        /// Folders left by a Navigate call with addToHistory true, most recent on top. GoBack pops
        /// one and navigates there without pushing, so moving back never grows the stack, while
        /// GoUp and opening a folder each push the folder being left.
        /// </summary>
        internal Stack<IShellItem> _history = new Stack<IShellItem>();

        /// <summary>
        /// Handed to every LocalShellItem this control creates itself, such as new folders and
        /// downloaded items, so those rows carry the same browser as the listed ones.
        /// </summary>
        internal LocalFileSystemBrowser _browser;

        /// <summary>
        /// The folder on display. Navigate sets it only for folder items and only when it differs
        /// from the current one; rename, create, delete, drop and transfer code read it and mostly
        /// assume it is not null.
        /// </summary>
        private IShellItem _current;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raised at the start of each Navigate and of a confirmed delete; the control's own
        /// handler, added in the constructor, sets navigateInProgress.
        /// </summary>
        public event Action NavigateStart;
        /// <summary>
        /// Raised from finally blocks, so it follows every NavigateStart even when a listing or a
        /// deletion fails; the control's own handler then resets the menu.
        /// </summary>
        public event Action NavigateEnd;
        /// <summary>
        /// Raised by the callers of Navigate (Return key, double-click, GoBack, GoUp), not by
        /// Navigate itself, so RefreshView and the refreshes after transfers do not raise it.
        /// </summary>
        public event Action<IShellItem> Navigated;
        /// <summary>
        /// Carries the shell items of the selected rows. Navigate sends an empty list, and
        /// ProceedCreateFolder sends a one-item list holding the new folder.
        /// </summary>
        public event Action<IList<IShellItem>> SelectionChanged;
        /// <summary>
        /// Raised by the Upload or Download menu entry; the transfer itself is left to the
        /// subscriber.
        /// </summary>
        public event Action UploadOrDownloadClick;

        /// <summary>
        /// True routes listing, rename, create and delete through RemoteClient and makes this view
        /// the target of uploads; false uses System.IO and makes it the target of downloads.
        /// </summary>
        public bool IsRemote { get; set; }

        public IShellItem CurrentShellItem
        {
            get
            {
                return _current;
            }
        }

        /// <summary>
        /// Used for remote work. When it is null, a remote listing shows whatever children the
        /// shell item already holds, and remote rename, create and transfers do nothing.
        /// </summary>
        public TransferClient RemoteClient { get; set; }

        /// <summary>
        /// Called after a successful rename with the item's old full path, built from _current.Path
        /// and the name saved before the edit.
        /// </summary>
        public Action<string> OnRenameFolder;
        /// <summary>
        /// Supplies a queue control for each transfer and receives Completed and JobFailed;
        /// UploadItemGroup also reads the local list view's current path through it.
        /// </summary>
        public IParentForm MainForm;

        /// <summary>
        /// Fallback icons for remote folders that carry no icon of their own, indexed 0 desktop, 1
        /// my computer, 2 disk, 3 any other folder, so it needs at least four entries whenever such
        /// folders are listed.
        /// </summary>
        public Icon[] CachedIcons { get; set; }
        /// <summary>
        /// Placeholder row made by CreateFolder, its Tag the parent path as a string. While it is
        /// set, Return and Delete are ignored, StartRename edits it, and AfterLabelEdit creates the
        /// folder or drops the row; ProceedCreateFolder clears it.
        /// </summary>
        private ListViewItem newFolderItem = null;
        /// <summary>
        /// Row under rename. StartRename and BeforeLabelEdit set it, and it is cleared when the
        /// edit ends or is cancelled; it stays null for the placeholder, whose Tag is not an
        /// IShellItem.
        /// </summary>
        internal ListViewItem editingItem = null;

        /// <summary>
        /// Sum of the file lengths in the current listing, folders left out; Navigate resets it to
        /// 0.
        /// </summary>
        private long totalSize = 0L;

        /// <summary>
        /// Set by Escape in ListView1_PreviewKeyDown or ProcessCmdKey and reset by BeforeLabelEdit
        /// when an edit starts; AfterLabelEdit reads it to drop the edit and any placeholder.
        /// </summary>
        private bool cancelEdit = false;

        /// <summary>
        /// Mac rule flag, true when the last checked name began with '.'. Both flags are set by
        /// ContainsInvalidCharacters and read by ShowInvalidFileNameMsgBox, so the message must
        /// follow the check it belongs to.
        /// </summary>
        private bool isFullStop = false;
        /// <summary>
        /// Windows rule flag, true when the last checked name was exactly '.'.
        /// </summary>
        private bool isDotOnly = false;

        /// <summary>
        /// Never assigned in this class, so it holds the default token, which does not signal;
        /// remote calls given it are not cancelled from here.
        /// </summary>
        private CancellationToken cancelToken;
        /// <summary>
        /// True between NavigateStart and NavigateEnd; RefreshView drops remote refresh requests
        /// while it is set.
        /// </summary>
        private bool navigateInProgress;
        /// <summary>
        /// True while SelectionChangeDone is subscribed to Application.Idle, so a burst of
        /// selection events schedules a single update.
        /// </summary>
        private bool _handled;
        /// <summary>
        /// Row text saved by ProceedRenameItem before renaming. AfterLabelEdit puts it back on a
        /// failed rename and builds the old path for OnRenameFolder from it.
        /// </summary>
        private string folderNameBeforeEdit = string.Empty;
        /// <summary>
        /// Sort state for the list; ListView1_ColumnClick changes its column and order and then
        /// calls Sort.
        /// </summary>
        private ListViewColumnSorter lvwColumnSorter = new ListViewColumnSorter();
        private List<ListViewItem> tmpItems = new List<ListViewItem>();

        /// <summary>
        /// Signature used to marshal AddNewItemInListView and AddNewItemInListViewLocal back onto
        /// the UI thread.
        /// </summary>
        public delegate void NewItemUpdate(string oldPath, string newPath);

        /// <summary>
        /// Wires the list-view events in code next to those InitializeComponent wires. The
        /// control's own NavigateStart and NavigateEnd handlers are added here, so any handler a
        /// owner adds later runs after them in subscription order.
        /// </summary>
        public FSListView()
        {
            InitializeComponent();
            // Label editing must stay on for both rename and the new-folder placeholder;
            // CreateFolder toggles it when a placeholder is already pending.
            listView1.LabelEdit = true;
            listView1.PreviewKeyDown += ListView1_PreviewKeyDown;
            listView1.BeforeLabelEdit += ListView1_BeforeLabelEdit;
            listView1.AfterLabelEdit += ListView1_AfterLabelEdit;
            listView1.ItemDrag += listView1_ItemDrag;
            listView1.DragOver += ListView1_DragOver;
            listView1.DragDrop += ListView1_DragDrop;
            listView1.MouseDoubleClick += listView1_MouseDoubleClick;
            listView1.MouseClick += ListView1_MouseClick;
            listView1.AllowDrop = true;
            listView1.SelectedIndexChanged += ListView1_SelectedIndexChanged;
            listView1.ColumnClick += ListView1_ColumnClick;
            // All sorting goes through lvwColumnSorter, whose column and order only
            // ListView1_ColumnClick changes.
            listView1.ListViewItemSorter = lvwColumnSorter;
            this.Load += FSListView_Load;
            this.Navigated += FSListView_Navigated;
            this.panel2.Paint += FSListView_Paint;
            this.ResizeRedraw = true;
            NavigateStart += FSListView_NavigateStart;
            NavigateEnd += FSListView_NavigateEnd;
        }

        private void FSListView_NavigateStart()
        {
            navigateInProgress = true;
        }
        /// <summary>
        /// Resets the menu to the "nothing selected" state after each navigation: delete and rename
        /// off, create folder on only while a non-PC folder is shown. The upload or download entry
        /// keeps whatever SelectionChangeDone last set.
        /// </summary>
        private void FSListView_NavigateEnd()
        {
            navigateInProgress = false;
            deleteToolStripMenuItem.Enabled = false;
            renameToolStripMenuItem.Enabled = false;
            createFolderToolStripMenuItem.Enabled = (_current != null && !_current.IsPC && _current.IsFolder);
        }

        /// <summary>
        /// Draws a one-pixel silver frame inside panel2; width minus 2 and height minus 1 keep the
        /// right and bottom edges inside the panel's area.
        /// </summary>
        private void FSListView_Paint(object sender, PaintEventArgs e)
        {
            using (Pen p = new Pen(Color.Silver))
                e.Graphics.DrawRectangle(p, new Rectangle(0, 0, panel2.Width - 2, panel2.Height - 1));
        }

        private void ListView1_MouseClick(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Runs after each user navigation: clears the size label for the new folder.
        /// </summary>
        private void FSListView_Navigated(IShellItem obj)
        {
            RefreshSelectionInfo();
            selectionSizeLabel.Text = "";
        }

        /// <summary>
        /// Markers put in front of the sorted column's header text: index 0 for ascending, index 1
        /// for descending.
        /// </summary>
        char[] arrows = { '˄', '˅' };
        /// <summary>
        /// First strips the marker from the previously sorted header, then toggles or sets the
        /// order. Example: Name shown as '˄ Name' ascending; clicking Name gives '˅ Name'
        /// descending; clicking Size then resets Name to 'Name' and shows '˄ Size' ascending.
        /// </summary>
        private void ListView1_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Replacing the marker with a space and trimming also removes the space that was added
            // after it.
            string columnTitle = listView1.Columns[lvwColumnSorter.SortColumn].Text.Replace(arrows[0], ' ').Replace(arrows[1], ' ').Trim();
            listView1.Columns[lvwColumnSorter.SortColumn].Text = columnTitle;

            // Determine if clicked column is already the column that is being sorted.
            columnTitle = listView1.Columns[e.Column].Text.Replace(arrows[0], ' ').Replace(arrows[1], ' ').Trim();
            if (e.Column == lvwColumnSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (lvwColumnSorter.Order == SortOrder.Ascending)
                {
                    lvwColumnSorter.Order = SortOrder.Descending;
                    columnTitle = arrows[1] + " " + columnTitle;
                }
                else
                {
                    lvwColumnSorter.Order = SortOrder.Ascending;
                    columnTitle = arrows[0] + " " + columnTitle;
                }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                lvwColumnSorter.SortColumn = e.Column;
                lvwColumnSorter.Order = SortOrder.Ascending;
                columnTitle = arrows[0] + " " + columnTitle;
            }
            listView1.Columns[e.Column].Text = columnTitle;
            // Perform the sort with these new sort options.

            listView1.Sort();
        }

        /// <summary>
        /// Runs once on the first idle after a burst of selection changes. It unsubscribes itself
        /// and clears _handled first, so a later change schedules a fresh run, then collects the
        /// selected shell items, sets the menu state and raises SelectionChanged.
        /// </summary>
        private void SelectionChangeDone(object sender, EventArgs e)
        {
            Application.Idle -= SelectionChangeDone;
            _handled = false;
            RefreshSelectionInfo();
            List<IShellItem> selectedItems = new List<IShellItem>();
            // Rows whose Tag is not an IShellItem, such as the new-folder placeholder, are left
            // out of the list and of the menu checks.
            for (int i = 0; i < listView1.SelectedItems.Count; i++)
            {
                var lvi = listView1.SelectedItems[i];
                IShellItem shi = lvi.Tag as IShellItem;
                if (shi != null)
                {
                    selectedItems.Add(shi);
                }
            }

            long selectedSize = 0;
            string sizeInfoText = "";

            sizeInfoText = SizeFormat.GetSuffix(selectedSize, 1) + " " + ResourceLoader.Instance.LoadString("OutOf") + " " + SizeFormat.GetSuffix(totalSize, 1);

            // Upload or download and delete need a non-empty selection with no PC, disk, desktop
            // or system-folder item; rename also needs exactly one item. Example: two files enable
            // both, rename off; a file plus a disk disables all three.
            bool enable = selectedItems.Count > 0 && selectedItems.All(x => !x.IsPC && !x.IsDisk && !x.IsDesktop && !x.IsSystemFolder);
            uploadOrDownloadToolStripMenuItem.Enabled = enable;
            deleteToolStripMenuItem.Enabled = enable;
            renameToolStripMenuItem.Enabled = enable && selectedItems.Count == 1;
            if (SelectionChanged != null)
            {
                SelectionChanged(selectedItems);
            }

        }


        /// <summary>
        /// Only schedules work: the first event of a burst subscribes SelectionChangeDone to
        /// Application.Idle, and later events find _handled true and return at once.
        /// </summary>
        private void ListView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!_handled)
            {
                _handled = true;
                System.Windows.Forms.Application.Idle += SelectionChangeDone;
            }
        }

        private void RefreshSelectionInfo()
        {
            string selInfo = listView1.SelectedItems.Count + " " + ResourceLoader.Instance.LoadString("Object") + "(s) " + ResourceLoader.Instance.LoadString("Selected") + ".";
        }

        /// <summary>
        /// Starting any edit clears editingItem and cancelEdit. An edit on a disk, desktop, PC or
        /// system folder is refused, and an edit on any other shell item sets editingItem; the
        /// placeholder, tagged with a string, leaves editingItem null, which is how AfterLabelEdit
        /// tells creation from rename.
        /// </summary>
        private void ListView1_BeforeLabelEdit(object sender, LabelEditEventArgs e)
        {
            editingItem = null;
            // An Escape pressed while no label was being edited does not cancel this edit.
            cancelEdit = false;
            // The index is range-checked before use; an out-of-range index starts the edit with
            // editingItem left null.
            if (e.Item >= 0 && e.Item < listView1.Items.Count)
            {
                ListViewItem lvi = listView1.Items[e.Item];
                if (lvi.Tag != null)
                {
                    IShellItem shi = lvi.Tag as IShellItem;
                    if (shi != null)
                    {
                        if (shi.IsDisk || shi.IsDesktop || shi.IsPC || shi.IsSystemFolder)
                        {
                            e.CancelEdit = true;
                            return;
                        }
                        else
                        {
                            editingItem = lvi;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// IsRemote has to be set before Load for this text to match the side: a remote view offers
        /// Download, a local view Upload.
        /// </summary>
        private void FSListView_Load(object sender, EventArgs e)
        {
            uploadOrDownloadToolStripMenuItem.Text = IsRemote ? "Download" : "Upload";
        }

        /// <summary>
        /// Where the label editor is a managed control inside the list view (Mono), its keys do
        /// not reach ListView1_PreviewKeyDown; Escape still marks the edit cancelled here. The list
        /// view is the only child here that takes keys.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
                cancelEdit = true;
            // Base processing still runs, so Escape keeps its usual effect on the editor after the
            // flag is set.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Handles Ctrl+A, Escape, F2, Return and Delete, tested in that order. Being async void,
        /// it catches and logs errors here, including those from the awaited delete.
        /// </summary>
        private async void ListView1_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.A && e.Control)
                {
                    SelectAll();
                    return;
                }
                // Escape during a rename drops editingItem and repaints; cancelEdit stays set, so
                // AfterLabelEdit discards the typed name when the editor closes.
                if (e.KeyCode == Keys.Escape)
                {
                    cancelEdit = true;
                    if (editingItem != null)
                    {
                        editingItem = null;
                        listView1.Refresh();
                        return;
                    }
                }
                // F2 starts a rename only with exactly one row selected.
                if (e.KeyCode == Keys.F2 && listView1.SelectedItems.Count == 1)
                {
                    StartRename();
                }
                if (e.KeyCode == Keys.Return)
                {
                    // Return is ignored while a placeholder or rename edit is pending, leaving it
                    // to the label editor instead of opening a row.
                    if (newFolderItem != null)
                    { return; }

                    if (editingItem != null) return;

                    if (listView1.SelectedItems.Count > 0)
                    {
                        // Only the first selected row is opened.
                        ListViewItem lvi = listView1.SelectedItems[0];
                        IShellItem shItem = lvi.Tag as IShellItem;
                        if (shItem != null)
                        {
                            // Navigate is not awaited, so Navigated is raised as soon as Navigate
                            // first yields; for a file item Navigate only raises NavigateStart and
                            // NavigateEnd.
                            Navigate(shItem, true);
                            if (Navigated != null)
                            {
                                Navigated(shItem);
                            }
                            return;
                        }
                    }
                }
                // Delete takes the same guards as Return and then awaits the confirmation and
                // deletion.
                if (e.KeyCode == Keys.Delete)
                {
                    if (newFolderItem != null)
                    { return; }

                    if (editingItem != null) return;

                    if (listView1.SelectedItems.Count > 0)
                    {
                        await DeleteSelectedItemAsync();
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Selects every row with the selection handler detached, so N selections do not each reach
        /// it, then calls the handler once by hand so exactly one SelectionChangeDone is scheduled.
        /// </summary>
        private void SelectAll()
        {
            try
            {
                listView1.SelectedIndexChanged -= ListView1_SelectedIndexChanged;
                for (int index = 0; index < listView1.Items.Count; ++index)
                {
                    ListViewItem item = listView1.Items[index];
                    item.Selected = true;
                }
                listView1.SelectedIndexChanged += ListView1_SelectedIndexChanged;
                ListView1_SelectedIndexChanged(null, EventArgs.Empty);
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
        }

        /// <summary>
        /// Edits the new-folder placeholder while one is pending, else the first selected row.
        /// BeginEdit raises BeforeLabelEdit, which cancels the edit and clears editingItem for
        /// disks and similar items.
        /// </summary>
        private void StartRename()
        {
            try
            {
                if (newFolderItem != null)
                {
                    newFolderItem.BeginEdit();
                }
                else if (listView1.SelectedItems.Count > 0)
                {
                    editingItem = listView1.SelectedItems[0];
                    listView1.SelectedItems[0].BeginEdit();
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
        }
        /// <summary>
        /// Characters refused in names on the local side and on Windows remotes;
        /// ShowInvalidFileNameMsgBox also lists them, joined by spaces.
        /// </summary>
        char[] invalidCharsWin = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
        /// <summary>
        /// The only character refused in names on a Mac remote.
        /// </summary>
        char[] invalidCharsMac = { ':' };
        /// <summary>
        /// Chooses the rule set by side: local or Windows remote refuses a lone '.' and the nine
        /// Windows characters; a Mac remote refuses a leading '.' and ':'; any other remote OS
        /// accepts every name. Examples: 'a:b' fails under both sets, '.profile' only on Mac, 'a*b'
        /// only on Windows.
        /// </summary>
        private bool ContainsInvalidCharacters(string input)
        {
            if (!IsRemote || Settings.Instance.RemoteOS == (int)SysType.Win)
            {
                if (input.Length == 1 && input == ".")
                {
                    isDotOnly = true;
                    return true;
                }
                isDotOnly = false;
                foreach (var ic in invalidCharsWin)
                {
                    if (input.Contains(ic))
                    {
                        return true;
                    }
                }
            }
            else if (Settings.Instance.RemoteOS == (int)SysType.Mac && input.Length > 0)
            {
                // The Length test on the branch above keeps input[0] in range; an empty name skips
                // the Mac checks and is accepted here.
                if (input[0] == '.')
                {
                    isFullStop = true;
                    return true;
                }
                isFullStop = false;
                foreach (var ic in invalidCharsMac)
                {
                    if (input.Contains(ic))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same side test as ContainsInvalidCharacters and the flag it left, so it must
        /// run right after a failed check; a remote OS other than Windows or Mac shows nothing.
        /// </summary>
        private void ShowInvalidFileNameMsgBox()
        {
            if (!IsRemote || Settings.Instance.RemoteOS == (int)SysType.Win)
            {
                if (isDotOnly)
                {
                    MessageBox.Show(ResourceLoader.Instance.LoadString("ResevedFileNameWarningWin"), ResourceLoader.Instance.LoadString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ResourceLoader.Instance.LoadString("ValidFileNameWarning") + "\n" + string.Join(" ", invalidCharsWin), ResourceLoader.Instance.LoadString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else if (Settings.Instance.RemoteOS == (int)SysType.Mac)
            {
                if (isFullStop)
                {
                    MessageBox.Show(ResourceLoader.Instance.LoadString("ResevedFileNameWarningMac"), ResourceLoader.Instance.LoadString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ResourceLoader.Instance.LoadString("ValidFileNameWarning") + "\n" + string.Join(" ", invalidCharsMac), ResourceLoader.Instance.LoadString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Ends every label edit, for both placeholder creation and rename. A cancelled edit
        /// removes the placeholder; otherwise the name is checked for bad characters, duplicates
        /// and blanks, each failure reopening the editor through StartRename, and an accepted name
        /// goes to ProceedCreateFolder or ProceedRenameItem. Selection events stay detached for the
        /// whole run, awaits included, and are restored in finally.
        /// </summary>
        private async void ListView1_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            try
            {
                // Trims and strips trailing dots, and may itself cancel the edit and reopen the
                // editor; a null Label comes back null.
                string newName = removeDotsFromLabelEnd(e);
                Log.Debug("ListView1_AfterLabelEdit");
                // Detached so that removing or rebuilding rows during the edit does not schedule
                // selection updates halfway through it.
                listView1.SelectedIndexChanged -= ListView1_SelectedIndexChanged;
                if (cancelEdit)
                {
                    if (newFolderItem != null)
                    {
                        try
                        {
                            // Removes the placeholder by the edited index; a failure to remove is
                            // ignored, and newFolderItem is cleared either way.
                            listView1.Items.RemoveAt(e.Item);
                        }
                        catch { }
                        newFolderItem = null;
                    }
                    if (editingItem != null)
                    {
                        editingItem = null;
                    }
                    cancelEdit = false;
                }
                else
                {
                    // A null name is checked as an empty string and passes this test.
                    if (ContainsInvalidCharacters(newName ?? ""))
                    {
                        ShowInvalidFileNameMsgBox();
                        e.CancelEdit = true;
                        StartRename();
                    }
                    else
                    {

                        if (newFolderItem != null)
                        {
                            if (_current != null)
                            {
                                // A null new name falls back to the placeholder's own text, e.g.
                                // 'New folder (2)', so accepting the default creates that folder.
                                string newFolderName = newName ?? newFolderItem.Text;
                                // Duplicates are checked against the cached SubFolders by display
                                // text with ordinal, case-sensitive equality, so 'Data' and 'data'
                                // are not treated as the same here.
                                if (_current.SubFolders.Any(x => x.Text == newFolderName))
                                {
                                    MessageBox.Show(ResourceLoader.Instance.LoadString("SameNameAlreadyExists"), ResourceLoader.Instance.LoadString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    e.CancelEdit = true;
                                    StartRename();
                                }
                                else
                                {
                                    // A name made only of spaces reopens the editor instead of
                                    // creating anything.
                                    if (string.IsNullOrWhiteSpace(newFolderName))
                                    {
                                        e.CancelEdit = true;
                                        StartRename();
                                    }
                                    else
                                    {
                                        // The full path joins the shown folder's path and the new
                                        // name through PathEx.Combine.
                                        await ProceedCreateFolder(PathEx.Combine(_current.Path, newFolderName), newFolderName);
                                    }
                                }
                            }
                        }
                        else if (editingItem != null)
                        {
                            // For a rename, a null name falls back to the row's current text,
                            // which then counts as unchanged.
                            string newFolderName = newName ?? editingItem.Text;
                            if (string.IsNullOrWhiteSpace(newFolderName))
                            {
                                e.CancelEdit = true;
                                editingItem = null;
                                newFolderItem = null;
                                StartRename();
                            }
                            else if (newFolderName != editingItem.Text && _current.SubFolders.Any(x => x.Text == newFolderName))
                            {
                                // Only a different name that matches a cached subfolder is refused
                                // here; clashes with file names are left to ProceedRenameItem.
                                MessageBox.Show(ResourceLoader.Instance.LoadString("SameNameAlreadyExists"), ResourceLoader.Instance.LoadString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                                e.CancelEdit = true;
                                editingItem = null;
                                newFolderItem = null;
                                StartRename();
                            }
                            else
                            {
                                // When the name is unchanged, renamed stays false and the row
                                // follows the same path as a failed rename: the edit is cancelled
                                // and the editor reopened.
                                bool renamed = newFolderName != editingItem.Text;

                                if (renamed)
                                {
                                    renamed = await ProceedRenameItem(newFolderName);
                                    // After an awaited remote call, CancelEdit below comes too
                                    // late, so a failed rename puts the old name back itself.
                                    if (!renamed && editingItem != null)
                                        editingItem.Text = folderNameBeforeEdit;
                                }
                                if (renamed)
                                {
                                    // RefreshView rebuilds the list from a cleared cache; in a
                                    // remote view it is skipped while a navigation is running.
                                    RefreshView();
                                    // The old path, not the new one: folderNameBeforeEdit still
                                    // holds the name from before the rename.
                                    OnRenameFolder?.Invoke(PathEx.Combine(_current.Path, folderNameBeforeEdit));
                                    editingItem = null;
                                }
                                else
                                {
                                    // Cancelling and reopening keeps the editor on the row, so the
                                    // user can type another name.
                                    e.CancelEdit = true;
                                    editingItem = null;
                                    newFolderItem = null;
                                    StartRename();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc.Message, exc);
            }
            finally
            {
                listView1.SelectedIndexChanged += ListView1_SelectedIndexChanged;
            }
        }

        /// <summary>
        /// Builds a row for a shell item, or refills the one passed as existing, and makes sure
        /// imageList1 holds its icon under a key: the full path for folders, the extension for
        /// files, 'empty' for files without one, or a shared 'folder' key for ordinary remote
        /// folders. An icon is added once per key and reused after that. Returns null after logging
        /// any exception.
        /// </summary>
        private ListViewItem createListViewItem(IShellItem shellItem, string extension, string fullPath, string text, Icon icon, string size, long nSize, DateTime modifiedDate, DateTime dtDate, ListViewItem existing = null)
        {
            try
            {
                bool isFolder = false;
                // isFolder comes from the remote flag or from the local attributes; if reading the
                // attributes fails it stays false and the row is keyed as a file.
                try
                {
                    if (shellItem.IsRemote)
                    {
                        isFolder = shellItem.IsFolder;
                    }
                    else
                    {
                        isFolder = (File.GetAttributes(fullPath) & FileAttributes.Directory) == FileAttributes.Directory;
                    }

                }
                catch (Exception exD)
                {
                    Log.Error(exD.Message, exD);
                }
                // Example: folder C:\Data uses the key 'C:\Data', 'a.txt' uses '.txt', and
                // 'README' with an empty extension uses 'empty'.
                string imgKey = isFolder ? fullPath : (extension == "" ? "empty" : extension);
                if (shellItem.IsRemote)
                {
                    RemoteItemInfo rii = (shellItem as RemoteShellItem).Target;
                    if (rii.IsFolder)
                    {
                        RemoteDirectoryInfo rdi = rii as RemoteDirectoryInfo;
                        if (!imageList1.Images.ContainsKey(imgKey))
                        {
                            // A remote folder not directly under the PC node and not a desktop,
                            // disk or my-computer item shares the 'folder' key, so all such
                            // folders show one image; the others keep per-path keys and icons.
                            if (!(shellItem.ParentItem?.IsPC ?? false) && !rdi.IsDesktop && !rdi.IsDisk && !rdi.IsMyComp)
                            {
                                imgKey = "folder";
                            }
                        }
                    }
                }
                // The icon lookup and drawing below run only for a key the image list does not
                // hold yet.
                if (!imageList1.Images.ContainsKey(imgKey))
                {
                    if (icon == null)
                    {
                        if (shellItem.IsRemote)
                        {
                            RemoteItemInfo rii = (shellItem as RemoteShellItem).Target;
                            if (rii.IsFolder)
                            {
                                RemoteDirectoryInfo rdi = rii as RemoteDirectoryInfo;
                                // A remote folder's own Base64 icon wins; if it has none, or it
                                // converts to null, a CachedIcons entry is picked by the folder's
                                // kind.
                                if (!string.IsNullOrEmpty(rdi.Icon))
                                {
                                    icon = IconConvert.FromBase64(rdi.Icon);
                                }
                                if (icon == null)
                                {
                                    icon = rdi.IsDesktop ? CachedIcons[0] :
                                        rdi.IsMyComp ? CachedIcons[1] :
                                        rdi.IsDisk ? CachedIcons[2] :
                                        CachedIcons[3];
                                }
                            }
                            else
                            {
                                // A remote file's icon is looked up by its extension, and the
                                // result is stored on the shell item for later rows.
                                icon = IconService.GetSmallIconFromExtension(((RemoteFileInfo)rii).Extension);
                            }
                            (shellItem as RemoteShellItem).Icon = icon;
                        }
                        else
                        {
                            // A local item's own icon wins; otherwise a generic folder icon or an
                            // icon looked up by the file's extension is used.
                            if (shellItem.Icon != null)
                            {
                                icon = shellItem.Icon;
                            }
                            else
                            {
                                LocalItemInfo lii = (shellItem as LocalShellItem).Target;

                                if (lii.IsFolder)
                                {
                                    icon = IconService.GetSmallFolderIcon();
                                }
                                else
                                {
                                    icon = IconService.GetSmallIconFromExtension(((LocalFileInfo)lii).Extension);
                                }
                            }
                        }
                    }

                    // The icon is drawn at offset (4,4) on a new 24 by 24 bitmap, which starts
                    // transparent, and stored under the key; a null icon adds nothing and the row
                    // shows no image.
                    if (icon != null)
                    {
                        Bitmap bmp = new Bitmap(24, 24); // Createing a New Bitmap Image
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            using (Bitmap iconBitmap = icon.ToBitmap())
                                g.DrawImage(iconBitmap, new PointF(4, 4));
                        }
                        imageList1.Images.Add(imgKey, bmp);
                    }
                }
                // A reused row keeps its identity in the list, so the placeholder can become a
                // real row without being removed and added again.
                var lvi = existing ?? new ListViewItem(text, imgKey);
                if (existing != null)
                {
                    // Clearing the sub-items before adding them again gives a reused row the same
                    // sub-item layout as a new one.
                    lvi.SubItems.Clear();
                    lvi.Text = text;
                    lvi.ImageKey = imgKey;
                }
                string dateText = string.Empty;
                // An unknown, default date leaves the date column empty. Otherwise the
                // milliseconds are removed and the date formatted for the current UI culture, e.g.
                // 10:15:30.750 becomes 10:15:30.
                if (modifiedDate != default(DateTime))
                {
                    dateText = modifiedDate.AddMilliseconds(-modifiedDate.Millisecond).ToString(CultureInfo.CurrentUICulture);
                }
                // The size and date sub-items keep raw values in Tag, a byte count and a DateTime,
                // next to their display text.
                ListViewItem.ListViewSubItem[] subItems = new[]
                {
                 new ListViewItem.ListViewSubItem(lvi, size){Tag = nSize},
                new ListViewItem.ListViewSubItem(lvi, dateText){Tag = dtDate}
              };
                // Name is the display text; AddNewItemInListView and AddNewItemInListViewLocal
                // look it up with Items.ContainsKey to avoid adding a row twice.
                lvi.Name = text;
                lvi.SubItems.AddRange(subItems);
                // The first sub-item's Tag marks the row as folder or file in front of its name,
                // e.g. '!FOLDER!Docs' or '!FILE!a.txt'.
                lvi.SubItems[0].Tag = (isFolder ? "!FOLDER!" : "!FILE!") + shellItem.Text;
                // The rest of the control finds a row's shell item through this Tag.
                lvi.Tag = shellItem;
                return lvi;
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
            return null;
        }

        /// <summary>
        /// Navigates to the most recent history entry without pushing the current folder, then
        /// raises Navigated; empty history does nothing. Navigate is not awaited.
        /// </summary>
        public void GoBack()
        {
            try
            {
                if (_history.Count > 0)
                {
                    IShellItem shi = _history.Pop();
                    Navigate(shi, false);
                    if (Navigated != null)
                    {
                        Navigated(shi);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
        }

        /// <summary>
        /// Navigates to the parent and pushes the current folder, so GoBack returns here; does
        /// nothing with no folder shown or at the top.
        /// </summary>
        public void GoUp()
        {
            try
            {
                if (_current != null && _current.ParentItem != null)
                {
                    IShellItem shi = _current.ParentItem;
                    Navigate(shi, true);
                    if (Navigated != null)
                    {
                        Navigated(shi);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
        }

        /// <summary>
        /// Shows a folder: records it as current, pushing the old one when addToHistory is true,
        /// fetches or expands its children, builds every row off-screen, swaps them in and updates
        /// the count label. A non-folder item only raises NavigateStart and NavigateEnd. Errors are
        /// logged, never thrown, and NavigateEnd always follows; many callers do not await it, so
        /// code after their call runs once it first yields.
        /// </summary>
        public async Task Navigate(IShellItem shellItem, bool addToHistory)
        {
            try
            {
                try
                {
                    if (NavigateStart != null)
                    {
                        NavigateStart();
                    }

                    totalSize = 0;
                    List<ListViewItem> items = new List<ListViewItem>();
                    if (shellItem.IsFolder)
                    {
                        // Listeners are told that nothing is selected before the old rows go away.
                        if (SelectionChanged != null)
                        {
                            SelectionChanged(new List<IShellItem>());
                        }

                        // Navigating to the folder already shown, as RefreshView does, neither
                        // pushes history nor changes _current.
                        if (_current != shellItem)
                        {
                            if (addToHistory && _current != null)
                            {
                                _history.Push(_current);
                            }
                            _current = shellItem;
                        }
                        // BeginUpdate holds repainting while the old rows are cleared; the early
                        // returns and the normal end each call EndUpdate.
                        listView1.BeginUpdate();
                        listView1.Items.Clear();
                        //Expand the selected shell item
                        if (IsRemote)
                        {
                            if (RemoteClient != null)
                            {
                                Log.Info("Nav Started");
                                // The listing is fetched fresh from the remote side, passing the
                                // item's desktop and PC flags, and copied into the shell item by
                                // Update.
                                RemoteDirectoryInfo dirInfo =
                                    await RemoteClient.GetRemoteDirInfoAsync(
                                        shellItem.Path, false, shellItem.IsDesktop, shellItem.IsPC, cancelToken);

                                Log.Info("Nav Ended");
                                if (dirInfo != null)
                                {
                                    ((RemoteShellItem)shellItem).Update(dirInfo);
                                }
                                else
                                {
                                    // _current and history were already changed before the fetch,
                                    // so after a failed fetch the view points at the new folder
                                    // with an empty list.
                                    MessageBox.Show(ResourceLoader.Instance.LoadString("FailedToRetrieveDirectory"), ResourceLoader.Instance.LoadString("Failure"),
                                        MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                                    listView1.EndUpdate();
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // Expand returning false leaves the cleared list in place.
                            // NavigateEnd still runs from finally.
                            if (!shellItem.Expand(true, true))
                            {
                                listView1.EndUpdate();
                                return;
                            }
                        }

                        // Skips the system folder whose path equals the current user name and
                        // every entry outside the file system; only entries that are folders get a
                        // row.
                        foreach (var shi in shellItem.SubFolders)
                        {
                            if (!(shi.IsSystemFolder && shi.Path == Environment.UserName))
                            {
                                if (!shi.IsFileSystem) continue;
                                {
                                    //add each shell item to the control
                                    try
                                    {
                                        // The type label (Disk, Folder, Link) goes in as the
                                        // extension argument; it only becomes the icon key if the
                                        // folder test in createListViewItem fails.
                                        string itemType = shi.IsDisk ? ResourceLoader.Instance.LoadString("Disk") :
                                            shi.IsFolder ? ResourceLoader.Instance.LoadString("Folder") :
                                            shi.IsLink ? ResourceLoader.Instance.LoadString("Link") : "";
                                        // dt feeds the date text and stays default, hence empty,
                                        // when no date is found; modifiedTime feeds the date Tag
                                        // and starts as the current time.
                                        DateTime dt = default(DateTime);
                                        DateTime modifiedTime = DateTime.Now;
                                        long nSize = 0;

                                        if (shi.IsFolder && shi.IsFileSystem)
                                        {
                                            if (IsRemote)
                                            {
                                                // Remote folders use their access time for both
                                                // values and their cached Length as size.
                                                DateTime parsedDate = ((RemoteDirectoryInfo)(shi as RemoteShellItem).Target).AccessTime;
                                                nSize = (shi as RemoteShellItem).Length;
                                                if (parsedDate != default(DateTime))
                                                {
                                                    dt = parsedDate;
                                                }
                                                modifiedTime = parsedDate;
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    // Local folders read the last write time from disk;
                                                    // an error leaves dt empty and the Tag at the
                                                    // current time.
                                                    DirectoryInfo di = new DirectoryInfo(shi.Path);
                                                    if (di.LastWriteTime != default(DateTime))
                                                    {
                                                        dt = di.LastWriteTime;
                                                    }
                                                    nSize = (shi as LocalShellItem).Length;
                                                    modifiedTime = di.LastWriteTime;
                                                }
                                                catch (Exception exd)
                                                {
                                                    Log.Error(exd.Message, exd);
                                                }
                                            }
                                            // A size of 0 shows an empty size cell instead of a
                                            // zero byte count.
                                            items.Add(createListViewItem(shi, itemType, shi.Path, shi.Text, shi.Icon,
                                                nSize != 0 ? SizeFormat.GetSuffix(nSize, 1) : "",
                                                nSize, dt, modifiedTime));
                                            // DoEvents keeps the window responsive during long
                                            // listings, but lets other input and callbacks run in
                                            // the middle of this loop.
                                            Application.DoEvents();
                                        }
                                    }
                                    catch (Exception exf)
                                    {
                                        Log.Error(exf.Message, exf);
                                    }
                                }
                            }
                        }

                        // Every listed file adds its length to totalSize, which
                        // SelectionChangeDone reads.
                        foreach (var shi in shellItem.SubFiles)
                        {
                            if (!shi.IsFileSystem) continue;
                            {
                                if (IsRemote)
                                {
                                    // Remote files take their dates, extension, name, full path
                                    // and length from the RemoteFileInfo target; the access time
                                    // serves as the modified date.
                                    DateTime parsedDate = ((RemoteFileInfo)(shi as RemoteShellItem).Target).AccessTime;
                                    DateTime modifiedDate = parsedDate;

                                    string extension = ((RemoteFileInfo)(shi as RemoteShellItem).Target).Extension;
                                    string text = ((RemoteFileInfo)(shi as RemoteShellItem).Target).Name;
                                    string fullName = ((RemoteFileInfo)(shi as RemoteShellItem).Target).FullName;
                                    long nSize = ((RemoteFileInfo)(shi as RemoteShellItem).Target).Length;
                                    totalSize += nSize;

                                    items.Add(createListViewItem(shi, extension, fullName, text, null,
                                        SizeFormat.GetSuffix(nSize, 1),
                                        nSize, modifiedDate, parsedDate));
                                }
                                else
                                {
                                    // Local files prefer the cached LocalFileInfo and fall back to
                                    // a FileInfo read from disk; any exception drops just that
                                    // file from the list.
                                    LocalFileInfo fi = (shi as LocalShellItem)?.Target as LocalFileInfo;

                                    if (fi != null)
                                    {
                                        try
                                        {
                                            DateTime modifiedDate = fi.LastWriteTime;
                                            totalSize += fi.Length;
                                            items.Add(createListViewItem(shi, fi.Extension, fi.FullName, fi.Name, null, SizeFormat.GetSuffix(fi.Length, 1),
                                                fi.Length, modifiedDate, fi.LastWriteTime));
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    else
                                    {
                                        FileInfo fiF = new FileInfo(shi.Path);
                                        try
                                        {
                                            DateTime modifiedDate = fiF.LastWriteTime;
                                            totalSize += fiF.Length;
                                            items.Add(createListViewItem(shi, fiF.Extension, fiF.FullName, fiF.Name, null, SizeFormat.GetSuffix(fiF.Length, 1),
                                                fiF.Length, modifiedDate, fiF.LastWriteTime));
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            Application.DoEvents();
                        }
                        Stopwatch watch = new Stopwatch();
                        watch.Start();
                        // Clears again right before adding, so rows put into the list during the
                        // DoEvents calls above are dropped and the list holds exactly the built
                        // rows.
                        listView1.Items.Clear();
                        Application.DoEvents();

                        // All rows are added in one AddRange call.
                        listView1.Items.AddRange(items.ToArray<ListViewItem>());
                        Application.DoEvents();
                        watch.Stop();
                        listView1.EndUpdate();
                        Log.Debug("Time to fill list:" + watch.Elapsed);

                        // The counts cover all children of the shell item, including those skipped
                        // above as system or non-file-system entries.
                        int folderCount = shellItem.SubFolders.Count();
                        int fileCount = shellItem.SubFiles.Count();

                        // Example: 2 folders and 5 files give '2 Folders, 5 Files' with localized
                        // words; 3 folders only give '3 Folders'; no folders and 4 files give ' 4
                        // Files' with a leading space.
                        string foldersInfo = (folderCount > 0 ? (folderCount.ToString() + " " + ResourceLoader.Instance.LoadString("Folders")) : " ") + (folderCount > 0 && fileCount > 0 ? ", " : "") + (fileCount > 0 ? (fileCount.ToString() + " " + ResourceLoader.Instance.LoadString("Files")) : "");

                        selectionLabel.Text = foldersInfo;
                    }
                }
                catch (Exception exc)
                {
                    Log.Error(exc.Message, exc);
                }
                finally
                {
                    if (NavigateEnd != null)
                    {
                        NavigateEnd();
                    }
                }
            }
            catch (Exception exc)
            {
                // The outer catch logs exceptions thrown by NavigateEnd subscribers in the finally
                // block.
                Log.Error(exc.Message, exc);
            }
        }

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMessage(IntPtr hWnd, Int32 wMsg,
          Int32 wParam, Int32 lParam);

        /// <summary>
        /// Sends a single list-view message with both parameters zero to the control's handle and
        /// returns the reply as an IntPtr.
        /// </summary>
        public static IntPtr GetHeaderControl(ListView list)
        {
            return SendMessage(list.Handle, 0x1000 + 31, 0, 0);
        }
        /// <summary>
        /// Sizes the last column to the width the first two leave. When more rows exist than fit at
        /// 20 pixels each, 20 more pixels are held back. Example: height 400 fits 20 rows; with 25
        /// rows, width 800 and columns of 300 and 150, the last column gets 330.
        /// </summary>
        private void ResizeColumn()
        {
            if (listView1.Items.Count > (listView1.Height / 20))
            {
                columnHeader4.Width = listView1.Width - columnHeader1.Width - columnHeader2.Width - 20;
            }
            else
            {
                columnHeader4.Width = listView1.Width - columnHeader1.Width - columnHeader2.Width;
            }
        }

        /// <summary>
        /// Opens folders on double-click, while files do nothing. A row without a shell item, such
        /// as the placeholder, is opened as a folder named after its text under the current folder.
        /// </summary>
        private async void listView1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            try
            {
                ListViewItem lvitem = listView1.HitTest(e.X, e.Y).Item;
                if (lvitem != null)
                {
                    var tagValue = lvitem.Tag;
                    IShellItem shItem = tagValue as IShellItem;
                    if (shItem != null)
                    {
                        if (shItem.IsFolder)
                        {
                            // Awaited here, unlike the Return-key path, so the icon fix and
                            // Navigated come after the listing.
                            await Navigate(shItem, true);

                            // A folder that still has no icon after navigating gets the generic
                            // folder icon, on whichever shell item type it is.
                            if (shItem.Icon == null)
                            {
                                RemoteShellItem rshi = shItem as RemoteShellItem;
                                if (rshi != null)
                                {
                                    rshi.Icon = IconService.GetSmallFolderIcon();
                                }
                                else
                                {
                                    LocalShellItem lshi = shItem as LocalShellItem;
                                    if (lshi != null)
                                    {
                                        lshi.Icon = IconService.GetSmallFolderIcon();
                                    }
                                }
                            }
                            if (Navigated != null)
                            {
                                Navigated(shItem);
                            }
                        }
                    }
                    else
                    {
                        // Only rows with a non-empty tag string, like the placeholder whose Tag is
                        // its parent path, reach the navigation below.
                        if (_current != null && !string.IsNullOrEmpty(lvitem.Tag.ToString()))
                        {
                            string path = PathEx.Combine(_current.Path, lvitem.Text);
                            RemoteDirectoryInfo remoteDirectory = new RemoteDirectoryInfo();
                            remoteDirectory.Name = lvitem.Text;
                            remoteDirectory.FullName = path;
                            remoteDirectory.IsFolder = true;
                            remoteDirectory.IsFile = false;
                            // A RemoteShellItem is built here whichever side this view shows.
                            var rshi = new RemoteShellItem(remoteDirectory);
                            rshi.Icon = IconService.GetSmallFolderIcon();
                            await Navigate(rshi, true);

                            if (Navigated != null)
                            {
                                Navigated(rshi);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
        }

        /// <summary>
        /// Reloads the current folder by clearing its cached children and navigating to it again
        /// without history. A remote view drops the request while a navigation runs instead of
        /// queueing it. Navigate is not awaited, so the new rows arrive after this returns.
        /// </summary>
        public void RefreshView()
        {
            try
            {
                if (IsRemote && navigateInProgress) return;

                if (_current != null)
                {
                    _current.Clear(true, true);
                    Navigate(_current, false);
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
        }

        /// <summary>
        /// Turns the pending placeholder into a real folder: creates it on disk or through
        /// RemoteClient, adds a shell item to _current's cached SubFolders, rewrites the
        /// placeholder row in place and raises SelectionChanged for it. A failed create, reported
        /// in a message box, still clears newFolderItem and leaves the placeholder row in the list.
        /// </summary>
        private async Task ProceedCreateFolder(string path, string folderName)
        {
            Log.Debug("ProceedCreateFolder " + folderName);
            if (newFolderItem != null)
            {
                Icon icon = IconService.GetSmallFolderIcon();
                if (!IsRemote)
                {
                    try
                    {
                        // CreateDirectory returns the folder without error when it already exists.
                        DirectoryInfo d = Directory.CreateDirectory(path);
                        DateTime dt = d.LastWriteTime;

                        LocalDirectoryInfo ldi = new LocalDirectoryInfo();
                        ldi.FullName = d.FullName;
                        ldi.Icon = icon;
                        ldi.AccessTime = dt;
                        ldi.IsFolder = true;
                        ldi.Name = folderName;
                        LocalShellItem lshi = new LocalShellItem(ldi, _browser);
                        lshi.ParentItem = _current;
                        // Repeats AfterLabelEdit's name check on the cache; on a match the
                        // placeholder keeps its string Tag. The cast below needs SubFolders to be
                        // a List<LocalShellItem> at runtime, else it throws and the catch shows
                        // the create-folder error.
                        if (_current.SubFolders.All(x => x.Text != folderName))
                        {
                            ((List<LocalShellItem>)_current.SubFolders).Add(lshi);
                            // Passing newFolderItem as existing rewrites the placeholder with the
                            // real shell item, so it becomes a normal row without a relisting.
                            createListViewItem(lshi, "Folder", lshi.Path, lshi.Text, icon, "", 0, dt, dt, newFolderItem);
                            deleteToolStripMenuItem.Enabled = true;
                            renameToolStripMenuItem.Enabled = true;
                            if (SelectionChanged != null)
                            {
                                SelectionChanged(new List<IShellItem>() { lshi });
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(ResourceLoader.Instance.LoadString("UnableToCreateFolder") + ": " + exc.Message, ResourceLoader.Instance.LoadString("Error"),
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    if (RemoteClient != null)
                    {
                        if (!await RemoteClient.CreateFolderAsync(path, cancelToken))
                        {
                            MessageBox.Show(ResourceLoader.Instance.LoadString("UnableToCreateRemoteFolder"), ResourceLoader.Instance.LoadString("Error"),
                                 MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else
                        {
                            // The remote folder's date is the local clock at creation time, not a
                            // value from the server.
                            DateTime dt = DateTime.Now;
                            RemoteDirectoryInfo remoteDirectory = new RemoteDirectoryInfo();
                            remoteDirectory.FullName = path;
                            remoteDirectory.AccessTime = DateTime.Now;
                            remoteDirectory.IsFolder = true;
                            remoteDirectory.Name = folderName;
                            var rshi = new RemoteShellItem(remoteDirectory);
                            rshi.ParentItem = _current;
                            // Here the cast needs a List<RemoteShellItem>; an exception reaches
                            // AfterLabelEdit's catch and is logged, leaving newFolderItem set.
                            if (_current.SubFolders.All(x => x.Text != folderName))
                            {
                                ((List<RemoteShellItem>)_current.SubFolders).Add(rshi);
                                rshi.Icon = icon;
                                createListViewItem(rshi, "Folder", rshi.Path, rshi.Text, icon,
                                    rshi.Length == 0 ? "" : SizeFormat.GetSuffix(rshi.Length, 1),
                                    rshi.Length, dt, dt, newFolderItem);
                                deleteToolStripMenuItem.Enabled = true;
                                renameToolStripMenuItem.Enabled = true;
                                if (SelectionChanged != null)
                                {
                                    SelectionChanged(new List<IShellItem>() { rshi });
                                }
                            }
                        }
                    }
                }
            }
            newFolderItem = null;
        }


        /// <summary>
        /// Renames the item behind editingItem to newName and returns whether that happened. It
        /// saves the row text, refuses protected kinds and unchanged names, then renames on disk
        /// with MoveTo or through RemoteClient with a five-second limit. A local success removes
        /// the row, leaving RefreshView to list the new name; failures show a message and return
        /// false.
        /// </summary>
        private async Task<bool> ProceedRenameItem(string newName)
        {
            if (newName == null) return false;

            if (editingItem != null)
            {
                // Saved before any check so AfterLabelEdit can restore the text and OnRenameFolder
                // can get the old path.
                folderNameBeforeEdit = editingItem.Text;
                IShellItem shi = editingItem.Tag as IShellItem;
                if (shi != null)
                {
                    if (shi.IsDisk || shi.IsDesktop || shi.IsPC || shi.IsSystemFolder)
                    {
                        editingItem = null;
                        return false;
                    }
                    string itemType = shi.IsFolder ? ResourceLoader.Instance.LoadString("Folder") : ResourceLoader.Instance.LoadString("File");
                    if (!IsRemote)
                    {
                        try
                        {
                            if (shi.IsFolder)
                            {
                                DirectoryInfo d = new DirectoryInfo(shi.Path);
                                // Example: 'C:\Data\Old' renamed to 'New' targets 'C:\Data\New';
                                // an existing target is reported, not overwritten.
                                string newPath = PathEx.Combine(d.Parent.FullName, newName);
                                if (newPath == shi.Path)
                                {
                                    editingItem = null;
                                    return false;
                                }
                                if (!Directory.Exists(newPath))
                                {
                                    // Success is decided by checking that the new folder exists
                                    // after the move.
                                    d.MoveTo(newPath);
                                    if (Directory.Exists(newPath))
                                    {
                                        editingItem.Remove();
                                        return true;
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    DirectoryInfo exist = new DirectoryInfo(newPath);
                                    MessageBox.Show(ResourceLoader.Instance.LoadString("UnableToRename") + "! " + exist.Name + " " + ResourceLoader.Instance.LoadString("AlreadyExists"),
                                        ResourceLoader.Instance.LoadString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    return false;
                                }
                            }
                            else
                            {
                                FileInfo f = new FileInfo(shi.Path);
                                // The new file path is built in the same folder as the old one.
                                string newPath = PathEx.Combine(f.DirectoryName, newName);
                                if (newPath != shi.Path)
                                {
                                    f.MoveTo(newPath);
                                    if (newPath == shi.Path)
                                    {
                                        editingItem = null;
                                        return false;
                                    }
                                    if (File.Exists(newPath))
                                    {
                                        editingItem.Remove();
                                        return true;
                                    }
                                }
                                return false;
                            }
                        }
                        catch (Exception exc)
                        {
                            MessageBox.Show(ResourceLoader.Instance.LoadString("UnableToRename") + " " + itemType + ": " + exc.Message,
                                ResourceLoader.Instance.LoadString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }
                    }
                    else
                    {
                        if (RemoteClient != null)
                        {
                            // The current name is the part after the last '/' or '\', e.g. 'b.txt'
                            // from '/home/a/b.txt'; a path with neither yields the whole path,
                            // since LastIndexOfAny returns -1.
                            string currentName = shi.Path.Substring(shi.Path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
                            if (currentName == newName)
                            {
                                editingItem = null;
                                return false;
                            }
                            if (shi.IsFolder)
                            {
                                // The token source cancels after five seconds; the boolean result
                                // of the call decides the outcome.
                                if (!await RemoteClient.RenameFolderAsync(shi.Path, newName, new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token))
                                {
                                    MessageBox.Show(ResourceLoader.Instance.LoadString("UnableToRenameRemoteFolder"), ResourceLoader.Instance.LoadString("Error"),
                                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                                else
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                if (!await RemoteClient.RenameFileAsync(shi.Path, newName, new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token))
                                {
                                    MessageBox.Show(ResourceLoader.Instance.LoadString("UnableToRenameRemoteFile"), ResourceLoader.Instance.LoadString("Error"),
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                                else
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a placeholder row with a free default name and opens its label editor;
        /// AfterLabelEdit later creates the folder. The name is 'New folder', else 'New folder (n)'
        /// with the smallest free n from 1, checked on disk for a local view or in the cached
        /// SubFolders for a remote one; past 10000 tries an error is shown.
        /// </summary>
        public async void CreateFolder(string realPath)
        {
            // While a placeholder is pending no second one is made; label editing is switched off
            // and on again instead.
            if (newFolderItem != null)
            {
                //False alarm if triggered
                listView1.LabelEdit = false;
                listView1.LabelEdit = true;
                return;
            }
            Log.Debug("CreateFolder");
            listView1.SelectedItems.Clear();
            listView1.SelectedIndices.Clear();

            string folderName = "New folder";

            // The placeholder's image is stored once under the key 'New folder', apart from the
            // per-path keys of real folders.
            if (!imageList1.Images.ContainsKey(folderName))
            {
                imageList1.Images.Add(folderName, IconService.GetSmallFolderIcon() ?? SystemIcons.Application);
            }
            int counter = 1;
            if (!IsRemote)
            {
                // Example: with 'New folder' and 'New folder (1)' on disk, the loop tries (1),
                // then (2), and stops at 'New folder (2)'.
                while (Directory.Exists(PathEx.Combine(realPath, folderName)))
                {
                    folderName = string.Format("New folder ({0})", counter);
                    ++counter;
                    if (counter > 10000)
                    {
                        MessageBox.Show(ResourceLoader.Instance.LoadString("UnableToCreateNewFolder"), ResourceLoader.Instance.LoadString("Error"),
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);

                        return;
                    }
                }
            }
            else
            {
                // The remote check reads the cached listing, so it needs _current to be set.
                if (_current.SubFolders.Any(x => x.Text == folderName))
                {
                    while (counter <= 10000)
                    {
                        folderName = string.Format("New folder ({0})", counter);
                        ++counter;
                        if (_current.SubFolders.All(x => x.Text != folderName))
                        {
                            break;
                        }
                    }
                    if (counter > 10000)
                    {
                        MessageBox.Show(ResourceLoader.Instance.LoadString("UnableToCreateNewFolder"), ResourceLoader.Instance.LoadString("Error"),
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
            }

            // Two empty sub-items match the size and date columns of real rows.
            ListViewItem newItem = new ListViewItem(folderName, "New folder");
            ListViewItem.ListViewSubItem[] subItems = new[]
            {
                new ListViewItem.ListViewSubItem(newItem, ""),
                new ListViewItem.ListViewSubItem(newItem, "")
            };
            newItem.SubItems.AddRange(subItems);
            listView1.Items.Add(newItem);

            newFolderItem = newItem;
            // A string Tag keeps BeforeLabelEdit from setting editingItem and keeps
            // SelectionChangeDone from counting the row.
            newFolderItem.Tag = realPath;

            // BeginEdit raises BeforeLabelEdit now and AfterLabelEdit when the editor closes.
            newItem.BeginEdit();
        }

        /// <summary>
        /// Starts a copy drag with the dragged row first and then every other selected row. If any
        /// selected row has no shell item or is a disk, PC, desktop or system folder, no drag
        /// starts at all.
        /// </summary>
        private void listView1_ItemDrag(object sender, ItemDragEventArgs e)
        {
            List<ListViewItem> items = new List<ListViewItem>();
            items.Add((ListViewItem)e.Item);
            for (int index = 0; index < listView1.SelectedItems.Count; ++index)
            {
                ListViewItem lvi = listView1.SelectedItems[index];
                IShellItem shi = lvi.Tag as IShellItem;

                if (shi == null)
                    return;

                if (shi.IsDisk || shi.IsPC || shi.IsDesktop || shi.IsSystemFolder)
                    return;

                if (!items.Contains(lvi))
                {
                    items.Add(lvi);
                }
            }
            // The data is the List<ListViewItem> itself, which the other view's DragOver and
            // DragDrop read back by type.
            listView1.DoDragDrop(items, DragDropEffects.Copy);
        }

        /// <summary>
        /// Accepts rows from another list view whose tags are all shell items, or, in a remote view
        /// only, files from outside. The target then sets the effect: a PC row refuses, any other
        /// shell row allows Copy and is highlighted if it is a folder, and empty space allows Copy
        /// inside a non-PC folder.
        /// </summary>
        private void ListView1_DragOver(object sender, DragEventArgs e)
        {
            bool acceptable = false;
            if (e.Data.GetDataPresent(typeof(List<ListViewItem>)))
            {
                var files = (List<ListViewItem>)e.Data.GetData(typeof(List<ListViewItem>));
                // Rows from this same list view are not accepted, so a drag within one view does
                // nothing.
                if (files != null && files.Count > 0 && files[0].ListView != listView1)
                {
                    if (files.All(x => x.Tag is IShellItem))
                    {
                        acceptable = true;
                    }
                }
            }
            if (e.Data.GetDataPresent(DataFormats.FileDrop) && IsRemote)
            {
                acceptable = true;
            }
            if (acceptable)
            {
                Point cp = listView1.PointToClient(new Point(e.X, e.Y));
                ListViewItem dragToItem = listView1.GetItemAt(cp.X, cp.Y);
                if (dragToItem != null)
                {
                    IShellItem shellitem = dragToItem.Tag as IShellItem;
                    if (shellitem != null)
                    {
                        e.Effect = DragDropEffects.Copy;
                        if (shellitem.IsPC)
                        {
                            e.Effect = DragDropEffects.None;
                            return;
                        }
                        // Selection follows the pointer: only the folder under it stays selected,
                        // and over a file nothing is.
                        foreach (ListViewItem item in listView1.Items)
                        {
                            item.Selected = shellitem.IsFolder && (dragToItem == item);
                        }
                    }
                }
                else
                {
                    // Empty space under the pointer uses the shown folder, so _current must be set
                    // here.
                    if (_current.IsPC)
                    {
                        e.Effect = DragDropEffects.None;
                        return;
                    }
                    if (_current.IsFolder)
                        e.Effect = DragDropEffects.Copy;
                }
            }
        }

        /// <summary>
        /// Drops into the folder under the pointer, or into the current folder over empty space or
        /// a file. Rows from the other view start an upload in a remote view and a download in a
        /// local view; outside files start uploads. Transfers run on pool threads through Task.Run
        /// and are not awaited.
        /// </summary>
        private async void ListView1_DragDrop(object sender, DragEventArgs e)
        {
            string destPath = _current.Path;
            Point cp = listView1.PointToClient(new Point(e.X, e.Y));
            ListViewItem dragToItem = listView1.GetItemAt(cp.X, cp.Y);
            if (dragToItem != null)
            {
                IShellItem shellitem = dragToItem.Tag as IShellItem;
                if (shellitem != null)
                {
                    if (shellitem.IsFolder)
                    {
                        destPath = shellitem.Path;
                    }
                }
            }
            if (e.Data.GetDataPresent(typeof(List<ListViewItem>)))
            {
                var files = (List<ListViewItem>)e.Data.GetData(typeof(List<ListViewItem>));

                if (files != null && files.Count > 0 && files[0].ListView != listView1)
                {

                    // A row removed from its list reports a null ListView, and such a drop is
                    // ignored.
                    if (files[0].ListView != null)
                    {
                        if (files != null && files.Count > 0)
                        {
                            List<IShellItem> shItems = new List<IShellItem>();
                            foreach (var item in files)
                            {
                                if (item.Tag != null)
                                {
                                    IShellItem shItem = item.Tag as IShellItem;
                                    if (shItem != null)
                                    {
                                        shItems.Add(shItem);
                                    }
                                }
                            }

                            if (shItems.Count == 1)
                            {
                                if (IsRemote)
                                {
                                    // The casts expect the other view to show the opposite side:
                                    // local items for an upload, remote items for a download.
                                    Task.Run(() => UploadSingleItem((LocalShellItem)shItems[0], destPath));
                                }
                                else
                                {
                                    Task.Run(() => DownloadSingleItem((RemoteShellItem)shItems[0], destPath));
                                }
                            }
                            else if (shItems.Count > 1)
                            {
                                if (IsRemote)
                                {
                                    Task.Run(() => UploadItemGroup(shItems, destPath));
                                }
                                else
                                {
                                    Task.Run(() => DownloadItemGroup(shItems, destPath));
                                }
                            }
                        }
                    }
                }
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop) && IsRemote)
            {
                // FileInfo.Exists is false for directories, so dropped folders are skipped; each
                // file becomes a LocalShellItem without a browser.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                List<IShellItem> list = new List<IShellItem>();
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo fileInfo = new FileInfo(files[i]);
                    if (fileInfo.Exists)
                    {
                        list.Add(new LocalShellItem(new LocalFileInfo()
                        {
                            Length = fileInfo.Length,
                            FullName = fileInfo.FullName,
                            Name = fileInfo.Name,
                            AccessTime = fileInfo.LastAccessTime,
                            LastWriteTime = fileInfo.LastWriteTime,
                            Extension = fileInfo.Extension,
                            IsFile = true
                        }, null));
                    }
                }
                if (list.Count == 1)
                {
                    Task.Run(() => UploadSingleItem((LocalShellItem)list[0], destPath));
                }
                else if (list.Count > 1)
                {
                    Task.Run(() => UploadItemGroup(list, destPath));
                }
                // The relisting starts right away while the uploads still run; rows for finished
                // files arrive through NewFileUploaded.
                _current.Clear(true, true);
                Navigate(_current, false);
            }
        }

        /// <summary>
        /// Asks once for the whole selection, then deletes each selected shell item in turn,
        /// through RemoteClient in a remote view or with a recursive folder delete or File.Delete
        /// locally. NavigateStart and NavigateEnd wrap the deletions, and RefreshView runs after
        /// NavigateEnd so navigateInProgress is false again and a remote refresh is not dropped.
        /// </summary>
        public async Task DeleteSelectedItemAsync()
        {
            if (listView1.SelectedItems.Count > 0)
            {
                string selectedObject = "";
                // Prompt example: three rows give '... 3 Items?', while one row gives its own
                // name.
                if (listView1.SelectedItems.Count > 1)
                {
                    selectedObject = listView1.SelectedItems.Count + " " + ResourceLoader.Instance.LoadString("Items");
                }
                else
                {
                    selectedObject = listView1.SelectedItems[0].Text;
                }

                if (MessageBox.Show(ResourceLoader.Instance.LoadString("AreYouSureDelete") + " " + selectedObject + "?", ResourceLoader.Instance.LoadString("Confirm"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    if (NavigateStart != null)
                    {
                        NavigateStart();
                    }
                    try
                    {
                        foreach (var selItem in listView1.SelectedItems)
                        {
                            IShellItem shi = (selItem as ListViewItem).Tag as IShellItem;
                            if (shi == null) continue;
                            if (IsRemote && RemoteClient != null)
                            {
                                if (shi.IsFolder)
                                {
                                    // A remote view learns the outcome only from the RefreshView
                                    // listing that follows.
                                    await RemoteClient.DeleteFolderAsync(shi.Path, cancelToken);
                                }
                                else
                                {
                                    await RemoteClient.DeleteFileAsync(shi.Path, cancelToken);
                                }
                            }
                            else
                            {
                                if (shi.IsFolder)
                                {

                                    try
                                    {
                                        // A false result and an exception both end in a message,
                                        // and the loop goes on with the next item.
                                        bool success = FileFolderUtils.RecursiveDelete(new DirectoryInfo(shi.Path));

                                        if (!success)
                                        {
                                            MessageBox.Show(ResourceLoader.Instance.LoadString("CouldNotDeleteFolder") + " " + shi.Text + ".", ResourceLoader.Instance.LoadString("Error"),
                                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                    }
                                    catch (Exception exc)
                                    {
                                        MessageBox.Show(ResourceLoader.Instance.LoadString("CouldNotDeleteFolder") + " " + shi.Text + ": " + exc.Message, ResourceLoader.Instance.LoadString("Error"),
                                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        File.Delete(shi.Path);
                                    }
                                    catch (Exception exc)
                                    {
                                        MessageBox.Show(ResourceLoader.Instance.LoadString("ErrorDeletingFile") + " " + shi.Text + ": " + exc.Message, ResourceLoader.Instance.LoadString("Error"),
                                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (NavigateEnd != null)
                        {
                            NavigateEnd();
                        }
                    }
                    RefreshView();
                }
            }
        }

        private void uploadOrDownloadToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (UploadOrDownloadClick != null)
            {
                UploadOrDownloadClick();
            }
        }

        private void createFolderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // A null _current makes this call throw, and the exception is logged.
                CreateFolder(_current.Path);
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
        }

        private async void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                await DeleteSelectedItemAsync();
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
        }

        private void renameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                StartRename();
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
        }

        private void contextMenuStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

        }

        /// <summary>
        /// Uploads the given rows into this view's current folder; rows whose Tag is not a
        /// LocalShellItem are dropped. One item goes through UploadSingleItem, several through
        /// UploadItemGroup, and none does nothing.
        /// </summary>
        public async void UploadItems(List<ListViewItem> items)
        {
            try
            {
                string destPath = _current.Path;
                List<IShellItem> shItems = new List<IShellItem>();
                foreach (var path in items)
                {
                    if (path.Tag != null)
                    {
                        var tagValue = path.Tag;
                        var shItem = tagValue as LocalShellItem;
                        if (shItem != null)
                        {
                            shItems.Add(shItem);
                        }
                    }
                }
                if (shItems.Count == 1)
                {
                    // Nothing follows the await, so resuming off the UI thread touches no control.
                    await UploadSingleItem((LocalShellItem)shItems[0], destPath).ConfigureAwait(false);
                    return;
                }
                if (shItems.Count > 1)
                {
                    await UploadItemGroup(shItems, destPath).ConfigureAwait(false);
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc.Message, exc);
            }
        }

        /// <summary>
        /// Downloads the given rows into this view's current folder, for the local view receiving
        /// remote rows; a single item must be a RemoteShellItem for the cast to succeed.
        /// </summary>
        public async void DownloadItems(List<ListViewItem> items)
        {
            try
            {
                string destPath = _current.Path;
                List<IShellItem> shItems = new List<IShellItem>();
                foreach (var item in items)
                {
                    if (item.Tag != null)
                    {
                        var tagValue = item.Tag;
                        var shItem = tagValue as IShellItem;
                        if (shItem != null)
                        {
                            shItems.Add(shItem);
                        }
                    }
                }
                if (shItems.Count == 1)
                {
                    await DownloadSingleItem((RemoteShellItem)shItems[0], destPath);
                    return;
                }
                if (shItems.Count > 1)
                {
                    await DownloadItemGroup(shItems, destPath).ConfigureAwait(false);
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc.Message, exc);
            }
        }

        public List<ListViewItem> GetSelectedItems()
        {
            // Returns a new list, so later selection changes do not alter it.
            return listView1.SelectedItems.Cast<ListViewItem>().ToList();
        }

        /// <summary>
        /// Starts a download job for one remote folder or file into destPath and shows it in a
        /// queue control from MainForm. Each job gets callbacks for progress, completion, each new
        /// local file and failure. Completion runs on the UI thread, relists only if the view still
        /// shows the folder it showed when the job began, then reports the job to MainForm.
        /// </summary>
        private async Task DownloadSingleItem(RemoteShellItem rshi, string destPath)
        {
            if (RemoteClient != null)
            {
                if (rshi.IsFolder)
                {
                    var di = rshi.Target as RemoteDirectoryInfo;
                    if (di != null)
                    {
                        IQueueControl qc = MainForm.AddQueueControl();
                        qc.SetCustomText(di.Name);
                        qc.SetTransmitName(di.Name, true);
                        qc.Invalidate();
                        int fileCount = 0;
                        int folderCount = 0;
                        GetFoldersAndFileCounts(di, ref fileCount, ref folderCount);

                        qc.SetTransmitName(di.Name, true);

                        // Captured now so completion can tell whether the user has since moved to
                        // another folder.
                        string tmpPath = _current.Path;

                        qc.Job = RemoteClient.StartDownloadFolderJob(destPath, di,
                            (fileName, bytesReceived, progress, chunkSize) => qc.UpdateStatus(bytesReceived, progress, fileName),
                                    () =>
                                    {
                                        // Invoke blocks the job's thread until the UI thread has
                                        // run the refresh and Completed.
                                        this.Invoke(new Action(
                                        () =>
                                        {
                                            if (_current.Path == tmpPath)

                                            {
                                                _current.Clear(true, true);
                                                Navigate(_current, false);
                                            }
                                            MainForm.Completed(qc);
                                        }
                                        )
                                        );
                                    },
                                    (localPath, remotePath) =>
                                    {
                                        NewFileDownloaded(localPath, remotePath);
                                    },
                                    (localPath, remotePath, errorMsg) =>
                                    {
                                        DownloadFailed(localPath, remotePath, errorMsg, qc);
                                    }
                                    );

                        qc.Proceed();
                    }
                }
                else
                {
                    var fi = rshi.Target as RemoteFileInfo;
                    if (fi != null)
                    {
                        IQueueControl qc = MainForm.AddQueueControl();
                        qc.SetCustomText(fi.Name);
                        qc.UpdateStatus(0, 0, "");

                        qc.SetTransmitName(fi.Name, true);

                        qc.Invalidate();
                        string fileName = fi.Name;
                        // The local target is destPath joined with the remote file's name.
                        string localPath = PathEx.Combine(destPath, fileName);
                        try
                        {
                            string tmpPath = _current.Path;
                            qc.Job = RemoteClient.StartDownloadSingleFileJob(fi, destPath, fileName, localPath, fi.FullName, fi.Length,
                                (fileName2, bytesReceived, progress, chunkSize) => qc.UpdateStatus(bytesReceived, progress, fileName),
                                () =>
                                {
                                    // BeginInvoke posts the completion without waiting, unlike the
                                    // folder case above.
                                    this.BeginInvoke(new Action(
                                    () =>
                                    {
                                        if (_current.Path == tmpPath)
                                        {
                                            _current.Clear(true, true);
                                            Navigate(_current, false);
                                        }
                                        MainForm.Completed(qc);
                                    }
                                    ));
                                },
                                (downloadedPath, remotePath) =>
                                {
                                    NewFileDownloaded(downloadedPath, remotePath);
                                },
                                (failedPath, remotePath, errorMsg) =>
                                {
                                    DownloadFailed(failedPath, remotePath, errorMsg, qc);
                                }
                                );
                            qc.Proceed();
                        }
                        catch (IOException exc)
                        {
                            // Only an IOException from starting the job is caught and shown; other
                            // exceptions go to the caller.
                            MessageBox.Show(ResourceLoader.Instance.LoadString("I/OError") + ": " + exc.Message, ResourceLoader.Instance.LoadString("Error"),
                                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the file and folder counts of a remote folder and of every folder below it into the
        /// two counters. Example: a folder with 2 files and 1 subfolder holding 3 files adds 5
        /// files and 1 folder.
        /// </summary>
        private void GetFoldersAndFileCounts(RemoteDirectoryInfo rdi, ref int fileCounts, ref int folderCounts)
        {
            fileCounts += rdi.SubFiles.Count;
            folderCounts += rdi.SubFolders.Count;
            foreach (RemoteDirectoryInfo subRdi in rdi.SubFolders)
            {
                GetFoldersAndFileCounts(subRdi, ref fileCounts, ref folderCounts);
            }
        }

        /// <summary>
        /// Shows the error once per distinct message, logs the local path and marks the queue entry
        /// failed.
        /// </summary>
        private void DownloadFailed(string localPath, string remotePath, string errorMsg, IQueueControl qc)
        {
            showMsgBoxOnUploadDownloadFail(errorMsg);
            Log.Error("Failed|" + localPath);
            qc.SetErrorState(errorMsg);
        }

        /// <summary>
        /// Downloads land on the local side, so only a local view adds a row; in a remote view this
        /// does nothing.
        /// </summary>
        private void NewFileDownloaded(string localPath, string remotePath)
        {
            if (!IsRemote)
            {
                AddNewItemInListViewLocal(localPath, remotePath);
            }
        }

        /// <summary>
        /// One queue entry covers the whole group, labelled with the item count; completion follows
        /// the same relist rule as DownloadSingleItem, and Proceed is awaited off the UI thread.
        /// </summary>
        private async Task DownloadItemGroup(List<IShellItem> list, string destPath)
        {
            if (RemoteClient != null)
            {
                IQueueControl qc = MainForm.AddQueueControl();
                qc.SetCustomText(list.Count.ToString() + " Files");

                qc.SetTransmitName("", true);

                qc.Invalidate();
                string tmpPath = _current.Path;
                qc.Job = RemoteClient.StartDownloadGroupJob(destPath, list,
                                (fileName, bytesReceived, progress) => qc.UpdateStatus(bytesReceived, progress, fileName),
                                () =>
                                {
                                    this.Invoke(
                                                   new Action(
                                                  () =>
                                                  {
                                                      if (_current.Path == tmpPath)

                                                      {
                                                          _current.Clear(true, true);
                                                          Navigate(_current, false);
                                                      }
                                                      MainForm.Completed(qc);
                                                  }
                                                  )
                                                   );
                                },
                                (localPath, remotePath) =>
                                {
                                    NewFileDownloaded(localPath, remotePath);
                                },
                                (localPath, remotePath, errorMsg) =>
                                {
                                    DownloadFailed(localPath, remotePath, errorMsg, qc);
                                }
                                );
                await qc.Proceed().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Uploads one local folder or file into destPath. A folder is scanned first for its files
        /// and total size, and its job relists the view once, on the first progress report, if it
        /// still shows the starting folder, so the new remote folder shows early. A file's job does
        /// no relisting; its row comes from NewFileUploaded. Errors mark the queue entry failed.
        /// </summary>
        private async Task UploadSingleItem(LocalShellItem shi, string destPath)
        {

            if (RemoteClient != null)
            {
                DirectoryInfo di = new DirectoryInfo(shi.Path);
                if (di.Exists)
                {
                    var files = new List<FileInfo>();
                    int folderCounts = 0;
                    int fileCounts = 0;
                    // Collects every file under the folder and counts files and folders;
                    // folderSize, the sum of their lengths, is handed to the job.
                    FileFolderUtils.PopulateWithFiles(di, files, ref fileCounts, ref folderCounts);
                    long folderSize = files.Sum(x => x.Length);

                    string foldersInfo = "";
                    if (folderCounts > 0)
                    {
                        foldersInfo = folderCounts.ToString() + " Folder" + (folderCounts > 1 ? "s" : "");
                    }
                    if (fileCounts > 0)
                    {
                        if (foldersInfo != "")
                        {
                            foldersInfo += ", ";
                        }
                        foldersInfo = foldersInfo + fileCounts.ToString() + " File" + (fileCounts > 1 ? "s" : "");
                    }

                    IQueueControl qc = MainForm.AddQueueControl();
                    qc.SetCustomText(di.Name + " Files");

                    qc.SetTransmitName(di.Name, false);

                    qc.UpdateStatus(0, 0, "");
                    qc.Invalidate();
                    string tmpPath = _current.Path;

                    // Read and set inside the progress callback on whatever thread reports
                    // progress, so only the first report triggers a relisting.
                    bool refreshed = false;
                    try
                    {
                        qc.Job = RemoteClient.StartUploadFolderJob(destPath, di, folderSize,
                            (fileName, bytesSent, progress, chunkSize) =>
                            {
                                if (!refreshed)
                                {
                                    refreshed = true;
                                    Invoke(
                                        new Action(() =>
                                        {
                                            if (_current.Path == tmpPath)
                                            {
                                                _current.Clear(true, true);
                                                Navigate(_current, false);
                                            }
                                        }));
                                }
                                qc.UpdateStatus(bytesSent, progress, fileName);
                            },
                            () =>
                            {
                                Invoke(
                                    new Action(() =>
                                    {
                                        // A folder with no files gets its row added here, with the
                                        // remote path built from destPath and the folder name.
                                        if (fileCounts == 0)
                                        {
                                            NewFileUploaded(di.FullName, PathEx.Combine(destPath, di.Name));
                                        }
                                        MainForm.Completed(qc);
                                    }));
                            },
                                    (localPath, remotePath) =>
                                    {
                                        NewFileUploaded(localPath, remotePath);
                                    },
                                    (localPath, remotePath, errorMsg) =>
                                    {
                                        UploadFailed(localPath, remotePath, errorMsg, qc);
                                    }
                                    );

                        await qc.Proceed().ConfigureAwait(false);
                    }
                    catch (Exception exc)
                    {

                        // An exception while starting or running the job is shown on the queue
                        // entry, without a message box.
                        qc.SetErrorState(exc.Message);
                    }
                }
                else
                {
                    FileInfo fi = new FileInfo(shi.Path);
                    if (fi.Exists)
                    {
                        IQueueControl qc = MainForm.AddQueueControl();
                        qc.SetCustomText(fi.Name + " Files");
                        qc.UpdateStatus(0, 0, "");

                        qc.SetTransmitName(fi.Name, false);

                        qc.Invalidate();
                        try
                        {
                            qc.Job = RemoteClient.StartUploadSingleFileJob(fi, destPath,
                                (bytesSent, progress, chunkSize) => qc.UpdateStatus(bytesSent, progress, fi.Name),
                                () =>
                                {
                                    Invoke(
                                        new Action(() =>
                                        {
                                            MainForm.Completed(qc);
                                        }));
                                },
                                    (localPath, remotePath) =>
                                    {
                                        NewFileUploaded(localPath, remotePath);
                                    },
                                    (localPath, remotePath, errorMsg) =>
                                    {
                                        UploadFailed(localPath, remotePath, errorMsg, qc);
                                    }
                                    );
                            await qc.Proceed().ConfigureAwait(false);
                        }
                        catch (Exception exc)
                        {
                            // A failure with the file job goes through UploadFailed, which also
                            // shows a message and tells MainForm.
                            UploadFailed(fi.FullName, destPath, exc.Message, qc);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uploads several items as one queue entry. Besides destPath, the job gets the current
        /// path of the main form's local list view. The first progress report triggers one
        /// relisting if the view still shows the starting folder, and each uploaded item's row
        /// arrives through NewFileUploaded.
        /// </summary>
        private async Task UploadItemGroup(List<IShellItem> list, string destPath)
        {
            if (RemoteClient != null)
            {
                IQueueControl qc = MainForm.AddQueueControl();
                qc.SetCustomText(list.Count.ToString() + " Files");

                qc.SetTransmitName("", false);

                qc.Invalidate();
                string tmpPath = _current.Path;
                bool refreshed = false;
                qc.Job = RemoteClient.StartUploadGroupJob(destPath, MainForm.LocalFileSystemControl1.fsListView1.CurrentShellItem.Path, list,
                                    (fileName, bytesSent, progress) =>
                                    {
                                        if (!refreshed)
                                        {
                                            refreshed = true;
                                            Invoke(
                                                new Action(() =>
                                                {
                                                    if (_current.Path == tmpPath)
                                                    {
                                                        _current.Clear(true, true);
                                                        Navigate(_current, false);
                                                    }
                                                }));
                                        }
                                        qc.UpdateStatus(bytesSent, progress, fileName);
                                    },
                                    () =>
                                    {
                                        Invoke(
                                                    new Action(() =>
                                                    {
                                                        MainForm.Completed(qc);
                                                    }));
                                    },
                                    (localPath, remotePath) =>
                                    {
                                        NewFileUploaded(localPath, remotePath);
                                    },
                                    (localPath, remotePath, errorMsg) =>
                                    {
                                        UploadFailed(localPath, remotePath, errorMsg, qc);
                                    }
                        );
                await qc.Proceed().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Shows the error once per distinct message, marks the queue entry failed and tells
        /// MainForm the job failed.
        /// </summary>
        private void UploadFailed(string localPath, string remotePath, string errorMsg, IQueueControl qc)
        {
            showMsgBoxOnUploadDownloadFail(errorMsg);
            qc.SetErrorState(errorMsg);
            MainForm.JobFailed();
        }

        /// <summary>
        /// Uploads land on the remote side, so only a remote view adds a row; in a local view this
        /// does nothing.
        /// </summary>
        private void NewFileUploaded(string localPath, string remotePath)
        {
            if (IsRemote)
            {
                AddNewItemInListView(localPath, remotePath);
            }
        }

        /// <summary>
        /// Adds a row for a just-uploaded item when it sits directly in the shown folder and no row
        /// with its name exists yet. The row is a RemoteShellItem built from the local file or
        /// folder's facts with the remote path. Called from transfer threads, it re-enters itself
        /// on the UI thread with Invoke, which blocks the caller until done.
        /// </summary>
        private void AddNewItemInListView(string localPath, string remotePath)
        {
            {
                if (InvokeRequired)
                {
                    Invoke(new NewItemUpdate(AddNewItemInListView), new object[2] { localPath, remotePath });
                }
                else
                {
                    Log.Debug(localPath + "|" + remotePath);
                    // The parent of the remote path is compared with _current.Path as plain
                    // strings.
                    if (_current.Path == DirectoryEx.GetParent(remotePath))
                    {
                        // The lookup key is the file name, matching the Name that
                        // createListViewItem sets.
                        bool existing = listView1.Items.ContainsKey(Path.GetFileName(remotePath));
                        if (!existing)
                        {
                            ListViewItem lvi = null;
                            string itemType = "Folder";
                            // A null or no longer existing local path adds no row.
                            if (localPath != null && Directory.Exists(localPath))
                            {
                                DirectoryInfo di = new DirectoryInfo(localPath);

                                RemoteDirectoryInfo rdi = new RemoteDirectoryInfo();
                                rdi.FullName = remotePath;
                                rdi.AccessTime = di.LastAccessTime;
                                rdi.IsFolder = true;
                                rdi.Name = di.Name;
                                RemoteShellItem rshi = new RemoteShellItem(rdi);
                                rshi.ParentItem = _current;
                                itemType = "Folder";
                                lvi = createListViewItem(rshi, itemType, remotePath, di.Name,
                                    IconService.GetSmallFolderIcon(), "",
                                    0, di.LastWriteTime, di.LastWriteTime);
                            }
                            else if (localPath != null && File.Exists(localPath))
                            {
                                FileInfo fi = new FileInfo(localPath);

                                RemoteFileInfo rfi = new RemoteFileInfo();
                                rfi.FullName = remotePath;
                                rfi.AccessTime = fi.LastAccessTime;
                                rfi.IsFolder = false;
                                rfi.Name = fi.Name;
                                rfi.Length = fi.Length;
                                RemoteShellItem rshi = new RemoteShellItem(rfi);
                                itemType = fi.Extension;
                                lvi = createListViewItem(rshi, itemType, remotePath, fi.Name,
                                    IconService.GetSmallIconFromExtension(itemType), SizeFormat.GetSuffix(fi.Length, 1),
                                    fi.Length, fi.LastWriteTime, fi.LastWriteTime);
                            }
                            if (lvi != null)
                            {
                                listView1.Items.Add(lvi);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Local counterpart for downloads; it re-enters through BeginInvoke, so the download
        /// thread does not wait. Example: 'C:\Data\a.txt' is added only while 'C:\Data' is shown,
        /// compared as exact strings, so a trailing separator or different case in _current.Path
        /// keeps the row out.
        /// </summary>
        private void AddNewItemInListViewLocal(string localPath, string remotePath)
        {
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new NewItemUpdate(AddNewItemInListViewLocal), new object[] { localPath, remotePath });
                }
                else
                {
                    Log.Debug(localPath + "|" + remotePath);
                    if (_current.Path == Path.GetDirectoryName(localPath))
                    {
                        bool existing = listView1.Items.ContainsKey(Path.GetFileName(localPath));
                        if (!existing)
                        {
                            ListViewItem lvi = null;
                            string itemType = "Folder";
                            if (Directory.Exists(localPath))
                            {
                                DirectoryInfo di = new DirectoryInfo(localPath);
                                LocalDirectoryInfo ldi = new LocalDirectoryInfo();
                                ldi.FullName = di.FullName;

                                ldi.AccessTime = di.LastAccessTime;
                                ldi.IsFolder = true;
                                ldi.Name = di.Name;
                                LocalShellItem lshi = new LocalShellItem(ldi, _browser);
                                itemType = "Folder";
                                lvi = createListViewItem(lshi, itemType, localPath, di.Name,
                                    IconService.GetSmallFolderIcon(), "",
                                    0, di.LastWriteTime, di.LastWriteTime);
                            }
                            else if (File.Exists(localPath))
                            {
                                FileInfo fi = new FileInfo(localPath);

                                LocalFileInfo lfi = new LocalFileInfo();
                                lfi.FullName = fi.FullName;
                                lfi.AccessTime = fi.LastAccessTime;
                                lfi.LastWriteTime = fi.LastWriteTime;
                                lfi.IsFolder = false;
                                lfi.Name = fi.Name;

                                LocalShellItem lshi = new LocalShellItem(lfi, _browser);
                                itemType = fi.Extension;
                                lvi = createListViewItem(lshi, itemType, localPath, fi.Name,
                                    IconService.GetSmallIconFromExtension(itemType), SizeFormat.GetSuffix(fi.Length, 1),
                                    fi.Length, fi.LastWriteTime, fi.LastWriteTime);
                            }
                            if (lvi != null)
                            {
                                listView1.Items.Add(lvi);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Downloads remote paths given as one ';'-separated string into targetFile, the local
        /// destination folder. Several paths each fetch a listing and go as one group job; a single
        /// path downloads the folder itself or, when the listing is not a folder, its first
        /// SubFiles entry. Failures are logged, not thrown. Example: 'a;b' gives two items and one
        /// group job.
        /// </summary>
        public async Task DownloadItems(string sourceFile, string targetFile)
        {
            try
            {
                // An empty string still splits into one empty path.
                string[] paths = sourceFile.Split(';');
                if (paths.Length > 1)
                {
                    List<IShellItem> listShellItem = new List<IShellItem>();
                    foreach (string path in paths)
                    {
                        var dirInfo = await RemoteClient.GetRemoteDirInfoAsync(path, false,
                            false, false, cancelToken).ConfigureAwait(false);
                        if (dirInfo == null)
                        {
                            throw new Exception(ResourceLoader.Instance.LoadString("FaileToStartDownload"));
                        }
                        var rshi = new RemoteShellItem(dirInfo);
                        listShellItem.Add(rshi);
                    }
                    await DownloadItemGroup(listShellItem, targetFile);
                    return;
                }
                var dir = await RemoteClient.GetRemoteDirInfoAsync(paths[0], false, false, false, cancelToken);
                if (dir != null)
                {
                    RemoteItemInfo itemInfo;
                    if (dir.IsFolder)
                    {
                        itemInfo = dir;
                    }
                    else
                    {
                        // For a file path the listing is expected to carry that file as its first
                        // SubFiles entry.
                        itemInfo = dir.SubFiles[0];
                    }
                    RemoteShellItem rshi = new RemoteShellItem(itemInfo);
                    await DownloadSingleItem(rshi, targetFile).ConfigureAwait(false);
                    return;
                }
                throw new Exception(ResourceLoader.Instance.LoadString("FaileToStartDownload"));
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
        }

        private void listView1_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// Draws each sub-item's text in a 12-pixel semibold font and gray, inset 10 pixels from
        /// the left and 5 from the top, in a box 10 pixels narrower and shorter than the cell.
        /// Exceptions are logged so a paint failure stays inside the handler.
        /// </summary>
        private void listView1_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            try
            {
                using (StringFormat sf = new StringFormat())
                {
                    // Store the column text alignment, letting it default
                    // to Left if it has not been set to Center or Right.
                    switch (e.Header.TextAlign)
                    {
                        case HorizontalAlignment.Right:
                            sf.Alignment = StringAlignment.Far;
                            break;
                        case HorizontalAlignment.Center:
                            sf.Alignment = StringAlignment.Center;
                            break;
                    }

                    using (Font headerFont = 
                        new Font("Segoe UI Semibold", 
                                 12,
                        FontStyle.Regular, GraphicsUnit.Pixel))
                    using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(107, 113, 120)))
                    {
                        e.Graphics.DrawString(e.SubItem.Text,
                            headerFont, textBrush,
                            new RectangleF(
                            e.Bounds.X + 10, // x
                            e.Bounds.Y + 5,  // y
                            e.Bounds.Width - 10, // width
                            e.Bounds.Height - 10),
                            StringFormat.GenericDefault);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Paints each header: a light fill, a 2-pixel border, and bold 9-point text in the list's
        /// font family inset 5 pixels, aligned by the column's TextAlign and left by default.
        /// </summary>
        private void listView1_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            try
            {
                using (StringFormat sf = new StringFormat())
                {
                    // Store the column text alignment, letting it default
                    // to Left if it has not been set to Center or Right.
                    switch (e.Header.TextAlign)
                    {
                        case HorizontalAlignment.Right:
                            sf.Alignment = StringAlignment.Far;
                            break;
                        case HorizontalAlignment.Center:
                            sf.Alignment = StringAlignment.Center;
                            break;
                    }
                    // Draw the standard header background.
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(232, 237, 240)))
                    {
                        e.Graphics.FillRectangle(brush, e.Bounds);
                    }

                    using (Pen pen = new Pen(Color.FromArgb(203, 209, 213), 2))
                    {
                        e.Graphics.DrawRectangle(pen, e.Bounds);
                    }

                    // Draw the header text.
                    using (Font headerFont = new Font(listView1.Font.Name, 9, FontStyle.Bold))
                    using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(107, 113, 120)))
                    {
                        e.Graphics.DrawString(e.Header.Text,
                            headerFont, textBrush,
                            new RectangleF(
                            e.Bounds.X + 5, // x
                            e.Bounds.Y + 5,  // y
                            e.Bounds.Width - 10, // width
                            e.Bounds.Height - 10),
                            sf);
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Invalidates the list after a width change so the owner-drawn cells repaint at their new
        /// size.
        /// </summary>
        private void listView1_ColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
        {
            try
            {
                listView1.Invalidate();
            }
            catch(Exception ex)
            {
                Log.Error(ex);
            }

        }
        /// <summary>
        /// On width changes only, stretches the last column to fill what the other columns leave,
        /// deferred through BeginInvoke until the resize has settled. Example: client width 600
        /// with columns of 250 and 120 gives the last column 230; if the others exceed the width it
        /// gets 0.
        /// </summary>
        private void listView1_Resize(object sender, EventArgs e)
        {
            if (listView1.Width != _previousWidth)
            {
                _previousWidth = listView1.Width;
                try
                {
                    this.BeginInvoke(new Action(() =>
                   {
                       ListView lv = (ListView)sender;
                       int totWidth = 0;
                       for (int i = 0; i < lv.Columns.Count - 1; i++)
                           totWidth += lv.Columns[i].Width;
                       totWidth = Math.Max(0, lv.ClientSize.Width - totWidth);
                       lv.Columns[lv.Columns.Count - 1].Width = totWidth;
                   }
                    ));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Selection stays highlighted only while the list has focus.
        /// </summary>
        private void listView1_Leave(object sender, EventArgs e)
        {
            listView1.HideSelection = true;
        }

        private void listView1_Enter(object sender, EventArgs e)
        {
            listView1.HideSelection = false;
        }

        /// <summary>
        /// Returns the edited label trimmed and without trailing dots, e.g. ' report.. ' becomes
        /// 'report'. When dots were removed the edit is cancelled, so the row keeps its old text
        /// while the caller uses the cleaned name; a name made only of dots becomes empty and
        /// reopens the editor. A null Label makes Trim throw, the empty catch swallows that, and
        /// null is returned.
        /// </summary>
        private string removeDotsFromLabelEnd(LabelEditEventArgs e)
        {
            string newName = e.Label;
            try
            {
                newName = newName.Trim();
                if (!string.IsNullOrEmpty(newName) && newName.EndsWith("."))
                {
                    while (newName.EndsWith(".") && newName.Length >= 1)
                    {
                        newName = newName.Substring(0, newName.Length - 1);
                    }
                    e.CancelEdit = true;
                    if (string.IsNullOrWhiteSpace(newName))
                    {
                        StartRename();
                    }
                }
            }
            catch (Exception)
            {

            }
            return newName;
        }
        /// <summary>
        /// Last width seen by listView1_Resize; it starts at 0, so the first resize always runs.
        /// </summary>
        private int _previousWidth;
        /// <summary>
        /// Last failure message shown; it is never reset, so the same text in a later job is not
        /// shown again.
        /// </summary>
        private string exceptionMsg = string.Empty;

        /// <summary>
        /// Shows a warning box unless the message equals the last one shown. Example: ten failures
        /// with one message give one box; a different message shows a box and becomes the new last
        /// message.
        /// </summary>
        private void showMsgBoxOnUploadDownloadFail(string errmsg)
        {
            try
            {
                if (!string.Equals(errmsg, exceptionMsg))
                {
                    exceptionMsg = errmsg;
                    MessageBox.Show(errmsg, "CalvaBex Performance", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception)
            {

            }
        }

        private System.ComponentModel.IContainer components = null;
        private MyListView listView1;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private MyPanel panel1;
        private System.Windows.Forms.Label selectionLabel;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        internal System.Windows.Forms.ToolStripMenuItem uploadOrDownloadToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem createFolderToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem renameToolStripMenuItem;
        private System.Windows.Forms.Label selectionSizeLabel;
        private MyPanel panel2;

        /// <summary>
        /// Disposing the designer container also disposes the context menu and image list
        /// registered in it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls: panel2 holds the details-mode list with three columns, the context
        /// menu and the image list, and panel1 holds the two labels. OwnerDraw is on, so cells and
        /// headers go through the draw handlers, and texts and layout come from the resource file.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FSListView));
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.uploadOrDownloadToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.createFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.renameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.panel2 = new MyPanel();
            this.listView1 = new MyListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.panel1 = new MyPanel();
            this.selectionSizeLabel = new System.Windows.Forms.Label();
            this.selectionLabel = new System.Windows.Forms.Label();
            this.contextMenuStrip1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.uploadOrDownloadToolStripMenuItem,
            this.createFolderToolStripMenuItem,
            this.deleteToolStripMenuItem,
            this.renameToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
            this.contextMenuStrip1.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.contextMenuStrip1_ItemClicked);
            // 
            // uploadOrDownloadToolStripMenuItem
            // 
            resources.ApplyResources(this.uploadOrDownloadToolStripMenuItem, "uploadOrDownloadToolStripMenuItem");
            this.uploadOrDownloadToolStripMenuItem.Name = "uploadOrDownloadToolStripMenuItem";
            this.uploadOrDownloadToolStripMenuItem.Click += new System.EventHandler(this.uploadOrDownloadToolStripMenuItem_Click);
            // 
            // createFolderToolStripMenuItem
            // 
            resources.ApplyResources(this.createFolderToolStripMenuItem, "createFolderToolStripMenuItem");
            this.createFolderToolStripMenuItem.Name = "createFolderToolStripMenuItem";
            this.createFolderToolStripMenuItem.Click += new System.EventHandler(this.createFolderToolStripMenuItem_Click);
            // 
            // deleteToolStripMenuItem
            // 
            resources.ApplyResources(this.deleteToolStripMenuItem, "deleteToolStripMenuItem");
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.Click += new System.EventHandler(this.deleteToolStripMenuItem_Click);
            // 
            // renameToolStripMenuItem
            // 
            resources.ApplyResources(this.renameToolStripMenuItem, "renameToolStripMenuItem");
            this.renameToolStripMenuItem.Name = "renameToolStripMenuItem";
            this.renameToolStripMenuItem.Click += new System.EventHandler(this.renameToolStripMenuItem_Click);
            // 
            // imageList1
            // 
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            resources.ApplyResources(this.imageList1, "imageList1");
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // panel2
            // 
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.BackColor = System.Drawing.Color.FromArgb(251, 252, 253);
            this.panel2.Controls.Add(this.listView1);
            this.panel2.Name = "panel2";
            // 
            // listView1
            // 
            this.listView1.BackColor = System.Drawing.Color.FromArgb(251, 252, 253);
            this.listView1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader4});
            this.listView1.ContextMenuStrip = this.contextMenuStrip1;
            resources.ApplyResources(this.listView1, "listView1");
            this.listView1.ForeColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.listView1.FullRowSelect = true;
            this.listView1.HideSelection = false;
            this.listView1.Name = "listView1";
            this.listView1.OwnerDraw = true;
            this.listView1.ShowGroups = false;
            this.listView1.ShowItemToolTips = true;
            this.listView1.SmallImageList = this.imageList1;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.ColumnWidthChanged += new System.Windows.Forms.ColumnWidthChangedEventHandler(this.listView1_ColumnWidthChanged);
            this.listView1.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.listView1_DrawColumnHeader);
            this.listView1.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.listView1_DrawItem);
            this.listView1.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.listView1_DrawSubItem);
            this.listView1.Enter += new System.EventHandler(this.listView1_Enter);
            this.listView1.Leave += new System.EventHandler(this.listView1_Leave);
            this.listView1.Resize += new System.EventHandler(this.listView1_Resize);
            // 
            // columnHeader1
            // 
            resources.ApplyResources(this.columnHeader1, "columnHeader1");
            // 
            // columnHeader2
            // 
            resources.ApplyResources(this.columnHeader2, "columnHeader2");
            // 
            // columnHeader4
            // 
            resources.ApplyResources(this.columnHeader4, "columnHeader4");
            // 
            // panel1
            // 
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.Controls.Add(this.selectionSizeLabel);
            this.panel1.Controls.Add(this.selectionLabel);
            this.panel1.Name = "panel1";
            // 
            // selectionSizeLabel
            // 
            resources.ApplyResources(this.selectionSizeLabel, "selectionSizeLabel");
            this.selectionSizeLabel.Name = "selectionSizeLabel";
            // 
            // selectionLabel
            // 
            this.selectionLabel.BackColor = System.Drawing.Color.FromArgb(251, 252, 253);
            resources.ApplyResources(this.selectionLabel, "selectionLabel");
            this.selectionLabel.ForeColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.selectionLabel.Name = "selectionLabel";
            // 
            // FSListView
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(251, 252, 253);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.ForeColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.Name = "FSListView";
            this.contextMenuStrip1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
