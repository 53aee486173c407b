/*
 * Drives the client side of a transfer session, and Connect must run first because it creates the
 * ClientTransportLayer that every other method sends through. Each server operation builds an
 * ExchangeMessage, awaits SendMessageAsync and reduces the reply to IsOK or to its Info. The job
 * methods construct a download or upload job, attach the caller's callbacks, wrap completion with
 * logging, and return the job to the caller. Clipboard methods push text, PNG images or file bytes
 * as single messages, and Disconnect can ask the host to close before dropping the transport.
 */
using Communications.Client.ClientJob;
using Communications.Layers;
using Communications.Messages;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TransferConnector.Interfaces;
using TransferConnector.RemoteModel;
using TransferConnector.Utils;

namespace TransferConnector.Communications
{

    public class TransferClient : ClientServerCommunicationBase
    {

        #region Layers

        /// <summary>
        /// Null until Connect runs, so most operations then throw NullReferenceException, while the
        /// two directory queries catch it, log it and return null.
        /// </summary>
        internal ClientTransportLayer _transportLayer;

        #endregion

        public TransferClient(string socketAddress)
            : base(socketAddress)
        {
        }

        public override async Task<bool> Connect(CancellationToken token, int addressId, bool isLocal)
        {
            // Each call builds a fresh transport layer from the stored address;
            // TransferServer.Connect passes false where this passes true to ConnectAsync.
            _transportLayer = new ClientTransportLayer(commandSocketAddress, addressId, isLocal);
            return await _transportLayer.ConnectAsync(true, token).ConfigureAwait(false);
        }


        #region Server Operations

        public async Task<bool> CreateFolderAsync(string path, CancellationToken token)
        {
            Logger.Instance.Log("Creating remote folder " + path);

            var msg = ExchangeMessage.CreateFolder(path);
            var response = await _transportLayer.SendMessageAsync(msg, token, true).ConfigureAwait(false);
            // The reply is dereferenced without a null check, so a null response reaches the
            // caller as NullReferenceException.
            return response.IsOK;
        }

        public async Task<bool> DeleteFolderAsync(string path, CancellationToken token)
        {
            Logger.Instance.Log("Deleting remote folder " + path);

            var msg = ExchangeMessage.DeleteFolder(path);
            // Without ConfigureAwait(false), the continuation resumes on the caller's
            // synchronization context, if one exists.
            var response = await _transportLayer.SendMessageAsync(msg, token, true);
            return response.IsOK;
        }

        public async Task<bool> DeleteFileAsync(string path, CancellationToken token)
        {
            Logger.Instance.Log("Deleting remote file " + path);

            var msg = ExchangeMessage.DeleteFile(path);
            var response = await _transportLayer.SendMessageAsync(msg, token, true).ConfigureAwait(false);
            return response.IsOK;
        }

        public async Task<bool> RenameFolderAsync(string path, string newName, CancellationToken token)
        {
            Logger.Instance.Log("Renaming remote folder " + path + " to " + newName);

            var msg = ExchangeMessage.RenameFolder(path, newName);
            var response = await _transportLayer.SendMessageAsync(msg, token, true).ConfigureAwait(false);
            return response.IsOK;
        }

        public async Task<bool> RenameFileAsync(string path, string newName, CancellationToken token)
        {
            Logger.Instance.Log("Renaming remote file " + path + " to " + newName);

            var msg = ExchangeMessage.RenameFile(path, newName);
            var response = await _transportLayer.SendMessageAsync(msg, token, true).ConfigureAwait(false);
            return response.IsOK;
        }

        /// <summary>
        /// Returns Info only when the reply is non-null and IsOK; a failed reply, a null reply or
        /// any exception (logged by its message) all give null, so callers cannot tell these cases
        /// apart.
        /// </summary>
        public async Task<RemoteDirectoryInfo> GetRemoteDirInfoAsync(string path, bool includeSubItems, bool isDesktop, bool isPC, CancellationToken token)
        {
            try
            {
                Logger.Instance.Log("GetRemoteDirInfoAsync Started");
                var msg = ExchangeMessage.GetItem(path, includeSubItems, isDesktop, isPC);
                Logger.Instance.Log("GetRemoteDirInfoAsync complete-1");
                // Overrides whatever GetItem set: icons are requested for an empty or null path,
                // the desktop or the PC view, e.g. a non-empty path with both flags false sends
                // IncludeIcons false.
                msg.IncludeIcons = string.IsNullOrEmpty(path) || isDesktop || isPC;
                var response = await _transportLayer.SendMessageAsync(msg, token, true).ConfigureAwait(false);
                Logger.Instance.Log("GetRemoteDirInfoAsync completed-2");
                return response?.IsOK == true ? response.Info : null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex.Message);
            }
            return null;
        }

