/*
 * Downloads a mixed selection of remote files and folders as one job. Run first fetches each
 * selected folder's recursive listing to total its size and adds file lengths, so TotalLength is
 * complete before PrepareDownloadItems creates one child job per item. The children's error and
 * file-start events are forwarded to this job's events, and their progress is forwarded through
 * NotifyProgress. Run then starts the children with at most four in flight. The jobs list doubles
 * as the lock for the child list, byte totals and counters.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Communications.Job;
using TransferConnector.Communications;
using TransferConnector.Interfaces;
using TransferConnector.LocalModel;
using TransferConnector.RemoteModel;
using TransferConnector.Utils;

namespace Communications.Client.ClientJob
{
    public class GroupDownloadJob : ClientTransferJob
    {
        public event Action<string, long, int> OnProgress;
        public event Action OnComplete;
        public event Action<string, string, string> OnError;
        public event Action<string, string> OnFileStart;

        public override int RemainingJobs
        {
            get
            {
                lock (jobs)
                {
                    // Counts only children still pending; once Run clears the list this reports
                    // zero.
                    return jobs.Where(s => !s.IsCompleted && !s.IsCancelled).Sum(s => s.RemainingJobs);
                }
            }
        }
        private readonly TransferClient _remoteClient;
        private readonly string _destPath;
        private readonly List<RemoteItemInfo> _downloadList;
        /// <summary>
        /// Holds the recursive byte total computed for each selected folder in Run.
        /// </summary>
        private Dictionary<RemoteDirectoryInfo, long> sizes = new Dictionary<RemoteDirectoryInfo, long>();

        /// <summary>
        /// Child jobs built by PrepareDownloadItems; also locked around progress totals and the
        /// download counters.
        /// </summary>
        private List<ClientTransferJob> jobs = new List<ClientTransferJob>();

        public GroupDownloadJob(TransferClient remoteClient, string destPath, List<IShellItem> list)
        {
            this.TotalJobs = 0;
            _remoteClient = remoteClient;
            this._destPath = destPath;
            _downloadList = new List<RemoteItemInfo>();
            foreach (var item in list)
            {
                // Every selected item must be a RemoteShellItem, otherwise this cast throws
                // InvalidCastException.
                _downloadList.Add(((RemoteShellItem)item).Target);
            }
            this.TotalLength = 0;
        }

        protected override async Task Run()
        {
            foreach (var info in _downloadList)
            {
                //Try to get total length and construct download jobs
                var rdi = info as RemoteDirectoryInfo;
                if (rdi != null)
                {
                    //Get total length of files downloaded
                    var flatFileList = new List<RemoteFileInfo>();
                    // Fetched without a cancellation token, so this listing runs to completion
                    // even if the job is cancelled meanwhile.
                    var item = await _remoteClient.GetRecursiveRemoteDirInfoAsync(rdi.FullName, CancellationToken.None);
                    FileFolderUtils.PopulateWithRemoteFiles(item, flatFileList);
                    // Copying the fetched tree onto the selected folder means the object handed to
                    // FolderDownloadJob later already carries its subfiles and subfolders.
                    rdi.SubFiles = item.SubFiles;
                    rdi.SubFolders = item.SubFolders;
                    var total = flatFileList.Sum(x => x.Length);
                    // Dictionary.Add throws if an equal folder key is already present.
                    sizes.Add(rdi, total);
                    this.TotalLength += total;

                }
                else
                {
                    var rfi = info as RemoteFileInfo;
                    if (rfi != null)
                    {
                        this.TotalLength += rfi.Length;
                    }
                }
            }
            // Children are created only after TotalLength holds the full selection, so progress
            // percentages are measured against the final total.
            PrepareDownloadItems();
            if (IsCancelled == false)
            {
                var pendingJobs = new List<Task>();
                // Iterates a snapshot because jobs may be modified inside the loop.
                foreach (var job in jobs.ToArray())
                {
                    if (IsCancelled == false)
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
                    
                    //wait if concurrency level reached and remove completed jobs
                    if (pendingJobs.Count >= 4)
                    {
                        // Keeps at most four children running: with six jobs, jobs one to four
                        // start, then each later start waits until any running task finishes.
                        await Task.WhenAny(pendingJobs.ToArray()).ConfigureAwait(false);
                    }                    
                    // Drops finished tasks so the count reflects only running ones; a task that
                    // faulted or was cancelled also counts as completed.
                    pendingJobs.RemoveAll(s => s.IsCompleted || s.IsFaulted || s.IsCanceled);
                }

                // Awaiting rethrows the exception of a faulted task still in the list, in which
                // case the code below, including OnComplete, does not run.
                await Task.WhenAll(pendingJobs.ToArray()).ConfigureAwait(false);
            }
            lock (jobs)
            {
                // Cleared so RemainingJobs reports zero and a later Cancel finds no children.
                jobs.Clear();
            }

            // Raised after a cancelled run as well as a finished one.
            OnComplete?.Invoke();
        }

        public override void Cancel()
        {
            // The base cancel comes first; children are copied under the lock and cancelled
            // outside it, so their cancel logic does not run while jobs is locked.
            base.Cancel();
            ClientTransferJob[] children;
            lock (jobs)
                children = jobs.ToArray();
            foreach (var job in children)
            {
                if (!job.IsCancelled && !job.IsCompleted)
                {
                    job.Cancel();
                }
            }
        }

        /// <summary>
        /// The third argument is the size of the chunk just received; the group total is advanced
        /// by it and the percentage is taken against TotalLength.
        /// </summary>
        private void NotifyProgress(string fileName, long bytesReceivedPerFile, int bytesTransmitted)
        {
            int progress;
            long totalBytes;
            lock (jobs)
            {
                // Example: BytesReceivedTotal 500, chunk 500, TotalLength 2000 gives 1000 / 2000 *
                // 100 = 50.
                progress = (int)((this.BytesReceivedTotal + bytesTransmitted) * 1f / this.TotalLength * 100);
                totalBytes = this.BytesReceivedTotal + bytesTransmitted;
                this.BytesReceivedTotal += bytesTransmitted;
            }
            OnProgress?.Invoke(fileName, totalBytes, progress);
        }

        private void PrepareDownloadItems()
        {
            // When cancelled no children are created, so Run finds an empty list.
            if (IsCancelled)
            {
                return;
            }
            foreach (var info in _downloadList)
            {
                var rdi = info as RemoteDirectoryInfo;
                if (rdi != null)
                {
                    // Counts the selected folder itself; the child's own folder and file counts
                    // are added when it completes.
                    FoldersDownloaded++;
                    var job = new FolderDownloadJob(_remoteClient, _destPath, rdi);
                    job.CalculateTotalSize = false;
                    // Only the file name and the first and third values of the child's progress
                    // event are used.
                    job.OnProgress += (fileName, x, y, z) =>
                    {
                        NotifyProgress(fileName, x, z);
                    };
                    job.OnError += OnError;
                    job.OnFileStart += OnFileStart;
                    // Child totals are merged under the jobs lock because several children may
                    // complete concurrently.
                    job.OnComplete += () =>
                    {
                        lock (jobs)
                        {
                            this.FoldersDownloaded += job.FoldersDownloaded;
                            this.FilesDownloaded += job.FilesDownloaded;
                        }
                        Logger.Instance.Log("Folder received: " + rdi.Name);
                    };
                    lock (jobs)
                    {
                        jobs.Add(job);
                        // The group's TotalJobs is the sum of the children's TotalJobs.
                        this.TotalJobs += job.TotalJobs;    
                    }
                }
                else
                {
                    var rfi = info as RemoteFileInfo;
                    if (rfi != null)
                    {
                        // Counted when the job is created, before anything is downloaded, and also
                        // when construction fails below.
                        this.FilesDownloaded++;
                        string path = PathEx.Combine(_destPath, rfi.Name);
                        try
                        {
                            // An IOException from creating the job is logged and that file is
                            // skipped; its length stays in TotalLength.
                            FileDownloadJob job = new FileDownloadJob(rfi, _remoteClient._transportLayer
                                , this, rfi.FullName, path, rfi.Length);
                            job.OnProgress += (fileName, x, y, z) =>
                            {
                                NotifyProgress(fileName, x, z);
                            };
                            job.OnComplete += () =>
                            {
                                Logger.Instance.Log("File received: " + rfi.Name);
                                
                            };
                            job.OnError += OnError;
                            job.DownloadStarted += OnFileStart;
                            lock (jobs)
                            {
                                jobs.Add(job);
                                this.TotalJobs += job.TotalJobs;
                            }
                        }
                        catch (System.IO.IOException)
                        {
                            Logger.Instance.Log("Unable to create file " + path + "!");
                        }
                    }
                }
            }
        }
    }
}
