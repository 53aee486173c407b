/*
 * Hosts the two file panes and the transfer queue and links them. The constructor wires each
 * pane's send or receive action to the other pane. Queue rows come from AddQueueControl, share the
 * one TransferClient and stay in _queue, so AlreadyInUse can check a path against the running
 * jobs. Closing the window waits until the remote pane has disconnected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Communications.Client.ClientJob;
using Communications.Job;
using TransferConnector.Communications;
using TransferConnector.Controls;
using TransferConnector.Interfaces;
using TransferConnector.Utils;

namespace TransferConnector
{
    /// <summary>
    /// The transfer window: the local pane on the left, the remote pane on the right and the
    /// queue of transfers at the bottom.
    /// </summary>
    public class MainForm : Form, IParentForm
    {
        private readonly TransferClient _client;
        /// <summary>
        /// Rows are not removed when they finish, so AlreadyInUse filters them by IsRunning.
        /// </summary>
        private readonly List<QueueControl> _queue = new List<QueueControl>();
        /// <summary>
        /// Lets the Close call made after the disconnect pass through instead of starting another
        /// disconnect.
        /// </summary>
        private bool _disconnected;

        private IContainer components;
        private SplitContainer splitContainer1;
        private LocalFileSystemControl localFileSystemControl1;
        private RemoteFileSystemControl remoteFileSystemControl1;
        private Panel queuePanel;
        private Label queueLabel;
        private FlowLayoutPanel queueList;

        public MainForm(TransferClient client)
        {
            // Must come first, because the panes and their list views are created here and the
            // wiring below uses them.
            InitializeComponent();
            _client = client;
            localFileSystemControl1.MainForm = this;
            localFileSystemControl1.fsListView1.MainForm = this;
            localFileSystemControl1.fsListView1.RemoteClient = client;
            localFileSystemControl1.RemoteFileSystemControl1 = remoteFileSystemControl1;
            remoteFileSystemControl1.MainForm = this;
            remoteFileSystemControl1.fsListView1.MainForm = this;
            // A receive on the remote pane downloads the remote selection through the local list
            // view, which holds the client. A send on the local pane uploads the local selection
            // through the remote pane.
            remoteFileSystemControl1.OnReceive += () => localFileSystemControl1.fsListView1.DownloadItems(remoteFileSystemControl1.fsListView1.GetSelectedItems());
            localFileSystemControl1.OnSend += () => remoteFileSystemControl1.UploadItems(localFileSystemControl1.fsListView1.GetSelectedItems());
        }

        public LocalFileSystemControl LocalFileSystemControl1 => localFileSystemControl1;

        private async void MainForm_Load(object sender, EventArgs e)
        {
            localFileSystemControl1.InitLocalBrowser(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            await remoteFileSystemControl1.InitTransferClient(_client, "");
        }

        /// <summary>
        /// Closing the window ends the session: the host is told to close, then the window closes.
        /// </summary>
        private async void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_disconnected)
                return;
            // On the first pass the close is cancelled and the disconnect is awaited. The Close
            // call that follows raises this handler again, which returns at the flag and lets the
            // window close. Without the flag, each Close would cancel itself again.
            e.Cancel = true;
            _disconnected = true;
            await remoteFileSystemControl1.Disconnect(true);
            Close();
        }

        public IQueueControl AddQueueControl()
        {
            // A caller off the window's thread gets the row created there through a synchronous
            // Invoke, so it still receives the finished row.
            if (InvokeRequired)
                return (IQueueControl)Invoke(new Func<IQueueControl>(AddQueueControl));
            // Leaves room for the vertical scroll bar. queueList_Resize applies the same width
            // when the list changes size.
            var queueControl = new QueueControl { Client = _client, Width = queueList.ClientSize.Width - SystemInformation.VerticalScrollBarWidth };
            _queue.Add(queueControl);
            queueList.Controls.Add(queueControl);
            queueList.ScrollControlIntoView(queueControl);
            return queueControl;
        }

        /// <summary>
        /// The cast fails for any IQueueControl that AddQueueControl did not create.
        /// </summary>
        public void Completed(IQueueControl queueControl)
        {
            ((QueueControl)queueControl).MarkCompleted();
        }

        public void JobFailed()
        {
            // Posted without waiting, so the failing worker thread is not held up.
            BeginInvoke(new Action(() =>
            {
                queueLabel.ForeColor = Color.Firebrick;
                queueLabel.Text = ResourceLoader.Instance.LoadString("TransferFailed");
            }));
        }

        /// <summary>
        /// True when a transfer still running reads from that path: a remote path for downloads,
        /// a local path for uploads.
        /// </summary>
        public bool AlreadyInUse(string path, bool isRemote)
        {
            // Example: with a running FileDownloadJob whose RemotePath is "/docs/a.txt",
            // AlreadyInUse("/docs/a.txt", true) is true, but with isRemote false it is false.
            // Finished or cancelled rows are skipped.
            return _queue.Where(x => x.IsRunning).Any(x => JobUses(x.Job, path, isRemote));
        }

        private static bool JobUses(ClientTransferJob job, string path, bool isRemote)
        {
            // Downloads match only remote paths and uploads only local ones, compared as exact
            // strings. A group upload answers for its own members, and any other job type matches
            // nothing.
            switch (job)
            {
                case FileDownloadJob download:
                    return isRemote && download.RemotePath == path;
                case FolderDownloadJob download:
                    return isRemote && download.SrcPath == path;
                case FileUploadJob upload:
                    return !isRemote && upload.SourceFile == path;
                case FolderUploadJob upload:
                    return !isRemote && upload.SrcPath == path;
                case GroupUploadJob upload:
                    return !isRemote && upload.AlreadyInUse(path);
                default:
                    return false;
            }
        }

        private void queueList_Resize(object sender, EventArgs e)
        {
            foreach (Control control in queueList.Controls)
            {
                control.Width = queueList.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            splitContainer1 = new SplitContainer();
            localFileSystemControl1 = new LocalFileSystemControl();
            remoteFileSystemControl1 = new RemoteFileSystemControl();
            queuePanel = new Panel();
            queueList = new FlowLayoutPanel();
            queueLabel = new Label();
            ((ISupportInitialize)splitContainer1).BeginInit();
            splitContainer1.Panel1.SuspendLayout();
            splitContainer1.Panel2.SuspendLayout();
            splitContainer1.SuspendLayout();
            queuePanel.SuspendLayout();
            SuspendLayout();
            // 
            // splitContainer1
            // 
            resources.ApplyResources(splitContainer1, "splitContainer1");
            splitContainer1.Name = "splitContainer1";
            splitContainer1.Panel1.Controls.Add(localFileSystemControl1);
            splitContainer1.Panel2.Controls.Add(remoteFileSystemControl1);
            // 
            // localFileSystemControl1
            // 
            resources.ApplyResources(localFileSystemControl1, "localFileSystemControl1");
            localFileSystemControl1.Name = "localFileSystemControl1";
            // 
            // remoteFileSystemControl1
            // 
            resources.ApplyResources(remoteFileSystemControl1, "remoteFileSystemControl1");
            remoteFileSystemControl1.Name = "remoteFileSystemControl1";
            // 
            // queuePanel
            // 
            resources.ApplyResources(queuePanel, "queuePanel");
            queuePanel.BackColor = Color.FromArgb(251, 252, 253);
            queuePanel.Controls.Add(queueList);
            queuePanel.Controls.Add(queueLabel);
            queuePanel.Name = "queuePanel";
            // 
            // queueList
            // 
            resources.ApplyResources(queueList, "queueList");
            queueList.FlowDirection = FlowDirection.TopDown;
            queueList.WrapContents = false;
            queueList.Name = "queueList";
            queueList.Resize += queueList_Resize;
            // 
            // queueLabel
            // 
            resources.ApplyResources(queueLabel, "queueLabel");
            queueLabel.ForeColor = Color.FromArgb(64, 64, 64);
            queueLabel.Name = "queueLabel";
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            Controls.Add(splitContainer1);
            Controls.Add(queuePanel);
            Name = "MainForm";
            Load += MainForm_Load;
            FormClosing += MainForm_FormClosing;
            splitContainer1.Panel1.ResumeLayout(false);
            splitContainer1.Panel2.ResumeLayout(false);
            ((ISupportInitialize)splitContainer1).EndInit();
            splitContainer1.ResumeLayout(false);
            queuePanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
