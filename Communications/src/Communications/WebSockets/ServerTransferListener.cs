/*
 * Serves transfer requests arriving over one WebSocket connection on the server side.
 * BeginAcceptConnections starts a loop that reconnects when needed, waits for a message and
 * dispatches on its text: control notices, PING, and the GET, PUT, MGET and MPUT commands. Each
 * transfer handler is awaited inside the loop, so one connection serves one request at a time.
 * Uploads need ServerTransferManager.Instance.FileInfos to hold an entry for the destination path;
 * a missing entry is answered with a NACK message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communications.Messages;
using Communications.Utils;
using log4net;
using Newtonsoft.Json;
using TransferConnector.Utils;

namespace Communications.WebSockets
{
  public class ServerTransferListener
  {
    private static readonly ILog Log =
      LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private readonly WebSocketWrapper _ws;
    private Thread _workerThread;
    /// <summary>
    /// Set by Stop; the loop checks it only between messages, so it stops after the current receive
    /// or transfer ends.
    /// </summary>
    private bool _isStopped;
    /// <summary>
    /// Replaced at the start of each transfer, so Cancel affects only the most recent one.
    /// </summary>
    private CancellationTokenSource _cancellation = new CancellationTokenSource();
    private readonly List<string> _filesToAck = new List<string>();

    public ServerTransferListener(WebSocketWrapper ws)
    {
      _ws = ws;
    }

    public void BeginAcceptConnections(CancellationToken token)
    {
      // The thread runs the async lambda only up to its first await; the loop then continues on
      // thread-pool threads.
      _workerThread = new Thread(async () =>
      {
        // Time since the last connect or non-empty message; a receive timeout after more than 15
        // seconds of it forces a disconnect, and the next pass reconnects.
        var pingTimeoutStopwatch = new Stopwatch();
        pingTimeoutStopwatch.Start();
        while (!_isStopped && !token.IsCancellationRequested)
        {
          try
          {
            if (!_ws.IsConnected || _ws._ws.State == WebSocketState.Closed)
            {
              if (!_isStopped && !token.IsCancellationRequested)
              {
                pingTimeoutStopwatch.Restart();
                await _ws.ConnectAsync(false, token).ConfigureAwait(false);
              }
            }
            // Each receive waits at most 100000 ms, i.e. 100 s, or until the caller's token fires;
            // either case ends as OperationCanceledException below.
            using var waitingCancellation = new CancellationTokenSource(100000);
            using var resultCancellation = CancellationTokenSource.CreateLinkedTokenSource(token, waitingCancellation.Token);
            var result = await _ws.ReceiveAsync(resultCancellation.Token, Consts.MAXIMUM_TRANSMIT_UNIT);
            if (result != null && result.Count > 0)
            {
              pingTimeoutStopwatch.Restart();
              // Text and binary messages are both decoded as UTF-8, so clients may send long
              // manifests as binary.
              if (result.MessageType == WebSocketMessageType.Text || result.MessageType == WebSocketMessageType.Binary)
              {
                string cmd = Encoding.UTF8.GetString(result.Buffer, 0, result.Count);
                Log.Info(_ws.AddressID + "|Received: " + cmd);
                // These content checks run before the command prefixes, so the notices match
                // anywhere in the message.
                if (cmd.Contains("No Pong message received in response"))
                {
                  Log.Error(cmd);
                }
                else if (cmd.Contains("Host disconnected"))
                {
                  Log.Error(cmd);
                }
                else if (cmd.Contains("Connection established with "))
                {
                  // This notice is JSON; its connection_id is stored on the wrapper.
                  var message = JsonConvert.DeserializeObject<ProxyMessage>(cmd);
                  if (message != null)
                  {
                    _ws.CurrentConnectionId = message.connection_id;
                  }
                }
                else if (cmd.StartsWith("PING"))
                {
                  await _ws.SendTextAsync("PONG", token).ConfigureAwait(false);
                }
                else if (cmd.StartsWith("GET"))
                {
                  // Remove(0, 4) drops GET and its space, and splitting at the last space keeps
                  // spaces in the path: GET /a b.txt 42 gives path /a b.txt and ID 42. A command
                  // with no space after the path makes Substring throw, which the general catch
                  // logs.
                  var rest = cmd.Remove(0, 4);
                  var lastSpace = rest.LastIndexOf(' ');

                  var filepath = rest.Substring(0, lastSpace);
                  var downloadId = rest.Substring(lastSpace + 1);
                  // Paths of one character or less are ignored.
                  if (filepath.Length > 1)
                  {
                    await ProceedDownload(filepath, downloadId).ConfigureAwait(false);
                  }
                }
                else if (cmd.StartsWith("PUT"))
                {
                  // Parsed like GET; the path is the destination key looked up in FileInfos.
                  var rest = cmd.Remove(0, 4);
                  var lastSpace = rest.LastIndexOf(' ');

                  var filepath = rest.Substring(0, lastSpace);
                  var uploadId = rest.Substring(lastSpace + 1);
                  if (filepath.Length > 1)
                  {
                    await ProceedUpload(filepath, uploadId).ConfigureAwait(false);
                  }
                }
                else if (cmd.StartsWith("MPUT"))
                {
                  // Remove(0, 5) drops MPUT and its space; the rest is the compressed Base64
                  // manifest followed by the message ID.
                  var rest = cmd.Remove(0, 5);
                  var lastSpace = rest.LastIndexOf(' ');

                  var filepaths = rest.Substring(0, lastSpace);
                  var msgId = rest.Substring(lastSpace + 1);
                  var fileList = Encoding.UTF8.GetString(Compression.Decompress(Convert.FromBase64String(filepaths)));
                  var files = new List<string>();
                  var fileSizes = new List<int>();
                  var fileInfo = new List<FileInformation>();
                  var isError = false;
                  long totalLength = 0;
                  string basePath = null;
                  // The first element is the base folder, and each later element is name>size; the
                  // empty element after the trailing | is skipped because it has no >. E.g.
                  // /data|/a.txt>10|/b.txt>5| gives two files totalling 15 bytes.
                  foreach (var path in fileList.Split('|'))
                  {
                    if (basePath == null)
                    {
                      basePath = path;
                      continue;
                    }
                    try
                    {
                      var items = path.Split('>');
                      if (items.Length >= 2)
                      {
                        var file = PathEx.Combine(basePath, items[0]);
                        files.Add(file);
                        // A size that is not a valid int throws, and the loop's general catch logs
                        // it.
                        var size = int.Parse(items[1]);
                        fileSizes.Add(size);
                        totalLength += size;
                        FileInformation info;
                        // Every file needs a FileInfos entry; the first missing one sends a NACK
                        // and drops the whole request.
                        if (file != null && ServerTransferManager.Instance.FileInfos.TryGetValue(file, out info))
                        {
                          fileInfo.Add(info);
                        }
                        else
                        {
                          await
                            _ws.SendTextAsync("NACKFailed To Start",
                              _cancellation.Token);
                          isError = true;
                          break;
                        }
                      }
                    }
                    catch
                    {
                      throw;
                    }
                  }
                  if (files.Count > 0 && !isError)
                  {
                    await ProceedUpload(files, fileSizes, fileInfo, totalLength, msgId).ConfigureAwait(false);
                  }
                }
                // Parsed like MPUT but without FileInfos lookups; ProceedDownload checks the sizes
                // against the files on disk instead.
                if (cmd.StartsWith("MGET"))
                {
                  var rest = cmd.Remove(0, 5);
                  var lastSpace = rest.LastIndexOf(' ');

                  var filepaths = rest.Substring(0, lastSpace);
                  var downloadId = rest.Substring(lastSpace + 1);
                  var fileList = Encoding.UTF8.GetString(Compression.Decompress(Convert.FromBase64String(filepaths)));
                  var files = new List<string>();
                  var fileSizes = new List<int>();
                  var isError = false;
                  long totalLength = 0;
                  string basePath = null;
                  foreach (var path in fileList.Split('|'))
                  {
                    if (basePath == null)
                    {
                      basePath = path;
                      continue;
                    }
                    var items = path.Split('>');
                    if (items.Length >= 2)
                    {
                      var file = PathEx.Combine(basePath, items[0]);
                      files.Add(file);
                      var size = int.Parse(items[1]);
                      fileSizes.Add(size);
                      totalLength += size;
                    }
                  }
                  if (files.Count > 0 && !isError)
                  {
                    await ProceedDownload(files, fileSizes, downloadId).ConfigureAwait(false);
                  }
                }
              }
            }
          }
          catch (OperationCanceledException e)
          {
            // Disconnects only when the silence has lasted over 15 s; a cancel that comes soon
            // after a message is just logged, and the receive is retried.
            if (pingTimeoutStopwatch.Elapsed.TotalSeconds > 15)
            {
              try
              {
                await _ws.Disconnect().ConfigureAwait(false);
              }
              catch (Exception ee)
              {
                Log.Error(ee.Message);
              }
            }
            Log.Error(e.Message);
          }
          catch (Exception e)
          {
            Log.Error(e.Message, e);
          }
        }
        try
        {
          // Runs once the loop ends through Stop or the token.
          await _ws.Disconnect();
        }
        catch (Exception e)
        {
          Log.Error(e.Message, e);
        }
      });
      _workerThread.Start();
    }

    /// <summary>
    /// Checks each file's current length against the size the client sent, then concatenates the
    /// files in order into a temporary file and streams it under the client's message ID. A size
    /// mismatch sends a NACK and returns without sending data; the temp file is deleted on every
    /// path.
    /// </summary>
    private async Task ProceedDownload(List<string> files, List<int> fileSizes, string msgId)
    {
      var tempFile = Path.GetTempFileName();
      try
      {
        using (var fileStream = File.Create(tempFile))
        {
          var buffer = new byte[1024];
          for (int i = 0; i < files.Count; i++)
          {
            var file = files[i];
            // A missing file makes Length throw, which leads to the same NACK through the catch
            // below.
            var fi = new FileInfo(file);
            if (fi.Length != fileSizes[i])
            {
              await _ws.SendTextAsync("NACKFile changed after transfer started", _cancellation.Token);
              return;
            }
            using (var infileStream = fi.OpenRead())
            {
              int len;
              while ((len = await infileStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
              {
                await fileStream.WriteAsync(buffer, 0, len).ConfigureAwait(false);
              }
            }
          }
        }
        // A fresh token source, so Cancel reaches this send.
        _cancellation = new CancellationTokenSource();
        await _ws.SendStreamAsync(tempFile, tempFile,
          null, msgId, _cancellation).ConfigureAwait(false);
      }
      catch (Exception)
      {
        await _ws.SendTextAsync("NACKFile changed after transfer started", _cancellation.Token);
        return;
      }
      finally
      {
        try
        {
          File.Delete(tempFile);
        }
        catch (Exception ex)
        {
          Log.Error(ex.Message, ex);
        }
      }
    }

    /// <summary>
    /// Receives the stream into the listed files, passing their sizes, total length and
    /// FileInformation entries; errors are only logged.
    /// </summary>
    private async Task ProceedUpload(List<string> files, List<int> fileSizes, List<FileInformation> fileInfo, long totalLength, string msgId)
    {
      _cancellation = new CancellationTokenSource();
      try
      {
        await _ws.ReceiveStreamAsync(files, fileSizes, fileInfo, null, totalLength,
          false, msgId, _cancellation).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        Log.Error(e.Message, e);
      }
    }

    /// <summary>
    /// Needs a FileInfos entry for the destination, whose Length gives the expected byte count;
    /// without one, the client gets a NACK.
    /// </summary>
    private async Task ProceedUpload(string destFileName, string msgId)
    {
      _cancellation = new CancellationTokenSource();
      try
      {
        if (destFileName != null && ServerTransferManager.Instance.FileInfos.TryGetValue(destFileName, out FileInformation info))
        {
          await _ws.ReceiveStreamAsync(destFileName, info, null, info.Length,
            false, msgId, _cancellation).ConfigureAwait(false);
        }
        else
        {
          await
          _ws.SendTextAsync("NACKFailed To Start",
            _cancellation.Token);
        }
      }
      catch (Exception e)
      {
        Log.Error(e.Message, e);
      }
    }

    /// <summary>
    /// Streams the requested file as it is, with no size check; errors are only logged and no NACK
    /// is sent.
    /// </summary>
    private async Task ProceedDownload(string path, string msgId)
    {
      try
      {
        _cancellation = new CancellationTokenSource();
        await _ws.SendStreamAsync(path, path,
          null, msgId, _cancellation);
      }
      catch (Exception e)
      {
        Log.Error(e.Message, e);
      }

    }

    public void Stop()
    {
      _isStopped = true;
    }

    public void Cancel()
    {
      _cancellation.Cancel();
    }

  }
}
