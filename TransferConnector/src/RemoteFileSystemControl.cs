/*
 * Lets the user browse a remote machine's file system through a TransferClient, keeping an address
 * combo box (navAddressBox) and a file list view (fsListView1) in step. InitTransferClient must
 * run first: it stores the client, fetches the top-level listing, fills the combo with that
 * listing and its subfolders, and navigates to the saved path or to the home entry. After that,
 * navigation flows both ways. Picking a combo entry drives the list view, and the list view's
 * Navigated event selects or inserts the matching combo entry while the combo's change handler is
 * detached. Selection changes re-evaluate the download and delete buttons here and in the host's
 * local control, and download requests go out through OnReceive.
 */
using Communications.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TransferConnector.Communications;
using TransferConnector.Interfaces;
using TransferConnector.RemoteModel;
using TransferConnector.Utils;

namespace TransferConnector.Controls
{
    public class RemoteFileSystemControl : UserControl
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger
                                                (MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by InitTransferClient and passed on to the list view; while it is null, Disconnect
        /// does nothing.
        /// </summary>
        private TransferClient remoteClient;
        /// <summary>
        /// Host form giving access to the local-side control; most uses check it for null first.
        /// </summary>
        public IParentForm MainForm;
        /// <summary>
        /// Only its DesktopItem is used, as the icon source for the remote root entry.
        /// </summary>
        private LocalFileSystemBrowser localBrowser = new LocalFileSystemBrowser();
        /// <summary>
        /// Entry selected by the home button: the root item, replaced by a root subfolder flagged
        /// IsMyComp if there is one (the last such one, since the loop keeps overwriting it).
        /// </summary>
        private IShellItem homeItem;

        /// <summary>
        /// Path currently shown, seeded from InitTransferClient and overwritten on every combo
        /// selection and list navigation; read through MraPath.
        /// </summary>
        string _mraPath;

        /// <summary>
        /// True until the first NavigateEnd; it chooses between the centred spinner and the wait
        /// cursor.
        /// </summary>
        private bool firstNavigation = true;

        private IContainer components;
        private ToolStrip toolStrip1;
        private ToolStripButton homeButton;
        private ToolStripButton backButton;
        private ToolStripButton levelUpButton;
        private FolderBrowserCombobox navAddressBox;
        private MyPanel panel1;
        private Button downloadButton;
        public FSListView fsListView1;
        private ToolStrip toolStrip2;
        private ToolStripButton newFolderButton;
        private ToolStripButton deleteButton;
        private ImageList imageList1;
        private ToolTip toolTip1;
        private LoadingCircle loadingCircle1;
        private ImageList imageList2;
        private ToolStripButton refreshViewButton;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripSeparator toolStripSeparator4;

        /// <summary>
        /// Raised by the download button and by the list view's upload-or-download command;
        /// subscribers perform the actual transfer.
        /// </summary>
        public event Action OnReceive;

        /// <summary>
        /// The loading-circle values set here run after InitializeComponent, so they replace the
        /// designer's radius 11/5, 12 spokes and thickness 2.
        /// </summary>
        public RemoteFileSystemControl()
        {
            InitializeComponent();

            // Overrides the designer's IsRemote = false.
            fsListView1.IsRemote = true;
            navAddressBox.SelectedIndexChanged += NavAddressBox_SelectedIndexChanged;
            navAddressBox.KeyDown += navAddressBox_KeyDown;
            fsListView1.NavigateStart += NavigateStart;
            fsListView1.NavigateEnd += FsListView1_NavigateEnd;
            fsListView1.Navigated += FsListView1_Navigated;
            fsListView1.OnRenameFolder += OnRenamingFolder;
            fsListView1.SelectionChanged += FsListView1_SelectionChanged;
            fsListView1.UploadOrDownloadClick += FsListView1_UploadOrDownloadClick;
            loadingCircle1.Visible = false;
            loadingCircle1.OuterCircleRadius = 15;
            loadingCircle1.InnerCircleRadius = 7;
            loadingCircle1.NumberSpoke = 10;
            loadingCircle1.SpokeThickness = 3;
        }

        public string MraPath => _mraPath;

        /// <summary>
        /// Shortcuts reuse the toolbar buttons through PerformClick, so they go through the same
        /// click handlers; the key is still handed to base processing afterwards.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            try
            {
                switch (keyData)
                {
                    case Keys.Control | Keys.Up:
                        levelUpButton.PerformClick();
                        break;
                    case Keys.Alt | Keys.Back:
                        backButton.PerformClick();
                        break;
                    case Keys.Control | Keys.Back:
                        homeButton.PerformClick();
                        break;
                    case Keys.Control | Keys.F5:
                        refreshViewButton.PerformClick();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The first navigation centres the spinner, e.g. a control 400 wide with a 40-wide circle
        /// gives Left = 180; later navigations only show the wait cursor. FsListView1_NavigateEnd
        /// undoes whichever one was used.
        /// </summary>
        internal void NavigateStart()
        {
            if (firstNavigation)
            {
                loadingCircle1.Left = (Width - loadingCircle1.Width) / 2;
                loadingCircle1.Top = (Height - loadingCircle1.Height) / 2;
                loadingCircle1.Visible = true;
                loadingCircle1.Active = true;
            }
            else
            {
                Cursor = Cursors.WaitCursor;
            }
        }

        /// <summary>
        /// Drops the combo entry whose path matches the renamed folder, ignoring case, so the old
        /// name is not offered again; any exception is swallowed without logging.
        /// </summary>
        private void OnRenamingFolder(string folderpath)
        {
            try
            {
                var comboItem = navAddressBox.Items.Cast<BrowserComboItem>().FirstOrDefault(x => x.ShellItem.Path.ToUpper() == folderpath.ToUpper());
                if (comboItem != null)
                {
                    navAddressBox.Items.Remove(comboItem);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Clearing firstNavigation here makes the spinner appear for only one navigation.
        /// </summary>
        private void FsListView1_NavigateEnd()
        {
            if (firstNavigation)
            {
                firstNavigation = false;
                loadingCircle1.Visible = false;
                loadingCircle1.Active = false;
            }
            else
            {
                Cursor = Cursors.Default;
            }
        }

        private void FsListView1_UploadOrDownloadClick()
        {
            OnReceive?.Invoke();
        }

        /// <summary>
        /// Re-evaluates this control's buttons and asks the host's local control to re-evaluate its
        /// own as well.
        /// </summary>
        private void FsListView1_SelectionChanged(IList<IShellItem> lst)
        {
            RefreshSelectionOptions();

            if (MainForm != null)
            {
                MainForm.LocalFileSystemControl1.RefreshSelectionOptions();
            }
        }


        /// <summary>
        /// Can be called from any thread; off the UI thread it re-invokes itself through Invoke and
        /// returns. Only selected rows whose Tag is an IShellItem count. Example: a single selected
        /// disk makes All true, so download and delete are disabled; a disk plus a file enables
        /// both.
        /// </summary>
        public void RefreshSelectionOptions()
        {
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => { RefreshSelectionOptions(); }));
                    return;
                }

                var selection = fsListView1.GetSelectedItems();
                var selectedItems = new List<IShellItem>();
                foreach (var item in selection)
                {
                    var shi = item.Tag as IShellItem;
                    if (shi != null)
                    {
                        selectedItems.Add(shi);
                    }
                }

                // The "== false" test treats a null MainForm or a null local current item as
                // false, so download stays disabled unless the local side is in a folder that is
                // not the PC item.
                downloadButton.Enabled = fsListView1.uploadOrDownloadToolStripMenuItem.Enabled =
                    selectedItems.Count > 0 && !selectedItems.All(x => x.IsDisk || x.IsSystemFolder || x.IsPC || MainForm.AlreadyInUse(x.Path, true))
                        && MainForm?.LocalFileSystemControl1.fsListView1.CurrentShellItem?.IsPC == false;

                deleteButton.Enabled =
                    selectedItems.Count > 0 && !selectedItems.All(x => x.IsDisk || x.IsSystemFolder);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// With isTransferThroughCommand set, only the client is attached: no listing is fetched
        /// and no navigation happens. Every failure, including the thrown "FailedToNavigate", ends
        /// in the catch at the bottom and is only logged, so callers never see an exception.
        /// </summary>
        public async Task InitTransferClient(TransferClient client, string mraPath, bool isTransferThroughCommand = false)
        {
            _mraPath = mraPath;

            try
            {
                remoteClient = client;

                if (remoteClient != null)
                {
                    fsListView1.RemoteClient = remoteClient;

                    if (!isTransferThroughCommand)
                    {

                        using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                        // The token cancels this first request after 30 seconds; the listing it
                        // returns becomes the combo's indent-0 entry.
                        var root = await remoteClient.GetRemoteDirInfoAsync("", false, false, true, cts.Token);
                        if (root != null)
                        {
                            var navItem = new RemoteShellItem(root);
                            // The remote root borrows the local desktop icon.
                            navItem.Icon = localBrowser.DesktopItem.Icon;
                            navAddressBox.Items.Add(new BrowserComboItem(navItem, 0));
                            homeItem = navItem;
                            Icon diskIcon = null, myCompIcon = null;
                            var folderIcon = IconService.GetSmallFolderIcon();
                            localBrowser.DesktopItem.Expand(false, true);
                            myCompIcon = navItem.Icon;
                            // Expanding fills SubFolders so the first disk found there can supply
                            // the shared disk icon.
                            navItem.Expand(false, true);
                            foreach (var item in navItem.SubFolders)
                            {
                                if (item.IsDisk)
                                {
                                    diskIcon = item.Icon;
                                    break;
                                }
                            }
                            // myCompIcon was taken from navItem.Icon, so the first two entries are
                            // the same icon. diskIcon stays null when the root has no disk
                            // subfolder.
                            fsListView1.CachedIcons = new Icon[] { navItem.Icon, myCompIcon, diskIcon, folderIcon };

                            // Each top-level subfolder is added at indent 1. It uses the
                            // server-sent base64 icon when one is present, otherwise a fallback by
                            // kind (computer, disk, folder).
                            foreach (var subitem in root.SubFolders)
                            {
                                var subNavItem = new RemoteShellItem(subitem);
                                subNavItem.ParentItem = navItem;
                                if (subitem.IsMyComp)
                                {
                                    homeItem = subNavItem;
                                }
                                if (subitem.Icon == null)
                                {
                                    subNavItem.Icon = subitem.IsMyComp ? myCompIcon : (subitem.IsDisk ? diskIcon : folderIcon);
                                }
                                else
                                {
                                    subNavItem.Icon = IconConvert.FromBase64(subitem.Icon);
                                }
                                navAddressBox.Items.Add(new BrowserComboItem(subNavItem, 1));
                            }

                        }
                        else
                        {
                            throw new Exception(ResourceLoader.Instance.LoadString("FailedToNavigate"));
                        }

                        // Falls back to the home entry when no path was saved or the server
                        // returns null for it; this second request is not given a timeout.
                        if (string.IsNullOrWhiteSpace(mraPath) ||
                            (await client.GetRemoteDirInfoAsync(mraPath, false, false, false, CancellationToken.None)) == null)
                        {
                            homeButton_Click(null, EventArgs.Empty);
                        }
                        else
                        {
                            string pathItem = "";
                            RemoteShellItem currentItem = null;
                            RemoteShellItem parentItem = null;
                            char separator = Path.DirectorySeparatorChar;

                            // A leading '/' selects slash-separated parsing; any other path uses
                            // the local platform separator.
                            if (mraPath.StartsWith("/"))////Linux
                            {
                                separator = '/';
                            }

                            // Builds cumulative paths segment by segment. With '\' as separator,
                            // "C:\Data\Logs" yields "C:\", "C:\Data", "C:\Data\Logs". With
                            // "/home/u", the empty first segment is skipped, giving "/home" then
                            // "/home/u".
                            var segments = mraPath.Split(separator);
                            // Detached so that the selection changes made by setComboItem don't
                            // navigate once per segment; a single Navigate follows the loop.
                            navAddressBox.SelectedIndexChanged -= NavAddressBox_SelectedIndexChanged;

                            for (int i = 0; i < segments.Length; i++)
                            {
                                var item = segments[i];

                                if (!string.IsNullOrEmpty(item))
                                {
                                    if (pathItem == "" && separator != '/')
                                    {
                                        pathItem = item + separator;
                                    }
                                    else
                                    {
                                        pathItem = pathItem.TrimEnd(separator) + separator + item;
                                    }

                                    RemoteDirectoryInfo info = new RemoteDirectoryInfo()
                                    {
                                        Name = item,
                                        FullName = pathItem,
                                        IsFolder = true,
                                        IsFile = false
                                    };
                                    currentItem = new RemoteShellItem(info);
                                    currentItem.ParentItem = parentItem;
                                    parentItem = currentItem;
                                    currentItem.Icon = IconService.GetSmallFolderIcon();
                                    // Only the final segment is marked for selection; the earlier
                                    // ones are just inserted as ancestors.
                                    setComboItem(mraPath, currentItem, i == segments.Length - 1);

                                }

                            }

                            navAddressBox.SelectedIndexChanged += NavAddressBox_SelectedIndexChanged;

                            // Navigates to whatever entry the loop left selected.
                            var shellItem = ((BrowserComboItem)navAddressBox.SelectedItem).ShellItem;
                            fsListView1.Navigate(shellItem, true);
                            RefreshButtonState(shellItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }

        }

        /// <summary>
        /// Runs only while attached; the batch updates in InitTransferClient, FsListView1_Navigated
        /// and navAddressBox_KeyDown detach it around their changes.
        /// </summary>
        private void NavAddressBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if(navAddressBox.SelectedItem != null)
                {
                    var shellItem = ((BrowserComboItem)navAddressBox.SelectedItem).ShellItem;
                    _mraPath = shellItem.Path;
                    fsListView1.Navigate(shellItem, true);
                    RefreshButtonState(shellItem);
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Syncs the combo to the folder the list view moved to, with the change handler detached
        /// so that selecting the entry does not navigate a second time.
        /// </summary>
        private void FsListView1_Navigated(IShellItem obj)
        {
            try
            {
                _mraPath = obj.Path;
                navAddressBox.SelectedIndexChanged -= NavAddressBox_SelectedIndexChanged;
                setComboItem(obj.Path, obj, true);
                navAddressBox.SelectedIndexChanged += NavAddressBox_SelectedIndexChanged;
                RefreshButtonState(obj);

                MainForm?.LocalFileSystemControl1.RefreshSelectionOptions();
                RefreshSelectionOptions();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Back needs history, level-up is disabled at the desktop item, and new-folder and home
        /// are disabled at the PC item.
        /// </summary>
        private void RefreshButtonState(IShellItem obj)
        {
            try
            {
                backButton.Enabled = fsListView1._history.Count > 0;
                levelUpButton.Enabled = !obj.IsDesktop;
                newFolderButton.Enabled = !obj.IsPC;
                homeButton.Enabled = !obj.IsPC;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Selects an existing entry, or inserts navItem under its nearest ancestor already in the
        /// combo. When navItem is given, its exact, case-sensitive path match replaces the
        /// case-insensitive match on path. If no ancestor is found, nothing is added or selected.
        /// </summary>
        private void setComboItem(string path, IShellItem navItem, bool selected = true)
        {
            try
            {
                // Snapshot of the count before insertion; a single insertion per call keeps it
                // valid because the loops break right after inserting.
                var pathItems = (navAddressBox.Items.Cast<BrowserComboItem>().Select(x => x.ShellItem)).ToList();

                var match = navAddressBox.Items.Cast<BrowserComboItem>().FirstOrDefault(x => x.ShellItem.Path.ToUpper() == path.ToUpper());

                if (navItem != null)
                {
                    match = navAddressBox.Items.Cast<BrowserComboItem>().FirstOrDefault(x => x.ShellItem.Path == navItem.Path);
                }

                if (match != null)
                {
                    navAddressBox.SelectedItem = match;
                }
                else
                {
                    // Collects every prefix that ends before a separator, then reverses them so
                    // the nearest parent is tried first. Example: "C:\A\B" gives "C:" and "C:\A",
                    // tried as "C:\A" then "C:".
                    List<string> paths = new List<string>();
                    int separatorIndex = path.IndexOfAny(new[] { '\\', '/' });
                    while (separatorIndex >= 0)
                    {
                        paths.Add(path.Substring(0, separatorIndex));
                        // Stops when the separator is the last character, since nothing follows
                        // it.
                        if (separatorIndex + 1 >= path.Length)
                            break;
                        separatorIndex = path.IndexOfAny(new[] { '\\', '/' }, separatorIndex + 1);
                    }
                    paths.Reverse();




                    foreach (string parentPath in paths)
                    {
                        var found = false;

                        for (int i = 0; i < pathItems.Count; i++)
                        {
                            var comboItem = (BrowserComboItem)navAddressBox.Items[i];
                            var indent = comboItem.Indent;
                            var item = comboItem.ShellItem;
                            var serverPath = item.Path;
                            // PC entries are never used as insertion anchors.
                            if (!item.IsPC)
                            {
                                // An entry counts as the parent whether its path ends in '\', '/'
                                // or no separator, compared without case.
                                if (parentPath.ToUpper() == serverPath.ToUpper() || parentPath.ToUpper() + "\\" == serverPath.ToUpper()
                                       || parentPath.ToUpper() + "/" == serverPath.ToUpper())
                                {
                                    found = true;

                                    // With no navItem, the found parent's own shell item is
                                    // inserted again one level deeper.
                                    var ci = new BrowserComboItem(navItem ?? item, indent + 1);
                                    navAddressBox.Items.Insert(i + 1, ci);

                                    if (selected)
                                    {
                                        navAddressBox.SelectedItem = ci;
                                    }


                                    break;
                                }
                            }
                        }
                        if (found)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }

        }

        private void RefreshView(object sender, EventArgs e)
        {
            try
            {
                fsListView1.RefreshView();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// The selection is captured before deletion because deletion changes the list. Afterwards,
        /// combo entries with the same paths are removed so the address box no longer offers them.
        /// </summary>
        private async void removeButton_Click(object sender, EventArgs e)
        {
            try
            {
                var lst = fsListView1.GetSelectedItems();
                await fsListView1.DeleteSelectedItemAsync();


                foreach (var item in lst)
                {
                    var shi = item.Tag as IShellItem;
                    if (shi != null)
                    {
                        var comboItem = navAddressBox.Items.Cast<BrowserComboItem>().FirstOrDefault(x => x.ShellItem.Path.ToUpper() == shi.Path.ToUpper());
                        if (comboItem != null)
                        {
                            navAddressBox.Items.Remove(comboItem);
                        }
                    }
                }
                RefreshSelectionOptions();
                if (MainForm != null)
                {
                    MainForm.LocalFileSystemControl1.RefreshSelectionOptions();
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Does nothing when the list view has no current folder.
        /// </summary>
        private void createFolderButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (fsListView1.CurrentShellItem != null)
                {
                    fsListView1.CreateFolder(fsListView1.CurrentShellItem.Path);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// The button stays disabled until the next RefreshSelectionOptions re-evaluates it.
        /// </summary>
        private void downloadButton_Click(object sender, EventArgs e)
        {
            try
            {
                downloadButton.Enabled = false;
                OnReceive?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Matches homeItem by reference; selecting the entry fires
        /// NavAddressBox_SelectedIndexChanged, which performs the navigation. InitTransferClient
        /// also calls this with a null sender.
        /// </summary>
        private void homeButton_Click(object sender, EventArgs e)
        {
            try
            {
                foreach (var item in navAddressBox.Items)
                {
                    if ((item as BrowserComboItem).ShellItem == homeItem)
                    {
                        navAddressBox.SelectedItem = item;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// The list view keeps the history; RefreshButtonState enables this button only when that
        /// history is non-empty.
        /// </summary>
        private void backButton_Click(object sender, EventArgs e)
        {
            try
            {
                fsListView1.GoBack();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        private void levelUpButton_Click(object sender, EventArgs e)
        {
            try
            {
                fsListView1.GoUp();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Draws a silver border inset within the clip rectangle: shifted 1 px right, 3 px narrower
        /// and 2 px shorter.
        /// </summary>
        private void toolStrip1_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                using (Pen p = new Pen(Color.Silver))
                    e.Graphics.DrawRectangle(p, new Rectangle(e.ClipRectangle.X + 1, e.ClipRectangle.Y, e.ClipRectangle.Width - 3, e.ClipRectangle.Height - 2));
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// ConfigureAwait(false) lets the continuation run off the UI thread; failures are logged,
        /// not rethrown.
        /// </summary>
        public async Task Disconnect(bool closeHost)
        {
            try
            {
                if (remoteClient != null)
                {
                    await remoteClient.Disconnect(closeHost, CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }

        }

        /// <summary>
        /// There is no await, so the call runs synchronously, and exceptions it throws are logged
        /// here rather than reaching the caller.
        /// </summary>
        public async void UploadItems(List<ListViewItem> items)
        {
            try
            {
                fsListView1.UploadItems(items);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }

        }

        /// <summary>
        /// Gives the address box the strip's width minus 116 pixels, which are left for the buttons
        /// and separators placed before it.
        /// </summary>
        private void toolStrip1_Resize(object sender, EventArgs e)
        {
            try
            {
                navAddressBox.Width = toolStrip1.Width - 116;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        private void fsListView1_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// On Enter, turns the typed address into chained combo entries and navigates to its last
        /// folder. Example: "/srv/data" becomes "/srv/data/" and splits into "", "srv", "data", "".
        /// The non-empty segments build "/srv" and "/srv/data", and index Length-2 ("data") is the
        /// one selected.
        /// </summary>
        private void navAddressBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Enter)
                {
                    char separator = Path.DirectorySeparatorChar;

                    if (navAddressBox.Text.StartsWith("/"))//Linux path
                    {
                        separator = '/';
                    }

                    // Ensures a trailing separator, so the split always ends with an empty element
                    // that the loop skips; the typed folder is the element before it.
                    if (!navAddressBox.Text.EndsWith(separator.ToString()))
                    {
                        navAddressBox.Text += separator.ToString();
                    }

                    // Stops the combo from also handling the Enter key itself.
                    e.Handled = true;
                    string pathItem = "";
                    RemoteShellItem currentItem = null;
                    RemoteShellItem parentItem = null;

                    var fullAddress = navAddressBox.Text;
                    var segments = fullAddress.Split(separator);
                    navAddressBox.SelectedIndexChanged -= NavAddressBox_SelectedIndexChanged;
                    
                    for (int i = 0; i < segments.Length; i++)
                    {
                        var item = segments[i];

                       
                        // The first segment gets a trailing separator, so "C:" becomes "C:\"; a
                        // leading empty segment becomes just "/".
                        if (pathItem == "")
                        {
                            pathItem = item + separator;
                        }
                        else
                        {
                            pathItem = pathItem.TrimEnd(separator) + separator + item.TrimStart(separator);
                        }

                        if (!string.IsNullOrEmpty(item))
                        {
                            RemoteDirectoryInfo info = new RemoteDirectoryInfo()
                            {
                                Name = item,
                                FullName = pathItem,
                                IsFolder = true,
                                IsFile = false
                            };
                            currentItem = new RemoteShellItem(info);
                            currentItem.ParentItem = parentItem;
                            parentItem = currentItem;
                            currentItem.Icon = IconService.GetSmallFolderIcon();
                            // The whole typed address is passed as the path, and ancestors are
                            // looked up from it; Length-2 selects the last real folder because the
                            // forced trailing separator leaves an empty final segment.
                            setComboItem(fullAddress, currentItem, i == segments.Length - 2);
                        }
                    }


                    navAddressBox.SelectedIndexChanged += NavAddressBox_SelectedIndexChanged;

                    // Navigates to whatever entry ended up selected; it is a hard cast, so an
                    // empty selection throws and is logged.
                    var shellItem = ((BrowserComboItem)navAddressBox.SelectedItem).ShellItem;
                    fsListView1.Navigate(shellItem, true);
                    RefreshButtonState(shellItem);

                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        private void loadingCircle1_Click(object sender, EventArgs e)
        {

        }

        private void toolStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

        }

        /// <summary>
        /// Forces a full repaint, which re-runs toolStrip1_Paint and redraws the border.
        /// </summary>
        private void toolStrip1_MouseLeave(object sender, EventArgs e)
        {
            toolStrip1.Refresh();
        }

        /// <summary>
        /// Shared MouseLeave handler for the home, back and level-up buttons.
        /// </summary>
        private void homeButton_MouseLeave(object sender, EventArgs e)
        {
            toolStrip1.Refresh();
        }

        /// <summary>
        /// components owns the image lists and the tooltip, so disposing it releases them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. loadingCircle1 is added first, which puts it at the front of the
        /// z-order above the list view; imageList2 holds the per-language receive images used by
        /// downloadButton.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(RemoteFileSystemControl));
            toolStrip1 = new ToolStrip();
            homeButton = new ToolStripButton();
            toolStripSeparator1 = new ToolStripSeparator();
            backButton = new ToolStripButton();
            toolStripSeparator2 = new ToolStripSeparator();
            levelUpButton = new ToolStripButton();
            toolStripSeparator3 = new ToolStripSeparator();
            navAddressBox = new FolderBrowserCombobox();
            panel1 = new MyPanel();
            toolStrip2 = new ToolStrip();
            newFolderButton = new ToolStripButton();
            toolStripSeparator5 = new ToolStripSeparator();
            deleteButton = new ToolStripButton();
            toolStripSeparator4 = new ToolStripSeparator();
            refreshViewButton = new ToolStripButton();
            downloadButton = new Button();
            imageList2 = new ImageList(components);
            imageList1 = new ImageList(components);
            toolTip1 = new ToolTip(components);
            loadingCircle1 = new LoadingCircle();
            fsListView1 = new FSListView();
            toolStrip1.SuspendLayout();
            panel1.SuspendLayout();
            toolStrip2.SuspendLayout();
            SuspendLayout();
            // 
            // toolStrip1
            // 
            resources.ApplyResources(toolStrip1, "toolStrip1");
            toolStrip1.BackColor = Color.FromArgb(251, 252, 253);
            toolStrip1.CanOverflow = false;
            toolStrip1.GripMargin = new Padding(0);
            toolStrip1.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip1.ImageScalingSize = new Size(24, 24);
            toolStrip1.Items.AddRange(new ToolStripItem[] {
                homeButton,
                toolStripSeparator1,
                backButton,
                toolStripSeparator2,
                levelUpButton,
                toolStripSeparator3,
                navAddressBox});
            toolStrip1.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            toolStrip1.Name = "toolStrip1";
            toolStrip1.ItemClicked += toolStrip1_ItemClicked;
            toolStrip1.Paint += toolStrip1_Paint;
            toolStrip1.MouseLeave += toolStrip1_MouseLeave;
            toolStrip1.Resize += toolStrip1_Resize;
            // 
            // homeButton
            // 
            resources.ApplyResources(homeButton, "homeButton");
            homeButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            homeButton.Image = Properties.Resources.home;
            homeButton.Margin = new Padding(7, 1, 1, 2);
            homeButton.Name = "homeButton";
            homeButton.Click += homeButton_Click;
            homeButton.MouseLeave += homeButton_MouseLeave;
            // 
            // toolStripSeparator1
            // 
            resources.ApplyResources(toolStripSeparator1, "toolStripSeparator1");
            toolStripSeparator1.Name = "toolStripSeparator1";
            // 
            // backButton
            // 
            resources.ApplyResources(backButton, "backButton");
            backButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            backButton.Image = Properties.Resources.left_arrow;
            backButton.Margin = new Padding(5, 1, 3, 0);
            backButton.Name = "backButton";
            backButton.Click += backButton_Click;
            backButton.MouseLeave += homeButton_MouseLeave;
            // 
            // toolStripSeparator2
            // 
            resources.ApplyResources(toolStripSeparator2, "toolStripSeparator2");
            toolStripSeparator2.Name = "toolStripSeparator2";
            // 
            // levelUpButton
            // 
            resources.ApplyResources(levelUpButton, "levelUpButton");
            levelUpButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            levelUpButton.Image = Properties.Resources.up_arrow;
            levelUpButton.Margin = new Padding(5, 1, 3, 0);
            levelUpButton.Name = "levelUpButton";
            levelUpButton.Click += levelUpButton_Click;
            levelUpButton.MouseLeave += homeButton_MouseLeave;
            // 
            // toolStripSeparator3
            // 
            resources.ApplyResources(toolStripSeparator3, "toolStripSeparator3");
            toolStripSeparator3.Name = "toolStripSeparator3";
            // 
            // navAddressBox
            // 
            navAddressBox.AutoCompleteSource = AutoCompleteSource.HistoryList;
            resources.ApplyResources(navAddressBox, "navAddressBox");
            navAddressBox.CurrentItem = null;
            navAddressBox.DropDownWidth = 300;
            navAddressBox.ForeColor = Color.FromArgb(64, 64, 64);
            navAddressBox.Margin = new Padding(-2);
            navAddressBox.MergeIndex = 0;
            navAddressBox.Name = "navAddressBox";
            // 
            // panel1
            // 
            resources.ApplyResources(panel1, "panel1");
            panel1.BackColor = Color.FromArgb(251, 252, 253);
            panel1.Controls.Add(toolStrip2);
            panel1.Controls.Add(downloadButton);
            panel1.Name = "panel1";
            // 
            // toolStrip2
            // 
            resources.ApplyResources(toolStrip2, "toolStrip2");
            toolStrip2.BackColor = Color.FromArgb(251, 252, 253);
            toolStrip2.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip2.ImageScalingSize = new Size(24, 24);
            toolStrip2.Items.AddRange(new ToolStripItem[] {
                newFolderButton,
                toolStripSeparator5,
                deleteButton,
                toolStripSeparator4,
                refreshViewButton});
            toolStrip2.LayoutStyle = ToolStripLayoutStyle.Flow;
            toolStrip2.Name = "toolStrip2";
            toolStrip2.RenderMode = ToolStripRenderMode.System;
            // 
            // newFolderButton
            // 
            resources.ApplyResources(newFolderButton, "newFolderButton");
            newFolderButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            newFolderButton.Image = Properties.Resources.add_folder;
            newFolderButton.Margin = new Padding(0, 1, 8, 2);
            newFolderButton.Name = "newFolderButton";
            newFolderButton.Click += createFolderButton_Click;
            // 
            // toolStripSeparator5
            // 
            toolStripSeparator5.Name = "toolStripSeparator5";
            resources.ApplyResources(toolStripSeparator5, "toolStripSeparator5");
            // 
            // deleteButton
            // 
            resources.ApplyResources(deleteButton, "deleteButton");
            deleteButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            deleteButton.Image = Properties.Resources.delete;
            deleteButton.Name = "deleteButton";
            deleteButton.Click += removeButton_Click;
            // 
            // toolStripSeparator4
            // 
            toolStripSeparator4.Name = "toolStripSeparator4";
            resources.ApplyResources(toolStripSeparator4, "toolStripSeparator4");
            // 
            // refreshViewButton
            // 
            resources.ApplyResources(refreshViewButton, "refreshViewButton");
            refreshViewButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            refreshViewButton.Image = Properties.Resources.refresh;
            refreshViewButton.Margin = new Padding(4, 0, 4, 2);
            refreshViewButton.Name = "refreshViewButton";
            refreshViewButton.Click += RefreshView;
            // 
            // downloadButton
            // 
            downloadButton.BackColor = Color.FromArgb(251, 252, 253);
            resources.ApplyResources(downloadButton, "downloadButton");
            downloadButton.FlatAppearance.BorderColor = Color.WhiteSmoke;
            downloadButton.FlatAppearance.BorderSize = 0;
            downloadButton.FlatAppearance.MouseDownBackColor = Color.Transparent;
            downloadButton.FlatAppearance.MouseOverBackColor = Color.Transparent;
            downloadButton.ImageList = imageList2;
            downloadButton.Name = "downloadButton";
            toolTip1.SetToolTip(downloadButton, resources.GetString("downloadButton.ToolTip"));
            downloadButton.UseVisualStyleBackColor = false;
            downloadButton.Click += downloadButton_Click;
            // 
            // imageList2
            // 
            imageList2.ImageStream = (ImageListStreamer)resources.GetObject("imageList2.ImageStream");
            imageList2.TransparentColor = Color.Transparent;
            imageList2.Images.SetKeyName(0, "ReceiveEnglish.png");
            imageList2.Images.SetKeyName(1, "ReceiveGerman.png");
            imageList2.Images.SetKeyName(2, "ReceiveJapanese.png");
            imageList2.Images.SetKeyName(3, "ReceiveSpanish.png");
            // 
            // imageList1
            // 
            imageList1.ImageStream = (ImageListStreamer)resources.GetObject("imageList1.ImageStream");
            imageList1.TransparentColor = Color.Transparent;
            imageList1.Images.SetKeyName(0, "ReceiveEnglish.png");
            // 
            // loadingCircle1
            // 
            loadingCircle1.Active = false;
            loadingCircle1.BackColor = Color.Transparent;
            loadingCircle1.Color = Color.DodgerBlue;
            loadingCircle1.InnerCircleRadius = 5;
            resources.ApplyResources(loadingCircle1, "loadingCircle1");
            loadingCircle1.Name = "loadingCircle1";
            loadingCircle1.NumberSpoke = 12;
            loadingCircle1.OuterCircleRadius = 11;
            loadingCircle1.RotationSpeed = 100;
            loadingCircle1.SpokeThickness = 2;
            loadingCircle1.StylePreset = LoadingCircle.StylePresets.MacOSX;
            loadingCircle1.Click += loadingCircle1_Click;
            // 
            // fsListView1
            // 
            resources.ApplyResources(fsListView1, "fsListView1");
            fsListView1.BackColor = Color.FromArgb(251, 252, 253);
            fsListView1.CachedIcons = null;
            fsListView1.ForeColor = Color.FromArgb(64, 64, 64);
            fsListView1.IsRemote = false;
            fsListView1.Name = "fsListView1";
            fsListView1.RemoteClient = null;
            fsListView1.Load += fsListView1_Load;
            // 
            // RemoteFileSystemControl
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            Controls.Add(loadingCircle1);
            Controls.Add(fsListView1);
            Controls.Add(panel1);
            Controls.Add(toolStrip1);
            Name = "RemoteFileSystemControl";
            toolStrip1.ResumeLayout(false);
            toolStrip1.PerformLayout();
            panel1.ResumeLayout(false);
            toolStrip2.ResumeLayout(false);
            toolStrip2.PerformLayout();
            ResumeLayout(false);
        }
    }
}
