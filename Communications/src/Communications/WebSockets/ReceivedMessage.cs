/*
 * Carries one received WebSocket chunk: data buffer, valid byte count, end-of-message flag and
 * type.
 */
using System.Net.WebSockets;

namespace Communications.WebSockets
{
    public class ReceivedMessage
    {
        public byte[] Buffer { get; set; }
        public int Count { get; set; }
        public bool IsFinal { get; set; }
        public WebSocketMessageType MessageType { get; set; }
    }
}