        public async Task<RemoteDirectoryInfo> GetRecursiveRemoteDirInfoAsync(string path, CancellationToken token)
        {
            try
            {
                // Sub-items are always requested and the desktop and PC flags are always false;
                // IsRecursive is then set on top, with icons switched off.
                var msg = ExchangeMessage.GetItem(path, true, false, false);
                msg.IncludeIcons = false;
                msg.IsRecursive = true;
                var response = await _transportLayer.SendMessageAsync(msg, token, true).ConfigureAwait(false);
                return response?.IsOK == true ? response.Info : null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Tells the host to stop the transfer running on the given channel.
        /// </summary>
        public async Task<bool> CancelTransferAsync(int channelId, CancellationToken token)
        {
            Logger.Instance.Log("Cancelling the transfer on channel " + channelId);

            var response = await _transportLayer.SendMessageAsync(ExchangeMessage.CancelTransfer(channelId), token, true).ConfigureAwait(false);
            // Only an OK reply counts as success; a null response gives false instead of throwing.
            return response?.IsOK == true;
        }

        #endregion

        #region Transfers

        /// <summary>
        /// filePath and fileName appear only in log lines; the job itself gets rfi, remotePath,
        /// destPath, destLength and a null second argument.
        /// </summary>
        public FileDownloadJob StartDownloadSingleFileJob(RemoteFileInfo rfi, string filePath, string fileName, string destPath, string remotePath, long destLength, Action<string, long, int, int> onProgress, Action onComplete, Action<string, string> downloadStarted, Action<string, string, string> downloadFailed)
        {

            Logger.Instance.Log("Downloading file " + remotePath + " to " + filePath);

            var job = new FileDownloadJob(rfi, _transportLayer, null, remotePath, destPath, destLength);
            job.OnProgress += onProgress;
            // onComplete must be non-null, since the wrapper invokes it directly after logging the
            // file name.
            job.OnComplete += () =>
            {
                Logger.Instance.Log("File received: " + fileName);
                onComplete();
            };
            // Error and start callbacks are attached as given; a null delegate adds no handler.
            job.OnError += downloadFailed;
            job.DownloadStarted += downloadStarted;
            return job;
        }

        public FolderDownloadJob StartDownloadFolderJob(string destPath, RemoteDirectoryInfo rdi, Action<string, long, int, int> onProgress, Action onComplete, Action<string, string> downloadStarted, Action<string, string, string> downloadFailed)
        {

            Logger.Instance.Log("Downloading folder " + rdi.Name + " to " + destPath);
            // rdi must be non-null because its Name is logged first; unlike the single-file job,
            // this job receives the client itself rather than the transport layer.
            var job = new FolderDownloadJob(this, destPath, rdi);
            job.OnProgress += onProgress;
            job.OnComplete += () =>
            {
                Logger.Instance.Log("Folder downloaded: " + destPath);
                onComplete();
            };
            job.OnError += downloadFailed;
            job.OnFileStart += downloadStarted;
            return job;
        }

        /// <summary>
        /// FileInfo.Length is read here, so fi must name an existing file or this throws
        /// FileNotFoundException before any job is built.
        /// </summary>
        public FileUploadJob StartUploadSingleFileJob(FileInfo fi, string remotePath, Action<long, int, int> onProgress, Action onComplete, Action<string, string> uploadStarted, Action<string, string, string> uploadFailed)
        {

            string fileName = fi.Name;
            long totalLength = fi.Length;

            Logger.Instance.Log("Uploading remote file " + fileName + " to " + remotePath);
            var job = new FileUploadJob(_transportLayer, null, fi.FullName, fileName, remotePath, totalLength, fi);
            job.OnProgress += onProgress;
            job.UploadStarted += uploadStarted;
            // The flag separates cancellation from success: onComplete runs only when isCancelled
            // is false, and a cancelled upload is only logged.
            job.OnComplete += (bool isCancelled) =>
            {
                if (!isCancelled)
                {
                    Logger.Instance.Log("File sent: " + fileName);
                    onComplete();
                }
                else
                {
                    Logger.Instance.Log("File cancelled: " + fileName);
                }
            };

            job.OnError += uploadFailed;
            return job;
        }

        /// <summary>
        /// Group jobs report progress with three values instead of four and log nothing here; the
        /// download job receives this client, like the folder download.
        /// </summary>
        public GroupDownloadJob StartDownloadGroupJob(string destPath, List<IShellItem> list, Action<string, long, int> onProgress, Action onComplete, Action<string, string> downloadStarted, Action<string, string, string> downloadFailed)
        {
            var job = new GroupDownloadJob(this, destPath, list);
            job.OnProgress += onProgress;
            job.OnComplete += () =>
            {
                onComplete();
            };
            job.OnError += downloadFailed;
            job.OnFileStart += downloadStarted;
            return job;
        }


        public GroupUploadJob StartUploadGroupJob(string remotePath, string srcDirectory, List<IShellItem> list, Action<string, long, int> onProgress, Action onComplete, Action<string, string> uploadStarted, Action<string, string, string> uploadFailed)
        {
            // Group uploads, like folder and single-file uploads, take the transport layer
            // directly.
            var job = new GroupUploadJob(_transportLayer, remotePath, srcDirectory, list);
            job.OnProgress += onProgress;
            job.OnComplete += () =>
            {
                onComplete();
            };
            job.OnError += uploadFailed;
            job.OnFileStart += uploadStarted;
            return job;
        }

        /// <summary>
        /// totalLength comes from the caller and is not computed from di here.
        /// </summary>
        public FolderUploadJob StartUploadFolderJob(string destPath, DirectoryInfo di, long totalLength, Action<string, long, int, int> onProgress, Action onComplete, Action<string, string> uploadStarted, Action<string, string, string> uploadFailed)
        {

            Logger.Instance.Log("Uploading folder " + di.Name + " to " + destPath);

            var job = new FolderUploadJob(_transportLayer, destPath, di, totalLength);
            job.OnProgress += onProgress;
            job.OnComplete += () =>
            {
                Logger.Instance.Log("Folder uploaded: " + destPath);
                onComplete();
            };
            job.OnError += uploadFailed;
            job.OnFileStart += uploadStarted;
            return job;
        }


        #endregion



        #region Clipboard One Way
        public async Task SendClipboardTextAsync(string text, CancellationToken token)
        {
            // The reply is discarded, so only exceptions from sending reach the caller.
            await _transportLayer.SendMessageAsync(ExchangeMessage.ClipboardText(text), token, true).ConfigureAwait(false);
        }

        public async Task SendClipboardImageAsync(Image image, CancellationToken token)
        {
            using (var png = new MemoryStream())
            {
                // The image is re-encoded as PNG in memory whatever its source format, and ToArray
                // copies the whole buffer before sending.
                image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                await _transportLayer.SendMessageAsync(ExchangeMessage.ClipboardImage(png.ToArray()), token, true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends one file of the clipboard, length bytes read from stream; file is its name.
        /// </summary>
        public async Task UploadClipboardFileAsync(string file, FileStream stream, long length, CancellationToken token)
        {
            // The whole file is buffered in one array of length bytes, read from the stream's
            // current position.
            var content = new byte[length];
            int read = 0;
            // ReadAsync may return fewer bytes than asked, hence the loop; a zero count ends it
            // early and leaves the rest of content zeroed, e.g. length 100 with 60 bytes left
            // sends 60 file bytes then 40 zero bytes.
            while (read < length)
            {
                int count = await stream.ReadAsync(content, read, (int)(length - read), token).ConfigureAwait(false);
                if (count == 0)
                    break;
                read += count;
            }
            // Only the name part of file is sent, e.g. a full path ending in report.txt is sent as
            // report.txt.
            await _transportLayer.SendMessageAsync(ExchangeMessage.ClipboardFile(Path.GetFileName(file), content), token, true).ConfigureAwait(false);
        }

        public async Task CompleteClipboardFileUpload(CancellationToken token)
        {
            // Sent after the clipboard files, with false as SendMessageAsync's third argument
            // where every other call here passes true.
            await _transportLayer.SendMessageAsync(ExchangeMessage.ClipboardComplete(), token, false).ConfigureAwait(false);
        }

        #endregion

        public async Task Disconnect(bool exitHost, CancellationToken cancellationToken)
        {
            // The close request goes out only when exitHost is true and its reply is ignored; the
            // transport is then disconnected if that send completes without throwing.
            if (exitHost)
                await _transportLayer.SendMessageAsync(ExchangeMessage.CloseHost(), cancellationToken, true);
            await _transportLayer.Disconnect().ConfigureAwait(false);
        }
    }
}
