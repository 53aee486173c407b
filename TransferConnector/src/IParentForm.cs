using TransferConnector.Controls;

namespace TransferConnector.Interfaces
{
    /// <summary>
    /// The transfer window as its file panes see it.
    /// </summary>
    public interface IParentForm
    {
        LocalFileSystemControl LocalFileSystemControl1 { get; }
        IQueueControl AddQueueControl();
        void Completed(IQueueControl queueControl);
        void JobFailed();
        bool AlreadyInUse(string path, bool isRemote);
    }
}
