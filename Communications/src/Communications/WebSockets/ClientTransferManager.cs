/*
 * Keeps a fixed pool of socket pairs, one per configured index, and runs client-side file
 * transfers over them. Initialize builds each pair, starts its connections and posts it into a
 * BufferBlock queue. Each transfer method then takes one pair from that queue, uses the connected
 * private socket in preference to the public one, sends a text command, streams the data, and
 * posts the pair back in a finally block. Because a pair leaves the queue while in use, at most
 * SocketCount transfers run at once and further callers wait. Initialize must run before any
 * transfer, since the queue is null until then.
 */
using Communications.Job;
using Communications.Messages;
using Communications.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using TransferConnector.Utils;

namespace Communications.WebSockets
{
  /// <summary>
  /// Pairs the private-address and public-address connections built for one socket index;
  /// PrivateSocket stays null when its creation failed in Initialize.
  /// </summary>
  public class WebSocketSet
  {
    public WebSocketWrapper PublicSocket;
    public WebSocketWrapper PrivateSocket;
  }

  public class ClientTransferManager
  {
    /// <summary>
    /// Every pair by socket index, so Close can reach all sockets, including pairs that are
    /// currently out of the queue.
    /// </summary>
    private readonly Dictionary<int, WebSocketSet> _wrappers = new Dictionary<int, WebSocketSet>();
    private static readonly ILog Log =
        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Pairs not in use; a transfer waits here for a pair and must post it back when done, or the
    /// pool shrinks for good.
    /// </summary>
    private BufferBlock<WebSocketSet> _freeSockets;
    private bool _exit;
    /// <summary>
    /// Token for the private connects and for the public reconnects in the download and
    /// multiple-upload methods; Close cancels it.
    /// </summary>
    CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
    /// <summary>
    /// Single shared instance, created by the static initializer below.
    /// </summary>
    public static ClientTransferManager Instance
    {
      get
      {
        return _instance;
      }
    }

    private static ClientTransferManager _instance = new ClientTransferManager();

    /// <summary>
    /// Connections are started but not awaited, so this returns before any socket is connected; a
    /// transfer that finds neither socket connected reconnects the public one itself. A failure
    /// building the private socket is logged and leaves PrivateSocket null. A failure building the
    /// public socket ends the loop and faults the returned task, leaving later indices unbuilt.
    /// </summary>
    public async Task Initialize()
    {
      _freeSockets = new BufferBlock<WebSocketSet>();
      for (int i = 0; i < Settings.Instance.SocketCount; i++)
      {
        WebSocketWrapper wrapperPrivate = null;
        try
        {
          wrapperPrivate = WebSocketWrapper.Create(new Uri(Settings.Instance.CreateClientTransferPrivateAddresses(i)), true, i, connectAfterCreate: true);
          wrapperPrivate.ConnectAsync(true, _cancellationTokenSource.Token);
        }
        catch (Exception e)
        {
          Log.Error(e.Message, e);
        }
        var wrapper = WebSocketWrapper.Create(new Uri(Settings.Instance.CreateClientTransferAddresses(i)), false, i, connectAfterCreate: true);
        wrapper.ConnectAsync(true, CancellationToken.None);
        var set = new WebSocketSet { PrivateSocket = wrapperPrivate, PublicSocket = wrapper };
        _wrappers[i] = set;
        _freeSockets.Post(set);
      }
    }

    /// <summary>
    /// Cancels pending connects, then closes every public and private socket in turn. Each close
    /// error is logged on its own, so one failing socket does not stop the others.
    /// </summary>
    public async Task Close()
    {
      _cancellationTokenSource.Cancel();
      _exit = true;
      foreach (var socketWrapper in _wrappers)
      {
        try
        {
          await socketWrapper.Value.PublicSocket._ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "App Shuting down", CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
          Log.Error(e.Message, e);
        }
        if (socketWrapper.Value.PrivateSocket != null)
        {
          try
          {
            await socketWrapper.Value.PrivateSocket._ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "App Shuting down", CancellationToken.None).ConfigureAwait(false);
          }
          catch (Exception e)
          {
            Log.Error(e.Message, e);
          }
        }
      }
    }

