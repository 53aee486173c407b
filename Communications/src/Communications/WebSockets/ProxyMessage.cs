namespace Communications.WebSockets
{
  /// <summary>
  /// Notice the relay sends on a new connection: its text starts with "Connection established
  /// with " and connection_id names the connection.
  /// </summary>
  public class ProxyMessage
  {
    public string connection_id { get; set; }
  }
}
