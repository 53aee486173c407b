/*
 * Abstract holder for a local file or folder entry, with level and length kept alongside the name
 * and path.
 */
namespace TransferConnector.LocalModel
{
    public abstract class LocalItemInfo
    {
        public bool   IsSystemFolder { get; set; }
        public string FullName       { get; set; }
        public string Name           { get; set; }
        public virtual bool IsFile   { get; set; }
        public virtual bool IsFolder { get; set; }
        public int    Level          { get; set; }
        public long   Length         { get; set; }
    }
}