    public async Task<bool> DownloadFile(ClientTransferJob job,
      string remotePath, string fileName, FileInformation info,
      Action<long> bytesReceived, long totalLength, CancellationTokenSource cancellation, Action<string> onErrorAction)
    {
      // A cancellation that is already requested returns false before a pair is taken from the
      // queue.
      if (cancellation.IsCancellationRequested) return false;
      // Waits without a cancellation token until a pair is free; a cancellation requested during
      // the wait is only seen by the check below.
      WebSocketSet ws = await _freeSockets.ReceiveAsync().ConfigureAwait(false);
      try
      {
        if (cancellation.IsCancellationRequested)
        {
          return false;
        }
        WebSocketWrapper activeWebSocketWrapper;
        // Prefers the private socket when connected, falls back to the public one, and as a last
        // resort reconnects the public one; if that fails the method returns false and the finally
        // block still puts the pair back.
        if (ws.PrivateSocket != null && ws.PrivateSocket.IsConnected)
        {
          activeWebSocketWrapper = ws.PrivateSocket;
        }
        else if (ws.PublicSocket.IsConnected)
        {
          activeWebSocketWrapper = ws.PublicSocket;
        }
        else
        {
          bool connected = await ws.PublicSocket.ConnectAsync(true, _cancellationTokenSource.Token).ConfigureAwait(false);
          if (connected)
          {
            activeWebSocketWrapper = ws.PublicSocket;
          }
          else
          {
            return false;
          }
        }
        // Records which socket index carries this job.
        job.ChannelId = activeWebSocketWrapper.AddressID;
        var downloadId = Guid.NewGuid().ToString("D");
        // The server splits this command at its last space, so the path may contain spaces while
        // the D-format GUID has none; e.g. GET /a b.txt 3f2504e0-4f89-11d3-9a0c-0305e82c3301
        // yields path /a b.txt.
        await activeWebSocketWrapper.SendTextAsync("GET " + remotePath + " " + downloadId, cancellation.Token).ConfigureAwait(false);
        return await activeWebSocketWrapper.ReceiveStreamAsync(fileName, info, bytesReceived,
          totalLength, false, downloadId, cancellation).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        Log.Error(e.Message, e);
        // Passes the inner exception's message to the caller when there is one, otherwise the
        // outer message.
        onErrorAction(e.InnerException?.Message ?? e.Message);
        return false;
      }
      finally
      {
        // Returns the pair to the queue on every exit path, including early returns and errors.
        _freeSockets.Post(ws);
      }
    }

