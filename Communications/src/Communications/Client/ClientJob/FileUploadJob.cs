using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Communications.Dialogs;
using Communications.Job;
using Communications.Layers;
using Communications.Messages;
using Communications.WebSockets;

namespace Communications.Client.ClientJob
{
    public class FileUploadJob : ClientTransferJob
    {
        #region Fields

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ClientTransportLayer _transportLayer;
        private readonly ClientTransferJob _parentJob;
        internal static AsyncAutoResetEvent msgBoxEvent = new AsyncAutoResetEvent(true);
        private readonly CancellationTokenSource streamUploadCancellation = new CancellationTokenSource();

        #endregion

        public string SourceFile { get; }
        public string FileName { get; }
        public string RemotePath { get; }

        public event Action<long, int, int> OnProgress;
        public event Action<bool> OnComplete;
        public event Action<string, string, string> OnError;
        public event Action<string, string> UploadStarted;

        public FileInformation ItemInfo { get; internal set; }

        public override int RemainingJobs => 1;

        /// <summary>
        /// Constructor of the upload job of one file; a job with no parent registers the file
        /// with the host itself.
        /// </summary>
        public FileUploadJob(ClientTransportLayer transportLayer, ClientTransferJob parentJob, string sourceFile, string fileName, string remotePath, long totalLength, FileInfo fi)
        {
            _transportLayer = transportLayer;
            _parentJob = parentJob;
            SourceFile = sourceFile;
            FileName = fileName;
            RemotePath = remotePath;
            TotalLength = totalLength;
            ItemInfo = new FileInformation
            {
                CreateDateTime = fi.CreationTime,
                ModifiedDateTime = fi.LastWriteTime,
                IsArchive = (fi.Attributes & FileAttributes.Archive) != 0,
                IsHidden = (fi.Attributes & FileAttributes.Hidden) != 0,
                IsReadonly = (fi.Attributes & FileAttributes.ReadOnly) != 0,
                FullName = PathEx.Combine(remotePath, fileName),
                Name = fileName,
                RemotePath = remotePath,
                Length = totalLength,
            };
        }

        #region Methods

        protected override async Task Run()
        {
            string remoteFile = PathEx.Combine(RemotePath, FileName);
            if (_parentJob == null)
            {
                var response = await _transportLayer.SendMessageAsync(ExchangeMessage.UploadFile(RemotePath, FileName, ItemInfo, false), streamUploadCancellation.Token, true).ConfigureAwait(false);
                if (response != null && !response.IsOK && response.Info != null && response.Info.SubFiles.Count > 0)
                {
                    var existing = response.Info.SubFiles[0];
                    await msgBoxEvent.WaitOne();
                    try
                    {
                        OverwriteDialog.Show(FileName, ItemInfo.ModifiedDateTime, TotalLength, response.Info.FullName, existing.AccessTime, existing.Length, this);
                        if (OverwriteDialog.Instance.Overwrite)
                            response = await _transportLayer.SendMessageAsync(ExchangeMessage.UploadFile(RemotePath, FileName, ItemInfo, true), streamUploadCancellation.Token, true).ConfigureAwait(false);
                        else
                            IsCancelled = true;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.Message, e);
                    }
                    finally
                    {
                        msgBoxEvent.Set();
                    }
                }

                if (!IsCancelled && response?.IsOK != true)
                {
                    OnError?.Invoke(SourceFile, remoteFile, response?.Description ?? "The host did not answer");
                    IsCancelled = true;
                }
            }

            if (IsCancelled)
            {
                OnComplete?.Invoke(true);
                return;
            }

            bool sent;
            try
            {
                sent = await ClientTransferManager.Instance.UploadFile(this, remoteFile, SourceFile, n =>
                {
                    BytesSentTotal += n;
                    OnProgress?.Invoke(BytesSentTotal, (int)Math.Min(100, Math.Max(0, BytesSentTotal * 100 / Math.Max(TotalLength, 1))), n);
                }, Guid.NewGuid().ToString(), streamUploadCancellation, errorMsg => OnError?.Invoke(SourceFile, remoteFile, errorMsg)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                sent = false;
            }

            if (sent)
            {
                OnProgress?.Invoke(TotalLength, 100, 0);
                UploadStarted?.Invoke(SourceFile, remoteFile);
            }

            OnComplete?.Invoke(!sent);
        }

        public override void Cancel()
        {
            base.Cancel();
            streamUploadCancellation.Cancel();
        }

        #endregion
    }
}
