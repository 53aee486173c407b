/*
 * Enumerates client platforms with codes one through six; no member is zero.
 */
namespace Communications.LogRecordAPI
{
    public enum APIViewerType
    {
        Windows = 1,
        Mac = 2,
        Ios = 3,
        Android = 4,
        Browser = 5,
        Linux = 6
    }

}
