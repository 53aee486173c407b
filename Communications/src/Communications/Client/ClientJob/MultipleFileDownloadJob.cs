#region

#if (TRACE || DEBUG)
using System.Reflection;
#endif
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Communications.Dialogs;
using Communications.Job;
using Communications.Layers;
using Communications.Messages;
using Communications.WebSockets;
using TransferConnector.RemoteModel;
using TransferConnector.Utils;

#endregion

namespace Communications.Client.ClientJob
{
    public class MultipleFileDownloadJob : ClientTransferJob
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static AutoResetEvent msgBoxEvent = new AutoResetEvent(true);
        private readonly CancellationTokenSource _streamReceiveCancellation = new CancellationTokenSource();

        private readonly List<FileInformation> _rfi;
        private readonly ClientTransportLayer _transportLayer;
        private readonly ClientTransferJob _parentJob;
        private readonly long _destLength;
        private bool _allIgnored;

        public List<string> DestFileNames { get; }

        public event Action<string, long, int, int> OnProgress;
        public event Action OnComplete;
        public event Action<string, string, string> OnError;
        public event Action<string, string> DownloadStarted;

        public override int RemainingJobs => DestFileNames.Count;

        public string RemotePath { get; set; }

        public MultipleFileDownloadJob(List<FileInformation> rfi, ClientTransportLayer transportLayer, ClientTransferJob parentJob, string remotePath, List<string> destFileNames, long destLength)
        {
            _rfi = rfi;
            _transportLayer = transportLayer;
            _parentJob = parentJob;
            RemotePath = remotePath;
            DestFileNames = destFileNames;
            _destLength = destLength;
            TotalJobs = rfi.Count;
            TotalLength = destLength;
        }

        private static List<string> transferFiles = new List<string>(); 

        protected override async Task Run()
        {
            var remoteFiles = new List<string>();
            var newRfi = new List<FileInformation>();
            var destFiles = new List<string>();
            var fullFilePaths = new List<string>();
            var fileSizes = new List<int>();
            for (int index = 0; index < DestFileNames.Count; index++)
            {
                var destFileName = DestFileNames[index];
                if (File.Exists(destFileName))
                {
                    msgBoxEvent.WaitOne();
                    try
                    {
                        if (OverwriteDialog.AllIgnore.Contains(_parentJob) || _allIgnored)
                        {
                            continue;
                        }
                        else if (OverwriteDialog.AllOverWrite.Contains(_parentJob)) { }
                        else if (!OverwriteDialog.AllIgnore.Contains(_parentJob))
                        {
                            var fi = new FileInfo(destFileName);
                            var item = _rfi[index];
                            OverwriteDialog.Show(item.Name, item.CreateDateTime, item.Length, fi.DirectoryName, fi.CreationTime, fi.Length, _parentJob);
                            if (OverwriteDialog.Instance.Cancel)
                            {
                                IsCancelled = true;
                                continue;
                            }

                            if (OverwriteDialog.Instance.Overwrite == false)
                            {
                                continue;
                            }

                        }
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

                if (!IsCancelled)
                {
                    remoteFiles.Add(_rfi[index].RemotePath);
                    destFiles.Add(destFileName);
                    newRfi.Add(_rfi[index]);
                    fileSizes.Add((int)_rfi[index].Length);
                    var fullPath = _rfi[index].RemotePath;
                    fullFilePaths.Add(fullPath);

                    lock (transferFiles)
                    {
                        if (!transferFiles.Contains(fullPath))
                        {
                            transferFiles.Add(fullPath);
                        }
                        else
                        {
                            // The file belongs to the other job; the ones this job took are freed.
                            fullFilePaths.RemoveAt(fullFilePaths.Count - 1);
                            transferFiles.RemoveAll(fullFilePaths.Contains);
                            OnError?.Invoke(destFileName, RemotePath, "File " + destFileName + " is already being transmitted.");
                            OnComplete?.Invoke();
                            return;
                        }
                    }
                }

            }

            if (remoteFiles.Count == 0)
            {
                OnComplete?.Invoke();
                return;
            }

            try
            {
                var rc = true;
                try
                {
                    rc = await ClientTransferManager.Instance.DownloadMultipleFiles(this, RemotePath, remoteFiles, fileSizes, destFiles, newRfi, n =>
                    {
                        BytesReceivedTotal += n;
                        OnProgress?.Invoke(Path.GetFileName(DestFileNames[0]), BytesReceivedTotal, (int)Math.Min(100, Math.Max((BytesReceivedTotal * 100) / Math.Max(_destLength, 1), 0)), (int)n);
                    }, _destLength, _streamReceiveCancellation, errorMsg => OnError?.Invoke(DestFileNames[0], fullFilePaths[0], errorMsg)).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Error(e.Message, e);
                    rc = false;
                    OnError?.Invoke(DestFileNames[0], fullFilePaths[0], e.InnerException?.Message ?? e.Message);
                }

                if (!rc)
                    IsCancelled = true;

                if (!IsCancelled)
                {
                    Log.Info("File " + DestFileNames[0] + " - OnComplete");
                    DownloadStarted?.Invoke(DestFileNames[0], fullFilePaths[0]);
                    OnComplete?.Invoke();
                }
                else
                {
                    OnComplete?.Invoke();
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
                OnError?.Invoke(DestFileNames[0], fullFilePaths[0], e.InnerException?.Message ?? e.Message);
            }
            finally
            {
                lock (transferFiles)
                {
                    foreach (var s in fullFilePaths)
                    {
                        transferFiles.Remove(s);
                    }
                }
            }
        }

        public override async void Cancel()
        {
            base.Cancel();
            _streamReceiveCancellation.Cancel();
        }
    }
}
