using Communications.Job;
using Communications.Messages;
using Communications.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TransferConnector.Communications;
using TransferConnector.RemoteModel;
using TransferConnector.Utils;

namespace Communications.Client.ClientJob
{
    /// <summary>
    /// Downloads a remote folder with its whole tree into DestPath: small files go in batches of
    /// one stream each, the others one by one, at most four jobs at a time.
    /// </summary>
    public class FolderDownloadJob : ClientTransferJob
    {
        private static List<string> transferFolders = new List<string>();
        private readonly TransferClient _remoteClient;
        private readonly RemoteDirectoryInfo _rdi;
        private long _bytesReceivedTotal;
        private bool _isError = false;

        public string DestPath { get; }
        public string SrcPath { get; }

        /// <summary>
        /// When true, Run first reads the folder's whole tree from the host and sums its size;
        /// a caller that did so already sets it to false.
        /// </summary>
        public bool CalculateTotalSize { get; set; } = true;

        public FolderDownloadJob(TransferClient remoteClient, string destPath, RemoteDirectoryInfo rdi)
        {
            TotalJobs = 0;
            _remoteClient = remoteClient;
            DestPath = destPath;
            _rdi = rdi;
            SrcPath = rdi.FullName;
        }

        public event Action<string, long, int, int> OnProgress;
        public event Action OnComplete;
        public event Action<string, string, string> OnError;
        public event Action<string, string> OnFileStart;

        protected override async Task Run()
        {
            lock (transferFolders)
            {
                if (!transferFolders.Contains(SrcPath))
                    transferFolders.Add(SrcPath);
                else
                {
                    OnError?.Invoke(SrcPath, DestPath, "Folder is already being transmitted.");
                    return;
                }
            }

            try
            {
                if (CalculateTotalSize)
                {
                    var item = await _remoteClient.GetRecursiveRemoteDirInfoAsync(SrcPath, CancellationToken.None).ConfigureAwait(false);
                    if (item == null)
                    {
                        OnError?.Invoke(SrcPath, DestPath, "Folder " + SrcPath + " could not be read.");
                        return;
                    }
                    _rdi.SubFiles = item.SubFiles;
                    _rdi.SubFolders = item.SubFolders;
                    TotalLength = FileFolderUtils.GetFlatList(item).Sum(x => x.Length);
                }

                DownloadFolderRecursively(DestPath, _rdi);

                if (!IsCancelled)
                {
                    var pendingJobs = new List<Task>();
                    foreach (var job in jobs.ToArray())
                    {
                        if (!_isError && !IsCancelled)
                        {
                            pendingJobs.Add(job.RunJobAsync());
                        }
                        else
                        {
                            lock (jobs)
                            {
                                jobs.Remove(job);
                            }
                        }

                        if (pendingJobs.Count >= 4)
                        {
                            await Task.WhenAny(pendingJobs.ToArray()).ConfigureAwait(false);
                        }

                        pendingJobs.RemoveAll(s => s.IsCompleted || s.IsFaulted || s.IsCanceled);
                    }

                    await Task.WhenAll(pendingJobs.ToArray()).ConfigureAwait(false);
                }

                lock (jobs)
                    jobs.Clear();

                if (!_isError)
                    OnComplete?.Invoke();
            }
            finally
            {
                lock (transferFolders)
                    transferFolders.Remove(SrcPath);
            }
        }

        public override void Cancel()
        {
            base.Cancel();
            ClientTransferJob[] children;
            lock (jobs)
                children = jobs.ToArray();
            foreach (ClientTransferJob job in children)
            {
                if (!job.IsCancelled && !job.IsCompleted)
                {
                    job.Cancel();
                }
            }
        }

        /// <summary>
        /// A failed file stops the jobs not started yet and withholds OnComplete.
        /// </summary>
        private void ChildFailed(string localPath, string remotePath, string errorMsg)
        {
            _isError = true;
            OnError?.Invoke(localPath, remotePath, errorMsg);
        }

        private void NotifyProgress(string fileName, int bytesReceived)
        {
            int progress;
            long bytesReceivedTotal;
            lock (jobs)
            {
                progress = (int)(((_bytesReceivedTotal + bytesReceived) * 1f / TotalLength) * 100);
                _bytesReceivedTotal += bytesReceived;
                bytesReceivedTotal = _bytesReceivedTotal;
                BytesReceivedTotal = _bytesReceivedTotal;
            }
            OnProgress?.Invoke(fileName, bytesReceivedTotal, progress, bytesReceived);
        }

        private List<ClientTransferJob> jobs = new List<ClientTransferJob>();

        public override int RemainingJobs
        {
            get
            {
                lock (jobs)
                {
                    return jobs.Where(s => (!s.IsCompleted && !s.IsCancelled)).Sum(s => s.RemainingJobs);
                }
            }
        }

        private void DownloadFolderRecursively(string destPath, RemoteDirectoryInfo rdi)
        {
            if (IsCancelled)
                return;

            var localFolder = PathEx.Combine(destPath, rdi.Name);
            Directory.CreateDirectory(localFolder);
            var files = rdi.SubFiles;
            FilesDownloaded += files.Count;
            int i = 0;
            while (i < files.Count)
            {
                long batchSize = 0;
                int count = i;
                for (; count < files.Count && (count - i) < 500; count++)
                {
                    if (batchSize + files[count].Length >= Consts.MAXIMUM_TRANSMIT_UNIT)
                        break;
                    batchSize += files[count].Length;
                }

                ClientTransferJob job;
                if (count - i > 3)
                {
                    var infos = new List<FileInformation>();
                    var destFiles = new List<string>();
                    for (int j = i; j < count; j++)
                    {
                        var info = new FileInformation
                        {
                            Fields = (string[])(files[j].Attributes?.Fields ?? new string[(int)FileInfoIndex.MAX]).Clone(),
                            Name = files[j].Name,
                            RemotePath = files[j].FullName
                        };
                        info.FullName = files[j].FullName;
                        info.Length = files[j].Length;
                        infos.Add(info);
                        destFiles.Add(PathEx.Combine(localFolder, files[j].Name));
                    }

                    var multipleJob = new MultipleFileDownloadJob(infos, _remoteClient._transportLayer, this, rdi.FullName, destFiles, batchSize);
                    multipleJob.OnProgress += (fileName, x, y, z) => NotifyProgress(fileName, z);
                    multipleJob.OnError += ChildFailed;
                    multipleJob.DownloadStarted += OnFileStart;
                    job = multipleJob;
                    i = count;
                }
                else
                {
                    var rfi = files[i];
                    var fileJob = new FileDownloadJob(rfi, _remoteClient._transportLayer, this, rfi.FullName, PathEx.Combine(localFolder, rfi.Name), rfi.Length);
                    fileJob.OnProgress += (fileName, x, y, z) => NotifyProgress(fileName, z);
                    fileJob.OnError += ChildFailed;
                    fileJob.DownloadStarted += OnFileStart;
                    job = fileJob;
                    i++;
                }

                lock (jobs)
                {
                    jobs.Add(job);
                    TotalJobs += job.TotalJobs;
                }
            }

            foreach (var folder in rdi.SubFolders)
            {
                FoldersDownloaded++;
                DownloadFolderRecursively(localFolder, folder);
            }
        }
    }
}
