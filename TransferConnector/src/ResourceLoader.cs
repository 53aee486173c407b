namespace TransferConnector.Utils
{
    /// <summary>
    /// Texts of the transfer window, read from the program's resources. A missing key gives an
    /// empty string, not the key.
    /// </summary>
    public sealed class ResourceLoader
    {
        public static ResourceLoader Instance { get; } = new ResourceLoader();

        private ResourceLoader()
        { }

        public string LoadString(string key)
        {
            return Properties.Resources.ResourceManager.GetString(key) ?? string.Empty;
        }
    }
}
