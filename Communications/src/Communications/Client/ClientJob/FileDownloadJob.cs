#region

#if (TRACE || DEBUG)
using System.Diagnostics;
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
    public class FileDownloadJob : ClientTransferJob
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static AutoResetEvent msgBoxEvent = new AutoResetEvent(true);
        private readonly CancellationTokenSource _streamReceiveCancellation = new CancellationTokenSource();

        private readonly RemoteFileInfo _rfi;
        private readonly ClientTransportLayer _transportLayer;
        private readonly ClientTransferJob _parentJob;
        private readonly long _destLength;

        public string DestFileName { get; }

        public event Action<string, long, int, int> OnProgress;
        public event Action OnComplete;
        public event Action<string, string, string> OnError;
        public event Action<string, string> DownloadStarted;

        public override int RemainingJobs => 1;

        public string RemotePath { get; set; }

        public FileDownloadJob(RemoteFileInfo rfi, ClientTransportLayer transportLayer, ClientTransferJob parentJob, string remotePath, string destFileName, long destLength)
        {
            FilesDownloaded = 1;
            TotalJobs = 1;
            _rfi = rfi;
            _transportLayer = transportLayer;
            _parentJob = parentJob;
            RemotePath = remotePath;
            DestFileName = destFileName;
            _destLength = destLength;
            TotalLength =destLength;
        }

        private static List<string> transferFiles = new List<string>(); 

        protected override async Task Run()
        {
            if (File.Exists(DestFileName))
            {
                msgBoxEvent.WaitOne();
                try
                {
                    if (OverwriteDialog.AllIgnore.Contains(_parentJob))
                    {
                        return;
                    }
                    else if (OverwriteDialog.AllOverWrite.Contains(_parentJob)) { }
                    else if (!OverwriteDialog.AllIgnore.Contains(_parentJob))
                    {
                        var fi = new FileInfo(DestFileName);
                        OverwriteDialog.Show(_rfi.Name, _rfi.Attributes?.CreateDateTime ?? _rfi.AccessTime, _rfi.Length, fi.DirectoryName, fi.CreationTime, fi.Length, _parentJob);
                        if (!OverwriteDialog.Instance.Overwrite)
                        {
                            IsCancelled = true;
                        }

                        if (OverwriteDialog.Instance.Cancel)
                        {
                            IsCancelled = true;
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

            if (IsCancelled)
            {
                OnComplete?.Invoke();
                return;
            }

            string fullPath = DestFileName;

            lock (transferFiles)
            {
                if (!transferFiles.Contains(fullPath))
                {
                    transferFiles.Add(fullPath);
                }
                else
                {
                    OnError?.Invoke(DestFileName, RemotePath, "File "+DestFileName+" is already being transmitted.");
                    OnComplete?.Invoke();
                    return;
                }
            }

            try
            {
                bool rc;  
                if (_parentJob == null)
                {
                    var requestMessage = ExchangeMessage.DownloadFile(RemotePath);
                    var resultMessage = await _transportLayer.SendMessageAsync(requestMessage, _streamReceiveCancellation.Token, true).ConfigureAwait(false);
                    rc = resultMessage?.IsOK ?? false;
                    if (!rc)
                        OnError?.Invoke(DestFileName, fullPath, resultMessage?.Description ?? "The host did not answer");
                }
                else
                {
                    rc = true;
                }

                if (rc)
                {
                    try
                    {
                        rc = await ClientTransferManager.Instance.DownloadFile(this, RemotePath, DestFileName, _rfi.Attributes, n =>
                        {
                            BytesReceivedTotal += n;
                            OnProgress?.Invoke(Path.GetFileName(DestFileName), BytesReceivedTotal, (int)Math.Min(100, Math.Max((BytesReceivedTotal * 100) / Math.Max(_destLength, 1), 0)), (int)n);
                        }, _destLength, _streamReceiveCancellation, errorMsg => OnError?.Invoke(DestFileName, fullPath, errorMsg)).ConfigureAwait(false);
                    }
                    catch(Exception e)
                    {
                        Trace.WriteLine(e);
                        rc = false;
                        OnError?.Invoke(DestFileName, fullPath, e.InnerException?.Message ?? e.Message);
                    }
                }
                if (!rc)
                    IsCancelled = true;

                if (!IsCancelled)
                {
                    Log.Info("File "+DestFileName+" - OnComplete");
                    DownloadStarted?.Invoke(DestFileName, fullPath);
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
                OnError?.Invoke(DestFileName, fullPath, e.InnerException?.Message ?? e.Message);
            }
            finally
            {
              lock (transferFiles)
                transferFiles.Remove(fullPath);
            }

            
        }

        public override async void Cancel()
        {
            base.Cancel();
            _streamReceiveCancellation.Cancel();
        }

        
    }
}
