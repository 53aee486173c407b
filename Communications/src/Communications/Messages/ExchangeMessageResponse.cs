using TransferConnector.RemoteModel;

namespace Communications.Messages
{
    /// <summary>
    /// The host's answer to an ExchangeMessage, matched to it by MsgId.
    /// </summary>
    public class ExchangeMessageResponse
    {
        public bool IsOK { get; set; }
        public string MsgId { get; set; }
        public string Description { get; set; }
        public RemoteDirectoryInfo Info { get; set; }
        public long Length { get; set; }

        public static ExchangeMessageResponse CreateResponse(bool isOK, string msgId, string description)
        {
            return new ExchangeMessageResponse { IsOK = isOK, MsgId = msgId, Description = description };
        }
    }
}
