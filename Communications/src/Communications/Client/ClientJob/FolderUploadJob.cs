using Communications.Dialogs;
using Communications.Job;
using Communications.Layers;
using Communications.Messages;
using Communications.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TransferConnector.Utils;

namespace Communications.Client.ClientJob
{
    public class FolderUploadJob : ClientTransferJob
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static List<string> transferFolders = new List<string>();
        private readonly ClientTransportLayer _transportLayer;
        private readonly DirectoryInfo _di;
        private long _bytesSentTotal;
        private bool _isError = false;

        public string DestPath { get; }
        public string SrcPath { get; }

        public FolderUploadJob(ClientTransportLayer transportLayer, string destPath, DirectoryInfo di, long totalLength)
        {
            TotalJobs = 0;
            _transportLayer = transportLayer;
            DestPath = destPath;
            _di = di;
            SrcPath = di.FullName;
            TotalLength = totalLength;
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
                List<string> folderBatch = new List<string>();
                List<FileInformation> fileBatch = new List<FileInformation>();

                var folderName = _di?.Name ?? "";
                UploadFolderRecursively(DestPath, _di, folderBatch, fileBatch);
                await _transportLayer.SendMessageAsync(ExchangeMessage.CreateFolder(folderBatch), System.Threading.CancellationToken.None, true);
                var ack = await _transportLayer.SendMessageAsync(ExchangeMessage.UploadBatch(fileBatch, PathEx.Combine(DestPath, folderName)), System.Threading.CancellationToken.None, true);
                var ignoreAll = false;
                if (ack != null && ack.IsOK && ack.Description == "ACK" && ack.Info != null)
                {
                    var lst = FileFolderUtils.GetFlatList(ack.Info);
                    foreach (var f in fileBatch)
                    {
                        var destFile = lst.Find(x => x.FullName == f.FullName);
                        if (destFile != null)
                        {
                            if (ignoreAll)
                            {
                                lock (jobs)
                                {
                                    foreach (var transferJob in jobs)
                                    {
                                        if (transferJob is MultipleFileUploadJob mfj)
                                            mfj.FileInfo.RemoveAll(information => PathEx.Combine(mfj.RemotePath, information.Name) == f.FullName);
                                    }

                                    jobs.RemoveAll(j => (j as MultipleFileUploadJob)?.FileInfo.Count == 0);
                                    jobs.RemoveAll(j => (j as FileUploadJob)?.ItemInfo == f);
                                }
                                continue;
                            }

                            try
                            {
                                await FileUploadJob.msgBoxEvent.WaitOne();
                                OverwriteDialog.Show(f.Name, f.ModifiedDateTime, f.Length, destFile.Name, destFile.Attributes.ModifiedDateTime, destFile.Length, this);
                                if ((!OverwriteDialog.Instance.Overwrite || !OverwriteDialog.Instance.DoForAll))
                                {
                                    if (!OverwriteDialog.Instance.Overwrite)
                                    {
                                        lock (jobs)
                                        {
                                            foreach (var job in jobs.ToArray())
                                            {
                                                if (job is FileUploadJob fujob)
                                                {
                                                    if (fujob.ItemInfo != f) continue;
                                                    jobs.Remove(job);
                                                    break;
                                                }
                                                else if (job is MultipleFileUploadJob mfj)
                                                {
                                                    var skipped = false;
                                                    foreach (var fileInfo in mfj.FileInfo)
                                                    {
                                                        if (PathEx.Combine(mfj.RemotePath, fileInfo.Name) == f.FullName)
                                                        {
                                                            mfj.FileInfo.Remove(fileInfo);
                                                            skipped = true;
                                                            break;
                                                        }
                                                    }
                                                    if (mfj.FileInfo.Count == 0)
                                                        jobs.Remove(mfj);
                                                    if (skipped)
                                                        break;
                                                }
                                            }
                                        }

                                        if (OverwriteDialog.Instance.DoForAll)
                                        {
                                            ignoreAll = true;
                                        }
                                    }

                                    if (OverwriteDialog.Instance.Cancel)
                                    {
                                        IsCancelled = true;
                                        break;
                                    }

                                    continue;
                                }

                                break;
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex.Message, ex);
                            }
                            finally
                            {
                                FileUploadJob.msgBoxEvent.Set();
                            }
                        }
                    }
                }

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

