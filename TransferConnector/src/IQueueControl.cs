using System.Threading.Tasks;
using Communications.Job;

namespace TransferConnector.Interfaces
{
    /// <summary>
    /// A transfer's entry in the main form's queue: it runs its Job and shows its progress.
    /// </summary>
    public interface IQueueControl
    {
        ClientTransferJob Job { get; set; }
        Task Proceed();
        void SetCustomText(string text);
        void SetTransmitName(string name, bool isDownload);
        void UpdateStatus(long bytesTransferred, int progress, string fileName);
        void SetErrorState(string errorMsg);
        void Invalidate();
    }
}
