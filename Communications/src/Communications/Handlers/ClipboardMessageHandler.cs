/*
 * Puts data received from the peer onto the local Windows clipboard. Text and images are set at
 * once on a short-lived STA thread, and the handler waits for that thread. Files arrive one per
 * message: each is written to the temp folder and its path is gathered in tmpFiles. A later
 * sync-complete message places the whole gathered list on the clipboard as a file drop list and
 * then empties it. Order therefore matters: every CLIPBOARD_FILE of a set must arrive before its
 * CLIPBOARD_SYNC_COMPLETE.
 */
using System;
using System.Collections.Specialized;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Communications.Messages;
using Communications.Utils;
using TransferConnector.Utils;

namespace Communications.Handlers
{
    public class ClipboardMessageHandler : ServerMessageHandler
    {
        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        public override MessageType[] GetMessageTypes()
        {
            return new MessageType[]
            {
                MessageType.CLIPBOARD_IMAGE, MessageType.CLIPBOARD_TEXT, MessageType.CLIPBOARD_FILE, MessageType.CLIPBOARD_SYNC_COMPLETE
            };
        }

        public override async Task<ExchangeMessageResponse> HandleMessage(ExchangeMessage message, CancellationToken token)
        {
            // Types not listed in GetMessageTypes return null, so no reply is sent.
            switch (message.MessageType)
            {
                case MessageType.CLIPBOARD_TEXT:
                    return await ProceedClipboardTextAsync(message,token);
                case MessageType.CLIPBOARD_IMAGE:
                    return await ProceedClipboardImageAsync(message,token);
                  case MessageType.CLIPBOARD_FILE:
                    return await ProceedClipboardFileAsync(message, token);
                case MessageType.CLIPBOARD_SYNC_COMPLETE:
                    return await ProceedClipboardFileSyncComplete(message, token);
            }

            return null;
        }

        /// <summary>
        /// Returns null at once, so no reply is sent for sync-complete. The thread is not joined,
        /// so the clipboard may be set after this method returns.
        /// </summary>
        private async Task<ExchangeMessageResponse> ProceedClipboardFileSyncComplete(ExchangeMessage msg,
            CancellationToken token)
        {
            Thread thread = new Thread(()=>
            {
                // Locking tmpFiles stops file messages handled meanwhile from adding paths while
                // the list is handed over and cleared.
                lock (tmpFiles)
                {
                    try
                    {
                        if (tmpFiles.Count > 0)
                        {
                            Clipboard.SetFileDropList(tmpFiles);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.Message, e);
                    }


                    // The list is cleared even when setting the clipboard fails, so the next set
                    // of files starts from an empty list.
                    tmpFiles.Clear();
                }
            });
            // Clipboard calls need an STA thread, and the handler's own thread is not assumed to
            // be one.
            thread.SetApartmentState(ApartmentState.STA);
            
            thread.Start();
            return null;
        }

        /// <summary>
        /// Shared between file messages and the sync-complete thread, and guarded by locking on
        /// itself.
        /// </summary>
        private StringCollection tmpFiles = new StringCollection();
        
        private async Task<ExchangeMessageResponse> ProceedClipboardFileAsync(ExchangeMessage msg,
            CancellationToken token)
        {
           
            // Both paths are made absolute before comparing. A name such as "..\x" that climbs out
            // of the temp folder resolves to a path without the temp prefix and is rejected.
            var tempPath = Path.GetFullPath(Path.GetTempPath());
            var toFile = Path.GetFullPath(PathEx.Combine(tempPath, msg.Name));
            // The length test also rejects a name that resolves to the temp folder itself, such as
            // an empty name or ".".
            if (toFile.Length <= tempPath.Length ||
                !toFile.StartsWith(tempPath, StringComparison.OrdinalIgnoreCase))
            {
                Log.Error("Clipboard file name resolves outside the temp folder: " + msg.Name);
                return ExchangeMessageResponse.CreateResponse(false, msg.MsgId, "");
            }
            // The path is listed before the write is attempted, so it is in tmpFiles even if the
            // write below throws.
            lock (tmpFiles)
                tmpFiles.Add(toFile);
            try
            {
                // Missing Data decodes to zero bytes and writes an empty file. An existing file
                // with the same name is overwritten.
                File.WriteAllBytes(toFile, Convert.FromBase64String(msg.Data ?? ""));
                return ExchangeMessageResponse.CreateResponse(true, msg.MsgId, "ACK");
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }
           

            return ExchangeMessageResponse.CreateResponse(false, msg.MsgId, "");
        }

        private async Task<ExchangeMessageResponse> ProceedClipboardImageAsync(ExchangeMessage msg,
            CancellationToken token)
        {
            // The Base64 decoding happens on the calling thread; only image creation and the
            // clipboard call run on the STA thread.
            MemoryStream ms = new MemoryStream(Convert.FromBase64String(msg.Data));
            SetClipboard(() => Clipboard.SetImage(System.Drawing.Image.FromStream(ms)));
            // ACK is returned even if setting the clipboard failed, because SetClipboard only logs
            // errors.
            return ExchangeMessageResponse.CreateResponse(true, msg.MsgId, "ACK");
        }

        private async Task<ExchangeMessageResponse> ProceedClipboardTextAsync(ExchangeMessage msg,
            CancellationToken token)
        {
            SetClipboard(() => Clipboard.SetText(msg.Data));
            return ExchangeMessageResponse.CreateResponse(true, msg.MsgId, "ACK");
        }

        /// <summary>
        /// The clipboard takes data only on an STA thread; this one ends when it is set.
        /// </summary>
        private void SetClipboard(Action set)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    set();
                }
                catch (Exception e)
                {
                    Log.Error(e.Message, e);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Joining makes the handler wait until the clipboard call finishes, so the ACK goes
            // out afterwards.
            thread.Join();
        }
    }
}
