/*
 * One queue row. Proceed runs the Job, while UpdateStatus, SetErrorState and MarkCompleted show
 * its progress, failure and end. Each of these goes through OnUi, so it may be called from any
 * thread. After a failure, _failed keeps the error text in place and stops MarkCompleted from
 * logging. The cancel button stops the job locally and then asks the host through Client.
 * LogTransfer reports each end to the transfer-log service.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Communications.Job;
using Communications.LogRecordAPI;
using Communications.Utils;
using TransferConnector.Communications;
using TransferConnector.Interfaces;
using TransferConnector.Utils;

namespace TransferConnector.Controls
{
    /// <summary>
    /// One transfer in the queue of the transfer window: its name, direction, progress and state,
    /// and a button that cancels it. Updates may come from any thread.
    /// </summary>
    public class QueueControl : UserControl, IQueueControl
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger
                                                (MethodBase.GetCurrentMethod().DeclaringType);

        private IContainer components;
        private Label nameLabel;
        private Label directionLabel;
        private Label statusLabel;
        private ProgressBar progressBar1;
        private Button cancelButton;
        /// <summary>
        /// Set on the window's thread once the error is shown.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Stored by SetTransmitName for LogTransfer, which picks the byte count and transfer type
        /// from it.
        /// </summary>
        private bool _isDownload;
        private string _transmitName;
        /// <summary>
        /// Last progress and file name posted. Starting at -1 means the first call with a progress
        /// of 0 or more always posts.
        /// </summary>
        private int _shownProgress = -1;
        private string _shownFileName;

        public ClientTransferJob Job { get; set; }

        /// <summary>
        /// The connection that the cancel button tells the host through.
        /// </summary>
        public TransferClient Client { get; set; }

        /// <summary>
        /// False until a Job is set. MainForm.AlreadyInUse counts only rows for which this is true.
        /// </summary>
        public bool IsRunning => Job != null && !Job.IsCompleted && !Job.IsCancelled;

        public QueueControl()
        {
            InitializeComponent();
        }

        public async Task Proceed()
        {
            try
            {
                // Continues off the window's thread. An exception from the job is logged and shown
                // as this row's error, and SetErrorState marshals the display.
                await Job.RunJobAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                SetErrorState(ex.Message);
            }
        }

        public void SetCustomText(string text)
        {
            OnUi(() => nameLabel.Text = text);
        }

        public void SetTransmitName(string name, bool isDownload)
        {
            _isDownload = isDownload;
            _transmitName = name;
            OnUi(() => directionLabel.Text = ResourceLoader.Instance.LoadString(isDownload ? "Downloading" : "Uploading") + " " + name);
        }

        /// <summary>
        /// Posts to the window only when the percentage or the file name changes, so per-chunk
        /// calls do not queue up ahead of the user's input.
        /// </summary>
        public void UpdateStatus(long bytesTransferred, int progress, string fileName)
        {
            // Example: after a post at 42% on "a.txt", further calls at 42% on "a.txt" post
            // nothing, and the first call at 43% posts once.
            if (progress == _shownProgress && fileName == _shownFileName)
                return;
            _shownProgress = progress;
            _shownFileName = fileName;
            OnUi(() =>
            {
                // Clamped because setting Value outside the bar's range throws: 105 shows as 100
                // and -3 as 0.
                progressBar1.Value = Math.Max(0, Math.Min(100, progress));
                // After a failure only the bar moves, and the error text stays.
                if (!_failed)
                    statusLabel.Text = fileName + " " + SizeFormat.GetSuffix(bytesTransferred, 1);
            });
        }

        public void SetErrorState(string errorMsg)
        {
            // The FAILED record is sent here, before the posted action sets _failed.
            if (!_failed)
                LogTransfer(TransferStatus.FAILED);
            OnUi(() =>
            {
                _failed = true;
                statusLabel.ForeColor = Color.Firebrick;
                statusLabel.Text = errorMsg;
            });
        }

        /// <summary>
        /// Shows the end of the job: done, cancelled, or the failure already shown.
        /// </summary>
        public void MarkCompleted()
        {
            // A cancelled job logs ABORTED and any other job logs SUCCESS. After a failure nothing
            // more is logged, since FAILED already was.
            if (!_failed)
                LogTransfer(Job != null && Job.IsCancelled ? TransferStatus.ABORTED : TransferStatus.SUCCESS);
            OnUi(() =>
            {
                // Disabled in every case. A failed row keeps its error text and its bar.
                cancelButton.Enabled = false;
                if (_failed)
                    return;
                if (Job != null && Job.IsCancelled)
                {
                    statusLabel.Text = ResourceLoader.Instance.LoadString("Cancelled");
                    return;
                }
                progressBar1.Value = 100;
                statusLabel.Text = ResourceLoader.Instance.LoadString("Completed");
            });
        }

        /// <summary>
        /// Stops the job here first, so its own socket ends without an error, then tells the host
        /// to stop sending on the job's channel.
        /// </summary>
        private async void cancelButton_Click(object sender, EventArgs e)
        {
            // Runs on the window's thread, so the controls are set directly.
            cancelButton.Enabled = false;
            Job?.Cancel();
            statusLabel.Text = ResourceLoader.Instance.LoadString("Cancelled");
            try
            {
                // The host is asked only when the job has a channel id of 0 or more. If asking
                // fails, the error is only logged and the row still reads Cancelled.
                if (Job != null && Job.ChannelId >= 0)
                    await Client.CancelTransferAsync(Job.ChannelId, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Records the end of the transfer with the transfer-log service, when one is set up.
        /// </summary>
        private void LogTransfer(TransferStatus status)
        {
            // Without a log instance or a Job there is nothing to report, so nothing is sent.
            if (FTLogRecord._instance == null || Job == null)
                return;
            // Example: a 1000-byte download cancelled after 400 bytes logs file_size 1000,
            // transferred_size 400 taken from BytesReceivedTotal, DOWNLOAD and ABORTED.
            FTLogRecord._instance.LogMsg(Settings.Instance.Session_id, Settings.Instance.Token, Settings.Instance.Proxy_topic, new FTULogMessage
            {
                file_name = _transmitName,
                file_size = Job.TotalLength.ToString(),
                transferred_size = (_isDownload ? Job.BytesReceivedTotal : Job.BytesSentTotal).ToString(),
                transfer_type = (_isDownload ? TransferType.DOWNLOAD : TransferType.UPLOAD).ToString(),
                transfer_status = status.ToString(),
                viewer_type = Settings.Instance.ViewerType,
                machine_id = Settings.Instance.HostMachineId,
                host_name = Settings.Instance.RemoteMachineName,
                host_ip = Settings.Instance.HostIp,
                viewer_name = Settings.Instance.LocalMachineName
            });
        }

        private void OnUi(Action action)
        {
            // BeginInvoke posts without waiting, so a transfer thread is not held by the window.
            // On the window's own thread the action runs at once.
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(QueueControl));
            nameLabel = new Label();
            directionLabel = new Label();
            statusLabel = new Label();
            progressBar1 = new ProgressBar();
            cancelButton = new Button();
            SuspendLayout();
            // 
            // nameLabel
            // 
            resources.ApplyResources(nameLabel, "nameLabel");
            nameLabel.Name = "nameLabel";
            // 
            // directionLabel
            // 
            resources.ApplyResources(directionLabel, "directionLabel");
            directionLabel.ForeColor = Color.FromArgb(64, 64, 64);
            directionLabel.Name = "directionLabel";
            // 
            // statusLabel
            // 
            resources.ApplyResources(statusLabel, "statusLabel");
            statusLabel.ForeColor = Color.FromArgb(64, 64, 64);
            statusLabel.Name = "statusLabel";
            // 
            // progressBar1
            // 
            resources.ApplyResources(progressBar1, "progressBar1");
            progressBar1.Name = "progressBar1";
            // 
            // cancelButton
            // 
            resources.ApplyResources(cancelButton, "cancelButton");
            cancelButton.Name = "cancelButton";
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += cancelButton_Click;
            // 
            // QueueControl
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            Controls.Add(cancelButton);
            Controls.Add(progressBar1);
            Controls.Add(statusLabel);
            Controls.Add(directionLabel);
            Controls.Add(nameLabel);
            Name = "QueueControl";
            ResumeLayout(false);
        }
    }
}