            return;
        }

        private string RemoveBasePath(string fullName, string destPath)
        {
            if (fullName.StartsWith(destPath))
                return fullName.Remove(0, destPath.Length);
            return fullName;
        }

        public override void Cancel()
        {
            base.Cancel();
            Job.ClientTransferJob[] children;
            lock (jobs)
                children = jobs.ToArray();
            foreach (Job.ClientTransferJob job in children)
            {
                if (!job.IsCancelled && !job.IsCompleted)
                {
                    job.Cancel();
                }
            }
        }

        private void NotifyProgress(string fileName, int bytesSent)
        {
            int progress;
            long bytesTransferred;
            lock (jobs)
            {
                progress = (int)(((this._bytesSentTotal + bytesSent) * 1f / TotalLength) * 100);
                bytesTransferred = this._bytesSentTotal + bytesSent;
                this._bytesSentTotal += bytesSent;
                BytesSentTotal = this._bytesSentTotal;
            }
            OnProgress?.Invoke(fileName, bytesTransferred, progress, bytesSent);
        }

        private List<Job.ClientTransferJob> jobs = new List<Job.ClientTransferJob>();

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

        private void UploadFolderRecursively(string destPath, DirectoryInfo ldi, List<string> folderBatch, List<FileInformation> fileBatch)
        {
            if (IsCancelled)
                return;

            var newFolderOnServer = RemoveBasePath(ldi.FullName, _di.Parent?.FullName ?? "");
            var newFolderPath = PathEx.Combine(destPath, newFolderOnServer.TrimStart(new[] { '\\', '/' }));
            folderBatch.Add(newFolderPath);
            FileInfo[] files = ldi.GetFiles();
            FilesDownloaded += files.Length;
            int i = 0;
            while (i < files.Length)
            {
                try
                {
                    long batchSize = 0;
                    int count = i;
                    for (; count < files.Length && (count - i) < 500; count++)
                    {
                        if (batchSize + files[count].Length >= Consts.MAXIMUM_TRANSMIT_UNIT)
                            break;
                        batchSize += files[count].Length;
                    }

                    if (count - i > 3)
                    {
                        FileInfo file = null;
                        var fileInfos = new List<FileInfo>();
                        var infos = new List<FileInformation>();
                        batchSize = 0;
                        for (int j = i; j < count; j++)
                        {
                            file = files[j];
                            var fInfo = new FileInformation()
                            {
                                CreateDateTime = file.CreationTime,
                                ModifiedDateTime = file.LastWriteTime,
                                IsArchive = (file.Attributes & FileAttributes.Archive) != 0,
                                IsHidden = (file.Attributes & FileAttributes.Hidden) != 0,
                                IsReadonly = (file.Attributes & FileAttributes.ReadOnly) != 0,
                                FullName = PathEx.Combine(newFolderPath, file.Name),
                                Name = file.Name,
                                RemotePath = newFolderPath,
                                Length = file.Length,
                            };
                            batchSize += file.Length;
                            fileInfos.Add(file);
                            infos.Add(fInfo);
                            fileBatch.Add(fInfo);
                        }

                        var multipleJob = new MultipleFileUploadJob(_transportLayer, this, newFolderPath, infos,
                            fileInfos, ldi, (int)batchSize);
                        multipleJob.OnProgress += (x, y, z) =>
                        {
                            NotifyProgress(file?.Name, z);
                        };
                        multipleJob.OnComplete += (cancelled) =>
                        {
                            if (cancelled)
                                TransferConnector.Utils.Logger.Instance.Log("File cancelled: " + fileInfos[0].Name);
                            else
                            {
                                TransferConnector.Utils.Logger.Instance.Log("File sent: " + fileInfos[0].Name);
                            }
                        };
                        multipleJob.OnError += (localPath, remotePath, errorMsg) =>
                        {
                            _isError = true;
                            OnError?.Invoke(localPath, remotePath, errorMsg);
                        };
                        multipleJob.UploadStarted += OnFileStart;
                        lock (jobs)
                        {
                            jobs.Add(multipleJob);
                            TotalJobs += multipleJob.TotalJobs;
                        }

                        i = count;
                    }
                    else
                    {

                        var file = files[i];
                        var fileInfo = new FileInformation()
                        {
                            CreateDateTime = file.CreationTime,
                            ModifiedDateTime = file.LastWriteTime,
                            IsArchive = (file.Attributes & FileAttributes.Archive) != 0,
                            IsHidden = (file.Attributes & FileAttributes.Hidden) != 0,
                            IsReadonly = (file.Attributes & FileAttributes.ReadOnly) != 0,
                            FullName = PathEx.Combine(newFolderPath, file.Name),
                            Name = file.Name,
                            RemotePath = newFolderPath,
                            Length = file.Length,
                        };
                        var job = new FileUploadJob(_transportLayer, this, file.FullName, file.Name,
                            newFolderPath, file.Length, file);
                        job.ItemInfo = fileInfo;
                        fileBatch.Add(fileInfo);
                        job.OnProgress += (x, y, z) => { NotifyProgress(file.Name, z); };
                        job.OnComplete += (cancelled) =>
                        {
                            if (cancelled)
                                TransferConnector.Utils.Logger.Instance.Log("File cancelled: " + file.Name);
                            else
                            {
                                TransferConnector.Utils.Logger.Instance.Log("File sent: " + file.Name);
                            }
                        };
                        job.OnError += (localPath, remotePath, errorMsg) =>
                        {
                            _isError = true;
                            OnError?.Invoke(localPath, remotePath, errorMsg);
                        };
                        job.UploadStarted += OnFileStart;
                        lock (jobs)
                        {
                            jobs.Add(job);
                            TotalJobs += job.TotalJobs;
                        }
                        
                        i++;
                    }

                }
                catch (IOException ioe)
                {
                    TransferConnector.Utils.Logger.Instance.Log("File " + files[i].Name + " read failure!");
                    Cancel();
                    _isError = true;
                    OnError?.Invoke(files[i].Name, "", "Fail to read File " + files[i].Name + "." + ioe.Message);
                    return;
                }
            }

            foreach (DirectoryInfo dir in ldi.GetDirectories())
            {
                FoldersDownloaded++;
                UploadFolderRecursively(destPath, dir, folderBatch, fileBatch);
            }
        }
    }
}
