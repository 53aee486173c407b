/*
 * Carries the same six platform codes as APIViewerType, one through six.
 */
namespace Communications.LogRecordAPI
{
    public enum ViewerType
    {
        Windows = 1,
        Mac = 2,
        Ios = 3,
        Android = 4,
        Browser = 5,
        Linux = 6
    }

}
