/*
 * Base for a transfer job that runs once through RunJobAsync, which calls the subclass's Run
 * unless Cancel was called first. In every case IsCompleted is set and Done is signalled. A thread
 * waiting on Done therefore wakes after the job ends, fails or is skipped.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Communications.Layers;
using Communications.Messages;
using Communications.Utils;
using Communications.WebSockets;
using TransferConnector.LocalModel;
using TransferConnector.Utils;

namespace Communications.Job
{
    public abstract class ClientTransferJob
    {
        public int TotalJobs { get; set; } = 1;
        public int ChannelId { get; set; } = -1;
        public bool IsCompleted = false;
        public bool IsCancelled = false;
        public long TotalLength = 0;
        public abstract int RemainingJobs { get; }

        protected abstract Task Run();
        public int FoldersDownloaded { get; set; } = 0;
        public int FilesDownloaded { get; set; } = 0;
        public long BytesReceivedTotal { get; set; } = 0;
        public long BytesSentTotal { get; set; } = 0;

        public virtual void Cancel()
        {
            IsCancelled = true;
        }

         /// <summary>
         /// An AutoResetEvent releases one waiter per Set and then resets itself.
         /// </summary>
         internal System.Threading.AutoResetEvent Done = new System.Threading.AutoResetEvent(false);

        public async Task RunJobAsync()
        {
            
            if (!IsCancelled)
            {
                try
                {
                    // An exception from Run still passes through finally, so completion is
                    // signalled, and then the exception reaches the caller.
                    await Run().ConfigureAwait(false);
                }
                finally
                {
                    IsCompleted = true;
                    Done.Set();
                }
            }
            else
            {
                // A job cancelled before starting is marked complete without running, so waiters
                // on Done are not left blocked.
                IsCompleted = true;
                Done.Set();
            }
        }
    }
}
