/*
 * Wraps a ClientWebSocket to the relay. ConnectAsync replaces the socket and reads the relay's
 * greeting, ReceiveAsync assembles one message up to a size limit, and the send methods write text
 * or binary frames. SendStreamAsync pushes a file as 64 KiB binary messages, then reads until an
 * ACK or NACK text arrives. ReceiveStreamAsync spreads incoming binary messages across one or more
 * files by their sizes before replying "ACK msgId". Each reconnect replaces _ws, so every method
 * works on the current socket, and only connecting is serialized, by _connectLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communications.Messages;
using log4net;
using Newtonsoft.Json;

namespace Communications.WebSockets
{
  /// <summary>
  /// One client connection to the relay. Commands travel as text, file contents as binary
  /// messages; the receiver of a stream answers "ACK id" when every byte is written, or a text
  /// starting with "NACK" that fails the stream on the other side.
  /// </summary>
  public class WebSocketWrapper
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Size of the receive buffer and of each binary message SendStreamAsync sends.
    /// </summary>
    private const int ChunkSize = 64 * 1024;

    private readonly Uri _uri;
    private readonly bool _isLocal;
    /// <summary>
    /// When true, ReceiveAsync disconnects after a text containing the relay's "No Pong message
    /// received in response" notice.
    /// </summary>
    private readonly bool _closeConnectionOnPingTimeout;
    /// <summary>
    /// One permit, so concurrent ConnectAsync calls cannot dispose each other's socket; a waiting
    /// caller then finds the socket Open and returns at once.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1);

    public ClientWebSocket _ws = new ClientWebSocket();
    /// <summary>
    /// A cached flag, not the live socket state: set by ConnectAsync, cleared by Disconnect and by
    /// ReceiveAsync on a close or error.
    /// </summary>
    public bool IsConnected { get; set; }
    public int AddressID { get; }
    public string CurrentConnectionId { get; set; }

    private WebSocketWrapper(Uri uri, bool isLocal, int addressId, bool closeConnectionOnPingTimeout)
    {
      _uri = uri;
      _isLocal = isLocal;
      AddressID = addressId;
      _closeConnectionOnPingTimeout = closeConnectionOnPingTimeout;
    }

    /// <summary>
    /// With connectAfterCreate the connect is started without being awaited and with wait false, so
    /// it is a single attempt whose failure is only logged; the returned wrapper may still be
    /// connecting.
    /// </summary>
    public static WebSocketWrapper Create(Uri uri, bool isLocal, int addressId, bool closeConnectionOnPingTimeout = false, bool connectAfterCreate = false)
    {
      var wrapper = new WebSocketWrapper(uri, isLocal, addressId, closeConnectionOnPingTimeout);
      if (connectAfterCreate)
        wrapper.ConnectAsync(false, CancellationToken.None);
      return wrapper;
    }

    /// <summary>
    /// Opens a new connection unless one is open; with wait it retries until connected or the
    /// token is cancelled. The relay's first message names the connection.
    /// </summary>
    public async Task<bool> ConnectAsync(bool wait, CancellationToken token)
    {
      await _connectLock.WaitAsync(token).ConfigureAwait(false);
      try
      {
        // A new ClientWebSocket starts in state None, so the first call always enters the loop; an
        // Open socket skips straight to the result.
        while (_ws.State != WebSocketState.Open)
        {
          try
          {
            // A ClientWebSocket can connect only once, so each attempt disposes the old one and
            // uses a fresh instance.
            _ws.Dispose();
            _ws = new ClientWebSocket();
            await _ws.ConnectAsync(_uri, token).ConfigureAwait(false);
            // The relay's first message is consumed here; if it lacks the notice,
            // CurrentConnectionId keeps its previous value.
            var greeting = await ReceiveAsync(token, Utils.Consts.MAXIMUM_TRANSMIT_UNIT).ConfigureAwait(false);
            var text = greeting == null ? "" : Encoding.UTF8.GetString(greeting.Buffer);
            if (text.Contains("Connection established with "))
              CurrentConnectionId = JsonConvert.DeserializeObject<ProxyMessage>(text)?.connection_id;
            Log.Info(AddressID + "|Connected " + _uri + (_isLocal ? " (LAN)" : "") + "|" + CurrentConnectionId);
          }
          catch (Exception e) when (!token.IsCancellationRequested)
          {
            Log.Warn(AddressID + "|Connect failed " + _uri + "|" + e.Message);
            // Without wait, one failed attempt ends the loop and the method returns false.
            if (!wait)
              break;
            // Cancelling the token during this pause throws out of the method, since the catch
            // block is not itself guarded.
            await Task.Delay(500, token).ConfigureAwait(false);
          }
        }
        IsConnected = _ws.State == WebSocketState.Open;
        return IsConnected;
      }
      finally
      {
        _connectLock.Release();
      }
    }

    public async Task SendTextAsync(string text, CancellationToken token)
    {
      await _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, token).ConfigureAwait(false);
    }

    public async Task SendBytesAsync(byte[] bytes, bool endOfMessage, CancellationToken token)
    {
      await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, endOfMessage, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one message of at most maxSize bytes; null once the connection is closed.
    /// </summary>
    public async Task<ReceivedMessage> ReceiveAsync(CancellationToken token, int maxSize)
    {
      // Never larger than ChunkSize: with maxSize 1 MiB the buffer is 64 KiB and a full message
      // takes up to 16 reads.
      var buffer = new byte[Math.Min(maxSize, ChunkSize)];
      using (var ms = new MemoryStream())
      {
        WebSocketReceiveResult result;
        do
        {
          try
          {
            // Each read is limited to the room left below maxSize, so the stream never exceeds it:
            // with maxSize 100000 and 65536 bytes held, the next read takes at most 34464.
            result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer, 0, Math.Min(buffer.Length, maxSize - (int)ms.Length)), token).ConfigureAwait(false);
          }
          catch (Exception)
          {
            IsConnected = false;
            throw;
          }
          // A close frame gives null, which callers treat as a closed connection.
          if (result.MessageType == WebSocketMessageType.Close)
          {
            IsConnected = false;
            return null;
          }
          ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage && ms.Length < maxSize);

        var message = new ReceivedMessage
        {
          Buffer = ms.ToArray(),
          Count = (int)ms.Length,
          IsFinal = result.EndOfMessage,
          MessageType = result.MessageType
        };
        if (_closeConnectionOnPingTimeout && message.MessageType == WebSocketMessageType.Text &&
            Encoding.UTF8.GetString(message.Buffer).Contains("No Pong message received in response"))
        {
          // The notice is still returned to the caller after the disconnect.
          await Disconnect().ConfigureAwait(false);
        }
        return message;
      }
    }

    public async Task Disconnect()
    {
      IsConnected = false;
      // A close frame may be sent only in these states; Abort follows in every case, so the next
      // ConnectAsync replaces the socket.
      if (_ws.State == WebSocketState.Open || _ws.State == WebSocketState.CloseReceived)
      {
        try
        {
          await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
          Log.Warn(e.Message);
        }
      }
      _ws.Abort();
    }

    /// <summary>
    /// Sends the file at filePath as binary messages and waits for the receiver's answer.
    /// </summary>
    public async Task SendStreamAsync(string name, string filePath, Action<int> bytesSent, string msgId, CancellationTokenSource cancellation)
    {
      Log.Info(AddressID + "|Sending " + name + "|" + msgId);
      var buffer = new byte[ChunkSize];
      using (var stream = File.OpenRead(filePath))
      {
        int len;
        while ((len = await stream.ReadAsync(buffer, 0, buffer.Length, cancellation.Token).ConfigureAwait(false)) > 0)
        {
          // SendBytesAsync sends the whole array, so the last, shorter read is copied to an
          // exact-length array; each chunk is a complete binary message.
          var chunk = new byte[len];
          Array.Copy(buffer, chunk, len);
          await SendBytesAsync(chunk, true, cancellation.Token).ConfigureAwait(false);
          // Progress is reported per chunk sent, before the receiver acknowledges anything.
          bytesSent?.Invoke(len);
        }
      }
      // Binary messages and texts other than ACK or NACK are skipped; any text starting with "ACK"
      // ends the wait, and the msgId after it is not compared.
      while (true)
      {
        var answer = await ReceiveAsync(cancellation.Token, Utils.Consts.MAXIMUM_TRANSMIT_UNIT).ConfigureAwait(false);
        if (answer == null)
          throw new IOException("Connection closed before " + name + " was received");
        var text = answer.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(answer.Buffer) : "";
        CheckFailure(text);
        if (text.StartsWith("ACK"))
          return;
      }
    }

    public Task<bool> ReceiveStreamAsync(string fileName, FileInformation info, Action<long> bytesReceived, long totalLength,
      bool append, string msgId, CancellationTokenSource cancellation)
    {
      // The single file becomes one-element lists, with totalLength as that file's size.
      return ReceiveStreamAsync(new List<string> { fileName }, new List<long> { totalLength }, new List<FileInformation> { info },
        bytesReceived, append, msgId, cancellation);
    }

    public Task<bool> ReceiveStreamAsync(List<string> files, List<int> fileSizes, List<FileInformation> info, Action<long> bytesReceived,
      long totalLength, bool append, string msgId, CancellationTokenSource cancellation)
    {
      return ReceiveStreamAsync(files, fileSizes.ConvertAll(size => (long)size), info, bytesReceived, append, msgId, cancellation);
    }

    /// <summary>
    /// Writes the incoming bytes into the files one after another, each taking its size, then
    /// applies their dates and attributes and acknowledges. A failed or cancelled stream leaves
    /// no partial file behind.
    /// </summary>
    private async Task<bool> ReceiveStreamAsync(List<string> files, List<long> fileSizes, List<FileInformation> info, Action<long> bytesReceived,
      bool append, string msgId, CancellationTokenSource cancellation)
    {
      Log.Info(AddressID + "|Receiving " + files.Count + " file(s)|" + msgId);
      // index is the current file and written its bytes so far; message and offset track the
      // current binary message, whose leftover bytes may feed the next file.
      int index = 0;
      long written = 0;
      FileStream stream = null;
      ReceivedMessage message = null;
      int offset = 0;
      try
      {
        while (index < files.Count)
        {
          if (stream == null)
          {
            Directory.CreateDirectory(Path.GetDirectoryName(files[index]));
            // written restarts at 0 even in append mode, so each size counts only the bytes this
            // stream adds to its file.
            stream = new FileStream(files[index], append ? FileMode.Append : FileMode.Create, FileAccess.Write);
            written = 0;
          }
          // Checked before reading, so a zero-length file is finished without consuming a message.
          if (written == fileSizes[index])
          {
            stream.Dispose();
            stream = null;
            ApplyFileInformation(files[index], info?[index]);
            index++;
            continue;
          }
          if (message == null || offset == message.Count)
          {
            message = await ReceiveAsync(cancellation.Token, Utils.Consts.MAXIMUM_TRANSMIT_UNIT).ConfigureAwait(false);
            offset = 0;
            if (message == null)
              throw new IOException("Connection closed during the transfer");
            // Text during a stream carries no file bytes: a NACK throws, anything else is dropped.
            if (message.MessageType == WebSocketMessageType.Text)
            {
              CheckFailure(Encoding.UTF8.GetString(message.Buffer));
              message = null;
              continue;
            }
          }
          // Takes the smaller of what is left in the message and what the file still needs: sizes
          // 100 and 200 fed by one 300-byte message write 100 bytes, close the first file, then
          // write 200 from offset 100.
          int count = (int)Math.Min(message.Count - offset, fileSizes[index] - written);
          await stream.WriteAsync(message.Buffer, offset, count).ConfigureAwait(false);
          offset += count;
          written += count;
          bytesReceived?.Invoke(count);
        }
        // Sent only after every file is closed and stamped.
        await SendTextAsync("ACK " + msgId, cancellation.Token).ConfigureAwait(false);
        return true;
      }
      catch (Exception) when (index < files.Count)
      {
        stream?.Dispose();
        File.Delete(files[index]);
        if (cancellation.IsCancellationRequested)
          return false;
        throw;
      }
    }

    private static void CheckFailure(string text)
    {
      if (text.StartsWith("NACK"))
        throw new IOException(text.Substring(4));
    }

    private static void ApplyFileInformation(string file, FileInformation info)
    {
      // Without info or a creation date, the file keeps the times set by writing it.
      if (info?.Fields[(int)FileInfoIndex.CREATED_DATE] == null)
        return;
      File.SetCreationTime(file, info.CreateDateTime);
      File.SetLastWriteTime(file, info.ModifiedDateTime);
      var attributes = File.GetAttributes(file);
      // Each of the three flags is set or cleared to match info; other attributes are kept.
      attributes = info.IsArchive ? attributes | FileAttributes.Archive : attributes & ~FileAttributes.Archive;
      attributes = info.IsHidden ? attributes | FileAttributes.Hidden : attributes & ~FileAttributes.Hidden;
      attributes = info.IsReadonly ? attributes | FileAttributes.ReadOnly : attributes & ~FileAttributes.ReadOnly;
      File.SetAttributes(file, attributes);
    }
  }
}