    /// <summary>
    /// Same queue handling and socket choice as DownloadFile, but requests many files with one MGET
    /// command and passes all names and sizes to a single ReceiveStreamAsync call.
    /// </summary>
    public async Task<bool> DownloadMultipleFiles(ClientTransferJob job,
      string remoteFolderPath, List<string> remotePaths, List<int> fileSizes, List<string> fileName, List<FileInformation> info,
      Action<long> bytesReceived, long totalLength, CancellationTokenSource cancellation, Action<string> onErrorAction)
    {
      if (cancellation.IsCancellationRequested) return false;
      WebSocketSet ws = await _freeSockets.ReceiveAsync().ConfigureAwait(false);
      try
      {
        if (cancellation.IsCancellationRequested)
        {
          return false;
        }
        WebSocketWrapper activeWebSocketWrapper;
        if (ws.PrivateSocket != null && ws.PrivateSocket.IsConnected)
        {
          activeWebSocketWrapper = ws.PrivateSocket;
        }
        else if (ws.PublicSocket.IsConnected)
        {
          activeWebSocketWrapper = ws.PublicSocket;
        }
        else
        {
          bool connected = await ws.PublicSocket.ConnectAsync(true, _cancellationTokenSource.Token).ConfigureAwait(false);
          if (connected)
          {
            activeWebSocketWrapper = ws.PublicSocket;
          }
          else
          {
            return false;
          }
        }
        job.ChannelId = activeWebSocketWrapper.AddressID;
        var downloadId = Guid.NewGuid().ToString("D");
        // Builds the manifest base|name>size|name>size|. E.g. folder /data holding /data/a.txt of
        // 10 bytes and /data/b.txt of 5 bytes gives /data|/a.txt>10|/b.txt>5|. The trailing |
        // leaves an empty last element, which the server skips because it has no > in it.
        StringBuilder builder = new StringBuilder(remoteFolderPath + "|");
        for (var i = 0; i < remotePaths.Count; i++)
        {
          builder.Append(RemoveBasePath(remotePaths[i], remoteFolderPath));
          builder.Append(">" + fileSizes[i] + "|");
        }
        // Base64 output has no spaces, so the server's split at the last space still isolates the
        // download ID.
        var str = Convert.ToBase64String(Compression.Compress(Encoding.UTF8.GetBytes(builder.ToString()), 0));
        // Encoded manifests longer than 8000 characters go through SendBytesAsync instead of
        // SendTextAsync; the server decodes text and binary messages the same way.
        if (str.Length > 8000)
        {
          await activeWebSocketWrapper.SendBytesAsync(Encoding.UTF8.GetBytes("MGET " + str + " " + downloadId), true, cancellation.Token).ConfigureAwait(false);
        }
        else
        {
          await activeWebSocketWrapper.SendTextAsync("MGET " + str + " " + downloadId, cancellation.Token).ConfigureAwait(false);
        }
        return await activeWebSocketWrapper.ReceiveStreamAsync(fileName, fileSizes, info, bytesReceived,
          totalLength, false, downloadId, cancellation).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        Log.Error(e.Message, e);
        onErrorAction(e.InnerException?.Message ?? e.Message);
        return false;
      }
      finally
      {
        _freeSockets.Post(ws);
      }
    }

    /// <summary>
    /// Strips destPath when it is a prefix of fullName, e.g. /data/a.txt with /data gives /a.txt;
    /// otherwise it returns fullName unchanged.
    /// </summary>
    string RemoveBasePath(string fullName, string destPath)
    {
      if (fullName.StartsWith(destPath))
      {
        return fullName.Remove(0, destPath.Length);
      }
      else
      {
        return fullName;
      }
    }

