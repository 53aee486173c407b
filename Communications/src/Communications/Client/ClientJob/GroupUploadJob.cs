/*
 * Uploads a selection of local files and folders as one job. PrepareUploadGroup walks the
 * selection, building a list of remote folder paths, metadata for every file and child jobs, where
 * a run of more than three small files becomes one batch job. Run sends the folder list and the
 * file batch; when the reply lists remote files that collide with local ones, it asks the user per
 * file and removes declined files from the child jobs. The remaining children run at most four at
 * a time, with progress funnelled through NotifyProgress. Any child error sets _isError, which
 * stops further children from starting and suppresses OnComplete.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communications.Job;
using Communications.Messages;
using log4net;
using TransferConnector.Interfaces;
using TransferConnector.LocalModel;
using TransferConnector.RemoteModel;
using TransferConnector.Utils;
using Communications.Dialogs;

namespace Communications.Client.ClientJob
{
    public class GroupUploadJob : ClientTransferJob
    {
        public event Action<string, long, int> OnProgress;
        public event Action OnComplete;
        public event Action<string, string, string> OnError;
        public event Action<string, string> OnFileStart;

        /// <summary>
        /// Counts only children still pending; once Run clears Jobs this reports zero.
        /// </summary>
        public override int RemainingJobs
        {
            get
            {
                lock (Jobs)
                {
                    return Jobs.Where(s => !s.IsCompleted && !s.IsCancelled).Sum(s => s.RemainingJobs);
                }
            }
        }
        /// <summary>
        /// Reports whether a queued single-file or folder job already uses this local path.
        /// </summary>
        public bool AlreadyInUse(string srcPath)
        {
            lock (Jobs)
            {
                foreach (var job in Jobs)
                {
                    FileUploadJob uploadJob = job as FileUploadJob;
                    if (uploadJob != null)
                    {
                        // Plain string equality, so paths that differ only in case or separator
                        // style do not match.
                        if (uploadJob.SourceFile == srcPath)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        FolderUploadJob folderJob = job as FolderUploadJob;
                        if (folderJob != null && folderJob.SrcPath == srcPath)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        private readonly Layers.ClientTransportLayer _transportLayer;
        private readonly string _destPath;
        private readonly string _srcDirectory;
        private readonly List<FileSystemInfo> _uploadList;
        /// <summary>
        /// Streams opened for top-level single files. Each is closed by its job's OnComplete
        /// handler, and all are closed again when Run ends.
        /// </summary>
        private readonly List<FileStream> _openedFiles = new List<FileStream>();
        /// <summary>
        /// Set by any child's error handler or by a folder read failure. Once set, no further child
        /// is started and OnComplete is not raised.
        /// </summary>
        private bool _isError = false;

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Child jobs; also the lock object for the progress totals.
        /// </summary>
        public List<ClientTransferJob> Jobs
        {
            get;
        } = new List<ClientTransferJob>();

        public GroupUploadJob(Communications.Layers.ClientTransportLayer transportLayer, string destPath, string srcDirectory, List<IShellItem> list)
        {
            this.TotalJobs = 0;
            _transportLayer = transportLayer;
            _destPath = destPath;
            _srcDirectory = srcDirectory;
            _uploadList = new List<FileSystemInfo>();
            foreach (var item in list)
            {
                // Every item must be a LocalShellItem, otherwise this cast throws; folders and
                // files are wrapped as DirectoryInfo or FileInfo by the item's IsFolder flag.
                LocalItemInfo target = ((LocalShellItem)item).Target;
                if (target.IsFolder)
                {
                    _uploadList.Add(new DirectoryInfo(target.FullName));
                }
                else
                {
                    _uploadList.Add(new FileInfo(target.FullName));
                }
            }
        }

 
        protected override async Task Run()
        {
            var filesList = new List<FileInformation>();
            var folderBatch = new List<string>();
            // Fills both lists and Jobs. Folders are added before their files and subfolders, so
            // each parent path precedes its children in folderBatch.
            PrepareUploadGroup(folderBatch, filesList);
            // The folder-creation request is awaited before the upload batch is sent; its reply is
            // not examined.
            await _transportLayer.SendMessageAsync(ExchangeMessage.CreateFolder(folderBatch), CancellationToken.None, true);
            // Only an OK reply described as "ACK" that carries an Info tree leads to the conflict
            // check; otherwise every prepared job runs without prompting.
            var exchangeMessageResponse = await _transportLayer.SendMessageAsync(ExchangeMessage.UploadBatch(filesList, _destPath), CancellationToken.None, true);
            bool ignoreAll = false;
            if (exchangeMessageResponse != null && exchangeMessageResponse.IsOK && exchangeMessageResponse.Description == "ACK"
                 && exchangeMessageResponse.Info != null)
            {
                // Remote files are keyed by their path relative to _destPath, in lower case, so
                // the match with local entries ignores case. Example: "/dst/A/x.txt" with
                // _destPath "/dst" gives "/a/x.txt". A later entry with the same key replaces an
                // earlier one.
                var flatList = FileFolderUtils.GetFlatList(exchangeMessageResponse.Info);
                Dictionary<string, RemoteFileInfo> baseDic = new Dictionary<string, RemoteFileInfo>();
                foreach (var remoteFileInfo in flatList)
                {
                    var key = RemoveBasePath(remoteFileInfo.FullName, _destPath).ToLower();
                    baseDic[key] = remoteFileInfo;
                }
                // Local entries with no remote counterpart are left as they are.
                foreach (var file in filesList)
                {
                    RemoteFileInfo rfi = null;
                    baseDic.TryGetValue(RemoveBasePath(file.FullName, _destPath).ToLower(), out rfi);
                    if (rfi != null)
                    {
                        // After a decline-for-all choice, every later conflicting file is removed
                        // without asking.
                        if (ignoreAll)
                        {
                            lock (Jobs)
                            {
                                foreach (ClientTransferJob j in Jobs)
                                {
                                    //Client have already file with same name (server file has priority)
                                    MultipleFileUploadJob fileUploadJob = j as MultipleFileUploadJob;
                                    if (fileUploadJob != null)
                                    {
                                        // Batch entries are matched by combining the batch's
                                        // remote folder with the entry name and comparing that to
                                        // the file's remote FullName exactly.
                                        fileUploadJob.FileInfo.RemoveAll(information =>
                                           PathEx.Combine(fileUploadJob.RemotePath, information.Name) == file.FullName);
                                    }
                                }
                                // The null-conditional yields null for other job types, and null
                                // never equals zero, so only emptied batch jobs are dropped;
                                // single-file jobs are then removed by matching their metadata
                                // object.
                                Jobs.RemoveAll(j => (j as MultipleFileUploadJob)?.FileInfo.Count == 0);
                                Jobs.RemoveAll(j => (j as FileUploadJob)?.ItemInfo == file);
                            }
                            continue;
                        }

                        //Ask user
                        try
                        {
                            // The event is static on FileUploadJob, so dialogs from all holders of
                            // that event are shown one at a time. The finally block releases it on
                            // every path out of the try, including the break and continue
                            // statements.
                            await FileUploadJob.msgBoxEvent.WaitOne();
                            OverwriteDialog.Show(file.Name, file.ModifiedDateTime, file.Length,
                                rfi.Name, rfi.Attributes.ModifiedDateTime, rfi.Length, this);

                            // Overwrite-for-all ends the conflict loop, so every remaining
                            // conflicting file keeps its job and is uploaded.
                            if (OverwriteDialog.Instance.Overwrite && OverwriteDialog.Instance.DoForAll)
                            {
                                break;
                            }
                            // Reached only when the choice was not overwrite-for-all, so this test
                            // always holds here; a single overwrite leaves the job in place.
                            if (OverwriteDialog.Instance.Overwrite == false || OverwriteDialog.Instance.DoForAll == false)
                            {
                                // Declining removes only the job or batch entry of this file;
                                // batch entries match by their folder and name, as on the
                                // ignore-all path.
                                if (!OverwriteDialog.Instance.Overwrite)
                                {
                                    lock (Jobs)
                                    {
                                        foreach (var job in Jobs.ToArray())
                                        {
                                            if (job is FileUploadJob)
                                            {
                                                if (((FileUploadJob)job).ItemInfo != file)
                                                {
                                                    continue;
                                                }
                                                Jobs.Remove(job);
                                                break;
                                            }
                                            else
                                            {
                                                var multipleFileUploadJob = job as MultipleFileUploadJob;
                                                if (multipleFileUploadJob != null)
                                                {
                                                    bool removed = false;
                                                    foreach (FileInfo fileInfo in multipleFileUploadJob.FileInfo)
                                                    {
                                                        if (PathEx.Combine(multipleFileUploadJob.RemotePath, fileInfo.Name) == file.FullName)
                                                        {
                                                            // Removal is followed at once by break, so the list
                                                            // is never enumerated again after being changed.
                                                            multipleFileUploadJob.FileInfo.Remove(fileInfo);
                                                            removed = true;
                                                            break;
                                                        }
                                                    }
                                                    // A batch left with no entries is dropped whole.
                                                    if (multipleFileUploadJob.FileInfo.Count == 0)
                                                    {
                                                        Jobs.Remove(multipleFileUploadJob);
                                                    }
                                                    if (removed)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // Decline-for-all switches on the silent removal path for all
                                // later conflicts.
                                if (OverwriteDialog.Instance.DoForAll)
                                {
                                    ignoreAll = true;
                                }
                            }
                            // Cancel in the dialog marks the group cancelled and ends the loop: no
                            // child starts, Jobs is cleared and the streams are closed. OnComplete
                            // is still raised unless an error occurred.
                            if (OverwriteDialog.Instance.Cancel)
                            {
                                //Cancel all files synchronization
                                IsCancelled = true;
                                break;
                            }
                            // Moves to the next file; the finally block still releases the dialog
                            // event first.
                            continue;

                        }
                        catch (Exception e)
                        {
                            // An exception while prompting is logged and the loop goes on with the
                            // next file.
                            Log.Error(e.Message, e);
                        }
                        finally
                        {
                            // Paired with the WaitOne above.
                            FileUploadJob.msgBoxEvent.Set();
                        }
                    }
                }
            }

            if (IsCancelled == false)
            {
                var pendingJobs = new List<Task>();
                foreach (var job in Jobs.ToArray())
                {
                    // After a child error, children not yet started are removed instead of
                    // started; running ones are left to finish.
                    if (!_isError && IsCancelled == false)
                    {
                        pendingJobs.Add(job.RunJobAsync());
                    }
                    else
                    {
                        lock (Jobs)
                        {
                            Jobs.Remove(job);
                        }
                    }

                    //wait if concurrency level reached and remove completed jobs
                    if (pendingJobs.Count >= 4)
                    {
                        // Keeps at most four children running; each later start waits until any
                        // running task finishes.
                        await Task.WhenAny(pendingJobs.ToArray()).ConfigureAwait(false);
                    }
                    pendingJobs.RemoveAll(s => s.IsCompleted || s.IsFaulted || s.IsCanceled);
                }

                // Awaiting rethrows the exception of a faulted task still in the list, in which
                // case the cleanup below does not run.
                await Task.WhenAll(pendingJobs.ToArray()).ConfigureAwait(false);
            }
            lock (Jobs)
            {
                // Cleared so RemainingJobs reports zero and a later Cancel finds no children.
                Jobs.Clear();
            }
            // Files of jobs that were skipped or never started are closed here.
            _openedFiles.ForEach(stream => stream.Close());
            // A cancelled run without errors still counts as complete.
            if (!_isError )
            {
                OnComplete?.Invoke();
            }
        }

        /// <summary>
        /// Strips destPath only when it is a prefix of fullName and leaves the separator after it.
        /// Example: "/dst/a.txt" with "/dst" gives "/a.txt"; any other path is returned unchanged.
        /// </summary>
        private string RemoveBasePath(string fullName, string destPath)
        {
            if (fullName.StartsWith(destPath))
            {
                return fullName.Remove(0, destPath.Length);
            }
            else
            {
                return fullName;
            }
        }
        public override void Cancel()
        {
            base.Cancel();
            ClientTransferJob[] children;
            // Children are copied under the lock and cancelled outside it, so their cancel logic
            // does not run while Jobs is locked.
            lock (Jobs)
                children = Jobs.ToArray();
            foreach (var job in children)
            {
                if (!job.IsCancelled && !job.IsCompleted)
                {
                    job.Cancel();
                }               
            }
        }

        private void NotifyProgress(string fileName, long bytesSentPerFile, int bytesSent)
        {
            int progress;
            long totalBytes;
            lock (Jobs)
            {
                // Example: BytesSentTotal 300, chunk 100, TotalLength 800 gives 400 / 800 * 100 =
                // 50.
                progress = (int)((this.BytesSentTotal + bytesSent) * 1f / this.TotalLength * 100);
                totalBytes = this.BytesSentTotal + bytesSent;
                this.BytesSentTotal += bytesSent;
            }
            OnProgress?.Invoke(fileName, totalBytes, progress);
        }

        private void PrepareUploadGroup(List<string> folderBatch, List<FileInformation> fileBatch)
        {
            if (IsCancelled)
            {
                return;
            }
            // Reset before the walk; TotalLength is passed by reference into the recursion so that
            // folder files add to the same total.
            TotalLength = 0;
            foreach (FileSystemInfo fsi in _uploadList)
            {
                // Selected items that no longer exist are only logged; they are not counted and
                // get no job.
                if (fsi.Exists == false)
                {
                    Log.Warn("File does not exists");
                    continue;
                }
                DirectoryInfo di = fsi as DirectoryInfo;
                if (di != null)
                {
                    // Counts each top-level folder here and each subfolder inside the recursion.
                    FoldersDownloaded++;
                    UploadFolderRecursively(_destPath, di,ref TotalLength, Jobs, folderBatch, fileBatch);
                }
                else
                {
                    var file = fsi as FileInfo;
                    if (file != null)
                    {
                        FilesDownloaded++;
                        try
                        {
                            // The stream stays open while the job is queued and is closed from
                            // the job's OnComplete handler, or when the group ends.
                            var fs = file.OpenRead();
                            _openedFiles.Add(fs);
                            var job = new FileUploadJob(_transportLayer, this, file.FullName, file.Name, _destPath, file.Length, file);
                            // The remote FullName built here is what the conflict check in Run
                            // compares against.
                            FileInformation fi = new FileInformation
                            {
                                CreateDateTime = file.CreationTime,
                                ModifiedDateTime = file.LastWriteTime,
                                IsArchive = (file.Attributes & FileAttributes.Archive) != 0,
                                IsHidden = (file.Attributes & FileAttributes.Hidden) != 0,
                                IsReadonly = (file.Attributes & FileAttributes.ReadOnly) != 0,
                                FullName = PathEx.Combine(_destPath, file.Name),
                                Name = file.Name,
                                RemotePath = _destPath,
                                Length = file.Length
                            };
                            TotalLength += fi.Length;
                            job.ItemInfo = fi;
                            fileBatch.Add(fi);
                            job.OnProgress += (x, y, z) =>
                            {
                                NotifyProgress(file.Name, x, z);
                            };
                            // The flag from the job tells whether the upload was cancelled; in
                            // both cases this file's stream is closed.
                            job.OnComplete += (cancelled) =>
                            {
                                if (cancelled)
                                {
                                    Logger.Instance.Log("File cancelled: " + file.Name);
                                }
                                else
                                {
                                    Logger.Instance.Log("File sent: " + file.Name);
                                }
                                fs.Close();
                            };
                            // Any child error marks the whole group as failed and is forwarded to
                            // the group's listeners.
                            job.OnError += (localPath, remotePath, errorMsg) =>
                            {
                                this._isError = true;
                                OnError?.Invoke(localPath, remotePath, errorMsg);
                            };
                            job.UploadStarted += OnFileStart;
                            lock (Jobs)
                            {
                                Jobs.Add(job);
                                this.TotalJobs += job.TotalJobs;
                            }
                        }
                        catch (IOException)
                        {
                            // An IOException opening or preparing the file shows an error box and
                            // skips the file; it has already been counted in FilesDownloaded.
                            Logger.Instance.Log("File " + file.Name + " read failure!");
                            MessageBox.Show("File " + file.Name + " read failure!",
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Adds one folder and, recursively, its subfolders: the folder's remote path and file
        /// metadata go into the batches, and its files are grouped into single or batch jobs.
        /// </summary>
        private void UploadFolderRecursively(string destPath, DirectoryInfo ldi, ref long totalLength, List<ClientTransferJob> jobs, List<string> folderBatch, List<FileInformation> fileBatch)
        {
            if (IsCancelled)
            {
                return;
            }

            // The path relative to _srcDirectory is appended to destPath. Example: _srcDirectory
            // "C:\src" and folder "C:\src\a\b" give "\a\b", trimmed to "a\b", so destFolder is
            // PathEx.Combine(destPath, "a\b").
            string dest = RemoveBasePath(ldi.FullName, _srcDirectory);
            string destFolder = PathEx.Combine(destPath, dest.TrimStart(new[] { '\\', '/' }));

            // Added before the files and subfolders, so the folder list runs from parents down to
            // children.
            folderBatch.Add(destFolder);
            FileInfo[] files = ldi.GetFiles();
            // All files of the folder are counted at once, before any job is built.
            FilesDownloaded += files.Length;
            int batchStart = 0;
            while (batchStart < files.Length)
            {
                try
                {
                    long batchSize = 0;
                    int batchEnd = batchStart;
                    // A window takes at most 500 files and stops before the running size would
                    // reach MAXIMUM_TRANSMIT_UNIT. A first file at or above the limit gives an
                    // empty window, so that file goes to the single-file branch.
                    while (batchEnd < files.Length && batchEnd - batchStart < 500)
                    {

                        if (batchSize + files[batchEnd].Length >= Utils.Consts.MAXIMUM_TRANSMIT_UNIT)
                        {
                            break;
                        }
                        batchSize += files[batchEnd].Length;
                        batchEnd++;
                    }

                    // More than three files in the window become one batch job. Otherwise only the
                    // first file gets its own job and the window is rebuilt from the next file.
                    // Example: sizes [huge, 1, 1, 1, 1] give a single job, then a batch of four.
                    if (batchEnd - batchStart > 3)
                    {
                        List<FileInfo> fileInfos = new List<FileInfo>();
                        List<FileInformation> fileInformations = new List<FileInformation>();
                        batchSize = 0;
                        for (int i = batchStart; i < batchEnd; i++)
                        {
                            FileInfo file = files[i];
                            FileInformation fi = new FileInformation
                            {
                                CreateDateTime = file.CreationTime,
                                ModifiedDateTime = file.LastWriteTime,
                                IsArchive = (file.Attributes & FileAttributes.Archive) != 0,
                                IsHidden = (file.Attributes & FileAttributes.Hidden) != 0,
                                IsReadonly = (file.Attributes & FileAttributes.ReadOnly) != 0,
                                FullName = PathEx.Combine(destFolder, file.Name),
                                Name = file.Name,
                                RemotePath = destFolder,
                                Length = file.Length
                            };
                            batchSize += file.Length;
                            fileInfos.Add(file);
                            fileInformations.Add(fi);
                            fileBatch.Add(fi);
                        }
                        // batchSize is recomputed over the same files the window accepted, so it
                        // stays below MAXIMUM_TRANSMIT_UNIT.
                        totalLength += batchSize;
                        MultipleFileUploadJob job = new MultipleFileUploadJob(_transportLayer, this, destFolder,
                            fileInformations, fileInfos, ldi, (int)batchSize);
                        job.OnProgress += (x, y, z) =>
                        {
                            // Progress and log lines for a batch name only its first file.
                            NotifyProgress(fileInfos[0].Name, x, z);
                        };
                        job.OnComplete += (cancelled) =>
                        {
                            if (cancelled)
                            {
                                Logger.Instance.Log("File cancelled: " + fileInfos[0].Name);
                            }
                            else
                            {
                                Logger.Instance.Log("File sent: " + fileInfos[0].Name);
                            }
                        };
                        job.OnError += (localPath, remotePath, errorMsg) =>
                        {
                            this._isError = true;
                            OnError?.Invoke(localPath, remotePath, errorMsg);
                        };
                        job.UploadStarted += OnFileStart;
                        lock (jobs)
                        {
                            jobs.Add(job);
                        }
                        // The next window starts right after this batch.
                        batchStart = batchEnd;
                    }
                    else
                    {
                        // Small windows send only their first file here; the remaining files are
                        // reconsidered in the next window.
                        FileInfo file = files[batchStart];
                        FileInformation fi = new FileInformation
                        {
                            CreateDateTime = file.CreationTime,
                            ModifiedDateTime = file.LastWriteTime,
                            IsArchive = (file.Attributes & FileAttributes.Archive) != 0,
                            IsHidden = (file.Attributes & FileAttributes.Hidden) != 0,
                            IsReadonly = (file.Attributes & FileAttributes.ReadOnly) != 0,
                            FullName = PathEx.Combine(destFolder, file.Name),
                            Name = file.Name,
                            RemotePath = destFolder,
                            Length = file.Length
                        };
                        totalLength += fi.Length;
                        var job = new FileUploadJob(_transportLayer, this, file.FullName, file.Name, destFolder, file.Length, file);
                        job.ItemInfo = fi;
                        fileBatch.Add(fi);
                        job.OnProgress += (x, y, z) =>
                        {
                            NotifyProgress(file.Name, x, z);
                        };
                        job.OnComplete += (cancelled) =>
                        {
                            if (cancelled)
                            {
                                Logger.Instance.Log("File cancelled: " + file.Name);
                            }
                            else
                            {
                                Logger.Instance.Log("File sent: " + file.Name);
                            }
                        };
                        job.OnError += (localPath, remotePath, errorMsg) =>
                        {
                            this._isError = true;
                            OnError?.Invoke(localPath, remotePath, errorMsg);
                        };
                        job.UploadStarted += OnFileStart;
                        lock (jobs)
                        {
                            jobs.Add(job);
                            this.TotalJobs += job.TotalJobs;
                        }
                        // Advances by one file, so the next window begins with the following file.
                        batchStart++;
                    }
                }
                catch (IOException ex)
                {
                    Logger.Instance.Log("File " + files[batchStart].Name + " read failure!");
                    // A read failure cancels the whole group, marks it failed and reports the
                    // file, then returns without handling the rest of this folder or its
                    // subfolders.
                    Cancel();
                    _isError = true;
                    OnError?.Invoke(files[batchStart].Name, "", "Fail to read File " + files[batchStart].Name + "." + ex.Message);
                    return;
                }
            }
            // Subfolders are walked depth first after this folder's own files, sharing the same
            // lists and total.
            foreach (DirectoryInfo subDir in ldi.GetDirectories())
            {
                FoldersDownloaded++;
                UploadFolderRecursively(destPath, subDir, ref totalLength, jobs, folderBatch, fileBatch);
            }
        }
    }  
}
