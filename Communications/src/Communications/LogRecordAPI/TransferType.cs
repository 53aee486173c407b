/*
 * Distinguishes upload (1) from download (2); no member has the value zero.
 */
namespace Communications.LogRecordAPI
{
    public enum TransferType
    {
        UPLOAD = 1,
        DOWNLOAD = 2
    }
}
