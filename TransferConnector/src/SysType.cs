namespace TransferConnector.Utils
{
    /// <summary>
    /// Operating system of the remote machine, as Settings.RemoteOS holds it.
    /// </summary>
    public enum SysType
    {
        Win,
        Mac
    }
}
