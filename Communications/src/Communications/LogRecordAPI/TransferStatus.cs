/*
 * Codes a transfer outcome: aborted, success or failed, numbered from one.
 */
namespace Communications.LogRecordAPI
{
    public enum TransferStatus
    {
        ABORTED = 1,
        SUCCESS = 2,
        FAILED = 3
    }
}
