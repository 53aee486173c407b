/*
 * Local pane that ties an FSListView to an owner-drawn address box and two tool strips. Navigation
 * starts from the address box, Enter in its text, the home button or the list itself, and ends in
 * fsListView1.Navigate. The list's Navigated event then brings the address box selection and the
 * button states in line. On any selection change, this pane and the remote pane both recompute
 * upload and delete, because upload also needs a real folder open on the remote side. MainForm and
 * RemoteFileSystemControl1 are set from outside, and InitLocalBrowser sets the home folder.
 */
using Communications.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TransferConnector.Interfaces;
using TransferConnector.LocalModel;
using TransferConnector.Utils;

namespace TransferConnector.Controls
{
    /// <summary>
    /// The local pane of the transfer window, the twin of RemoteFileSystemControl for this
    /// machine's files.
    /// </summary>
    public class LocalFileSystemControl : UserControl
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger
                                                (MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Must be set before rows are selected: RefreshSelectionOptions calls AlreadyInUse on it
        /// without a null check.
        /// </summary>
        public IParentForm MainForm;
        /// <summary>
        /// May be null; while it is, the upload condition compares null with false and so leaves
        /// upload disabled.
        /// </summary>
        public RemoteFileSystemControl RemoteFileSystemControl1;
        private LocalFileSystemBrowser localBrowser = new LocalFileSystemBrowser();
        private IShellItem homeItem;

        private IContainer components;
        private ToolStrip toolStrip1;
        private ToolStripButton homeButton;
        private ToolStripButton backButton;
        private ToolStripButton levelUpButton;
        private FolderBrowserCombobox navAddressBox;
        private MyPanel panel1;
        private Button uploadButton;
        public FSListView fsListView1;
        private ToolStrip toolStrip2;
        private ToolStripButton newFolderButton;
        private ToolStripButton deleteButton;
        private ToolStripButton refreshViewButton;
        private ToolTip toolTip1;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripSeparator toolStripSeparator5;

        /// <summary>
        /// Raised by the upload button and the list's upload command.
        /// </summary>
        public event Action OnSend;

        public LocalFileSystemControl()
        {
            InitializeComponent();

            fsListView1.IsRemote = false;
            navAddressBox.SelectedIndexChanged += NavAddressBox_SelectedIndexChanged;
            navAddressBox.KeyDown += navAddressBox_KeyDown;
            fsListView1.Navigated += FsListView1_Navigated;
            fsListView1.SelectionChanged += FsListView1_SelectionChanged;
            fsListView1.UploadOrDownloadClick += () => OnSend?.Invoke();
        }

        /// <summary>
        /// Fills the address box with the computer and its top folders, then opens the folder at
        /// path, which the home button returns to.
        /// </summary>
        public void InitLocalBrowser(string path)
        {
            try
            {
                var root = localBrowser.DesktopItem;
                // Expanded before its SubFolders are read below.
                root.Expand(false, true);
                // The computer goes in at indent 0 and its top folders at indent 1;
                // FsListView1_Navigated later slots deeper folders under these.
                navAddressBox.Items.Add(new BrowserComboItem(root, 0));
                foreach (var item in root.SubFolders)
                {
                    navAddressBox.Items.Add(new BrowserComboItem(item, 1));
                }
                homeItem = CreateFolderItem(path);
                Open(homeItem);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// A folder item whose parents lead up to the computer, so the up button can climb.
        /// </summary>
        private IShellItem CreateFolderItem(string path)
        {
            var dir = new DirectoryInfo(path);
            var item = new LocalShellItem(new LocalDirectoryInfo { FullName = dir.FullName, Name = dir.Name, Icon = IconService.GetSmallFolderIcon() }, localBrowser);
            // Recurses up to the drive root, whose Parent is null and which hangs under the
            // desktop item; e.g. C:\Users\a chains to C:\Users, then C:\, then the desktop. Each
            // call builds a fresh chain.
            item.ParentItem = dir.Parent == null ? localBrowser.DesktopItem : CreateFolderItem(dir.Parent.FullName);
            return item;
        }

        private void Open(IShellItem item)
        {
            fsListView1.Navigate(item, true);
            // The handler is also called directly, so the address box and buttons follow this
            // open.
            FsListView1_Navigated(item);
        }

        private void FsListView1_SelectionChanged(IList<IShellItem> lst)
        {
            RefreshSelectionOptions();
            RemoteFileSystemControl1?.RefreshSelectionOptions();
        }

        public void RefreshSelectionOptions()
        {
            try
            {
                if (InvokeRequired)
                {
                    // Reruns on the UI thread and returns, because the buttons may only be touched
                    // there.
                    Invoke(new Action(() => { RefreshSelectionOptions(); }));
                    return;
                }

                // Rows whose Tag is not an IShellItem are dropped.
                var selectedItems = fsListView1.GetSelectedItems().Select(x => x.Tag).OfType<IShellItem>().ToList();

                // Upload needs an item that is neither a disk, a system folder, the PC entry, nor
                // in use by a running transfer, and a real folder open on the remote side.
                uploadButton.Enabled = fsListView1.uploadOrDownloadToolStripMenuItem.Enabled =
                    selectedItems.Count > 0 && !selectedItems.All(x => x.IsDisk || x.IsSystemFolder || x.IsPC || MainForm.AlreadyInUse(x.Path, false))
                        && RemoteFileSystemControl1?.fsListView1.CurrentShellItem?.IsPC == false;

                // Only disks and system folders block delete; in-use items and the PC entry do
                // not.
                deleteButton.Enabled =
                    selectedItems.Count > 0 && !selectedItems.All(x => x.IsDisk || x.IsSystemFolder);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        private void NavAddressBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (navAddressBox.SelectedItem is BrowserComboItem item)
            {
                fsListView1.Navigate(item.ShellItem, true);
                RefreshButtonState(item.ShellItem);
            }
        }

        /// <summary>
        /// Selects the folder in the address box; a folder not listed yet goes in under the
        /// deepest listed folder that holds it.
        /// </summary>
        private void FsListView1_Navigated(IShellItem obj)
        {
            try
            {
                // Every item the pane adds is a BrowserComboItem, so the cast holds.
                var items = navAddressBox.Items.Cast<BrowserComboItem>().ToList();
                var comboItem = items.FirstOrDefault(x => x.ShellItem.Path == obj.Path);
                if (comboItem == null)
                {
                    // A plain prefix test; the longest listed path wins. With C:\ and C:\Users
                    // listed, opening C:\Users\a\Docs goes right after C:\Users, one indent
                    // deeper.
                    var parent = items.Where(x => !x.ShellItem.IsPC && obj.Path.StartsWith(x.ShellItem.Path))
                        .OrderByDescending(x => x.ShellItem.Path.Length).FirstOrDefault();
                    comboItem = new BrowserComboItem(obj, (parent?.Indent ?? 0) + 1);
                    // With no holder, the folder is appended at indent 1.
                    navAddressBox.Items.Insert(parent == null ? items.Count : items.IndexOf(parent) + 1, comboItem);
                }
                // Detached so that selecting the item does not run Navigate on the list a second
                // time.
                navAddressBox.SelectedIndexChanged -= NavAddressBox_SelectedIndexChanged;
                navAddressBox.SelectedItem = comboItem;
                navAddressBox.SelectedIndexChanged += NavAddressBox_SelectedIndexChanged;
                RefreshButtonState(obj);

                RemoteFileSystemControl1?.RefreshSelectionOptions();
                RefreshSelectionOptions();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        private void RefreshButtonState(IShellItem obj)
        {
            backButton.Enabled = fsListView1._history.Count > 0;
            // Only the top item lacks a parent, because CreateFolderItem chains every folder up to
            // it.
            levelUpButton.Enabled = obj.ParentItem != null;
            newFolderButton.Enabled = !obj.IsPC;
        }

        private void navAddressBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                // False for missing paths, files and empty text alike; the typed text is then left
                // as it stands.
                if (!Directory.Exists(navAddressBox.Text))
                {
                    MessageBox.Show(ResourceLoader.Instance.LoadString("FailedToRetrieveDirectoryLocal"),
                        ResourceLoader.Instance.LoadString("Failure"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    return;
                }
                Open(CreateFolderItem(navAddressBox.Text));
            }
        }

        private void homeButton_Click(object sender, EventArgs e)
        {
            Open(homeItem);
        }

        private void backButton_Click(object sender, EventArgs e)
        {
            fsListView1.GoBack();
        }

        private void levelUpButton_Click(object sender, EventArgs e)
        {
            fsListView1.GoUp();
        }

        private void createFolderButton_Click(object sender, EventArgs e)
        {
            if (fsListView1.CurrentShellItem != null)
            {
                // CurrentShellItem is null until a folder has been opened.
                fsListView1.CreateFolder(fsListView1.CurrentShellItem.Path);
            }
        }

        /// <summary>
        /// async void has no caller to catch a failure after the await, so the catch logs it; the
        /// refresh runs only once the delete has finished.
        /// </summary>
        private async void removeButton_Click(object sender, EventArgs e)
        {
            try
            {
                await fsListView1.DeleteSelectedItemAsync();
                RefreshSelectionOptions();
                RemoteFileSystemControl1?.RefreshSelectionOptions();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        private void RefreshView(object sender, EventArgs e)
        {
            fsListView1.RefreshView();
        }

        private void uploadButton_Click(object sender, EventArgs e)
        {
            // Disabled at once so a second click does not upload twice; RefreshSelectionOptions
            // enables it again.
            uploadButton.Enabled = false;
            OnSend?.Invoke();
        }

        private void toolStrip1_Resize(object sender, EventArgs e)
        {
            // Ties the address box width to the strip width, 116 pixels less.
            navAddressBox.Width = toolStrip1.Width - 116;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                // components owns toolTip1, so disposing it removes the tooltip too.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout values come from the resource file through ApplyResources, and the button click
        /// handlers are wired here; the constructor wires the address box and list events.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(LocalFileSystemControl));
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
            uploadButton = new Button();
            toolTip1 = new ToolTip(components);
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
            navAddressBox.DropDownWidth = 300;
            navAddressBox.ForeColor = Color.FromArgb(64, 64, 64);
            navAddressBox.Margin = new Padding(-2);
            navAddressBox.Name = "navAddressBox";
            // 
            // panel1
            // 
            resources.ApplyResources(panel1, "panel1");
            panel1.BackColor = Color.FromArgb(251, 252, 253);
            panel1.Controls.Add(toolStrip2);
            panel1.Controls.Add(uploadButton);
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
            // uploadButton
            // 
            uploadButton.BackColor = Color.FromArgb(251, 252, 253);
            resources.ApplyResources(uploadButton, "uploadButton");
            uploadButton.FlatAppearance.BorderColor = Color.WhiteSmoke;
            uploadButton.Name = "uploadButton";
            toolTip1.SetToolTip(uploadButton, resources.GetString("uploadButton.ToolTip"));
            uploadButton.UseVisualStyleBackColor = false;
            uploadButton.Click += uploadButton_Click;
            // 
            // fsListView1
            // 
            resources.ApplyResources(fsListView1, "fsListView1");
            fsListView1.BackColor = Color.FromArgb(251, 252, 253);
            fsListView1.ForeColor = Color.FromArgb(64, 64, 64);
            fsListView1.IsRemote = false;
            fsListView1.Name = "fsListView1";
            // 
            // LocalFileSystemControl
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            Controls.Add(fsListView1);
            Controls.Add(panel1);
            Controls.Add(toolStrip1);
            Name = "LocalFileSystemControl";
            toolStrip1.ResumeLayout(false);
            toolStrip1.PerformLayout();
            panel1.ResumeLayout(false);
            toolStrip2.ResumeLayout(false);
            toolStrip2.PerformLayout();
            ResumeLayout(false);
        }
    }
}
