namespace Communications.Messages
{
    /// <summary>
    /// Positions of fields in a file information array; MAX is the count, 7.
    /// </summary>
    public enum FileInfoIndex
    {
        CREATED_DATE = 0,
        MODIFIED_DATE = 1,
        IS_ARCHIVE = 2,
        IS_HIDDEN = 3,
        IS_READONLY = 4,
        LENGTH = 5,
        FULL_NAME = 6,
        MAX = 7
    }
}
