#region

using System;
using System.Collections.Generic;
using System.IO;
#if (TRACE || DEBUG)
using log4net;
#endif
using System.Threading;
using System.Threading.Tasks;
using Communications.Job;
using Communications.Layers;
using Communications.Messages;
using Communications.WebSockets;

#endregion

namespace Communications.Client.ClientJob
{
    public class MultipleFileUploadJob : ClientTransferJob
    {
        #region Fields

        private readonly ClientTransportLayer _transportLayer;
        private readonly ClientTransferJob _parentJob;
        private long _destLength;
        internal static AsyncAutoResetEvent msgBoxEvent = new AsyncAutoResetEvent(true);
        #endregion

        public string RemotePath { get;}

        public event Action<long, int, int> OnProgress;
        public event Action<bool> OnComplete;
        public event Action<string, string, string> OnError;
        public event Action<string, string> UploadStarted;

        public List<FileInformation> ItemInfo { get; internal set; }

        public DirectoryInfo CurrentLocalDirectory { get; }

        private List<FileInfo> _fileInfo;

        public override int RemainingJobs => _fileInfo.Count;

        public List<FileInfo> FileInfo
        {
            get { return _fileInfo; }
            set
            {
                _fileInfo = value;
            }
        }


        /// <summary>
        /// Constructor of the UploadExchange job
        /// </summary>
        public MultipleFileUploadJob(ClientTransportLayer transportLayer,
            ClientTransferJob parentJob, string remotePath,  List<FileInformation> fileInformations, List<FileInfo> fi, DirectoryInfo currentLocalDirectory, int length)
        {
            _transportLayer = transportLayer;
            _parentJob = parentJob;
            RemotePath = remotePath;
            _destLength = length == 0 ? 5 : length;
            TotalLength = _destLength;
            ItemInfo = fileInformations;
            _fileInfo = fi;
            TotalJobs = _fileInfo.Count;
            CurrentLocalDirectory = currentLocalDirectory;
        }

        #region Methods

        private CancellationTokenSource streamUploadCancellation = new CancellationTokenSource();

        /// <summary>
        /// Running the upload operation
        /// </summary>
        protected override async Task Run()
        {
            await ProceedUploading(Guid.NewGuid().ToString()).ConfigureAwait(false);
        }

        /// <summary>
        /// Uploading data to server
        /// </summary>
        public async Task ProceedUploading(string msgId)
        {
            var sent = await ClientTransferManager.Instance.UploadMultipleFiles(this, RemotePath, CurrentLocalDirectory, _fileInfo, n =>
            {
                BytesSentTotal += n;
                OnProgress?.Invoke(BytesSentTotal, Math.Min(100, Math.Max(0, (int)((BytesSentTotal * 100) / _destLength))), n);
            }, msgId, streamUploadCancellation, errorMsg => OnError?.Invoke(_fileInfo[0].FullName, PathEx.Combine( RemotePath,_fileInfo[0].Name), errorMsg)).ConfigureAwait(false);
            if(sent)
            {
                OnProgress?.Invoke(_destLength, 100, 0);
                UploadStarted?.Invoke(_fileInfo[0].FullName, PathEx.Combine(RemotePath, _fileInfo[0].Name));
            }
                
            OnComplete?.Invoke(!sent);
           
        }

        public override async void Cancel()
        {
            base.Cancel();
            streamUploadCancellation.Cancel();
        }

        #endregion
    }
}