    /// <summary>
    /// Concatenates all source files, in list order, into one temporary file before taking a pair.
    /// It then sends an MPUT manifest of relative names and sizes and streams that file, so the
    /// server receives the file list and sizes together with the joined data.
    /// </summary>
    public async Task<bool> UploadMultipleFiles(Client.ClientJob.MultipleFileUploadJob job, string remotePath,
      DirectoryInfo currentLocalDirectory, List<FileInfo> sourceFiles,
      Action<int> bytesSent, string msgId, CancellationTokenSource cancellation, Action<string> onErrorAction)
    {
      var tempFile = Path.GetTempFileName();
      try
      {
        // A failure while copying is reported and returns false before any pair is taken.
        try
        {

          using (var fileStream = File.Create(tempFile))
          {
            // Copies in 1024-byte chunks, appending each file directly after the previous one.
            var buffer = new byte[1024];
            foreach (var file in sourceFiles)
            {
              using (var infileStream = file.OpenRead())
              {
                int len;
                while ((len = await infileStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                  await fileStream.WriteAsync(buffer, 0, len).ConfigureAwait(false);
                }
              }
            }
          }
        }
        catch (Exception e)
        {
          onErrorAction(e.InnerException?.Message ?? e.Message);
          return false;
        }

        // Unlike the download methods, this wait honours the cancellation token. A cancellation
        // here throws out of the method without calling onErrorAction, though the outer finally
        // still deletes the temp file.
        WebSocketSet ws = await _freeSockets.ReceiveAsync(cancellation.Token).ConfigureAwait(false);

        if (ws != null)
        {
          try
          {
            if (cancellation.IsCancellationRequested)
            {
              return false;
            }
            WebSocketWrapper activeWebSocketWrapper;
            if (ws.PrivateSocket != null && ws.PrivateSocket.IsConnected)
            {
              activeWebSocketWrapper = ws.PrivateSocket;
            }
            else if (ws.PublicSocket.IsConnected)
            {
              activeWebSocketWrapper = ws.PublicSocket;
            }
            else
            {
              bool connected = await ws.PublicSocket.ConnectAsync(true, _cancellationTokenSource.Token).ConfigureAwait(false);
              if (connected)
              {
                activeWebSocketWrapper = ws.PublicSocket;
              }
              else
              {
                return false;
              }
            }
            job.ChannelId = activeWebSocketWrapper.AddressID;
            StringBuilder builder = new StringBuilder(remotePath + "|");
            foreach (FileInfo sourceFile in sourceFiles)
            {
              // Removes the local directory's full path wherever it occurs, e.g. /src/sub/a.txt
              // under /src gives /sub/a.txt.
              var relativeName = sourceFile.FullName.Replace(currentLocalDirectory.FullName, "");
              builder.Append(relativeName);
              builder.Append(">" + sourceFile.Length + "|");
            }
            // Same 8000-character switch as in DownloadMultipleFiles. The command is sent with
            // CancellationToken.None, so only the stream that follows observes cancellation.
            var str = Convert.ToBase64String(Compression.Compress(Encoding.UTF8.GetBytes(builder.ToString()), 0));
            if (str.Length > 8000)
            {
              await activeWebSocketWrapper.SendBytesAsync(Encoding.UTF8.GetBytes("MPUT " + str + " " + msgId), true,
                CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
              await activeWebSocketWrapper.SendTextAsync("MPUT " + str + " " + msgId, CancellationToken.None).ConfigureAwait(false);
            }
            // The temp file path is passed as both path arguments.
            await activeWebSocketWrapper.SendStreamAsync(tempFile, tempFile,
              bytesSent, msgId, cancellation).ConfigureAwait(false);
            // A cancellation that SendStreamAsync did not raise as an exception still makes the
            // upload report false.
            return !cancellation.IsCancellationRequested;
          }
          catch (Exception e)
          {
            Log.Error(e.Message, e);
            onErrorAction(e.InnerException?.Message ?? e.Message);
            return false;
          }
          finally
          {
            _freeSockets.Post(ws);
          }
        }

        return false;
      }
      finally
      {
        // Deletes the temp file on every exit path, including copy failures and early returns.
        File.Delete(tempFile);
      }
    }

    /// <summary>
    /// Single-file upload with the same pair handling; here a reconnect of the public socket is
    /// bounded by the caller's token, not by the manager's.
    /// </summary>
    public async Task<bool> UploadFile(ClientTransferJob job, string fullPath, string filePath,
      Action<int> bytesSent, string msgId, CancellationTokenSource cancellation, Action<string> onErrorAction)
    {
      WebSocketSet ws = await _freeSockets.ReceiveAsync(cancellation.Token).ConfigureAwait(false);
      if (ws != null)
      {
        try
        {
          if (cancellation.IsCancellationRequested)
          {
            return false;
          }
          WebSocketWrapper activeWebSocketWrapper;
          if (ws.PrivateSocket != null && ws.PrivateSocket.IsConnected)
          {
            activeWebSocketWrapper = ws.PrivateSocket;
          }
          else if (ws.PublicSocket.IsConnected)
          {
            activeWebSocketWrapper = ws.PublicSocket;
          }
          else
          {
            bool connected = await ws.PublicSocket.ConnectAsync(true, cancellation.Token).ConfigureAwait(false);
            if (connected)
            {
              activeWebSocketWrapper = ws.PublicSocket;
            }
            else
            {
              return false;
            }
          }
          job.ChannelId = activeWebSocketWrapper.AddressID;
          // Sends fullPath as the destination, with msgId last so the server can split at the last
          // space.
          await activeWebSocketWrapper.SendTextAsync("PUT " + fullPath + " " + msgId, CancellationToken.None).ConfigureAwait(false);
          await activeWebSocketWrapper.SendStreamAsync(fullPath, filePath,
            bytesSent, msgId, cancellation).ConfigureAwait(false);
          return !cancellation.IsCancellationRequested;
        }
        catch (Exception e)
        {
          Log.Error(e.Message, e);
          onErrorAction(e.InnerException?.Message ?? e.Message);
          return false;
        }
        finally
        {
          _freeSockets.Post(ws);
        }
      }
      return false;
    }
  }
}
