/*
 * Creates and starts a server listener for each socket index and address, keeps the file metadata
 * those listeners need for uploads, and passes stop and cancel calls on to them. Initialize must
 * run first, or Stop and Cancel find no listeners.
 */
using Communications.Messages;
using Communications.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Communications.WebSockets
{
  public class ServerTransferManager
  {
    private List<ServerTransferListener> listeners = new List<ServerTransferListener>();
    /// <summary>
    /// Expected transfer metadata keyed by destination path; listeners refuse PUT and MPUT for
    /// paths that are missing here.
    /// </summary>
    public Dictionary<string, FileInformation> FileInfos = new Dictionary<string, FileInformation>();
    public Action CloseRequest;

    public static ServerTransferManager Instance
    {
      get
      {
        return _instance;
      }
    }

    /// <summary>
    /// Runs the handler assigned to CloseRequest; nothing happens if none is set.
    /// </summary>
    internal void Close()
    {
      CloseRequest?.Invoke();
    }

    public async Task Initialize(CancellationToken token)
    {
      for (int i = 0; i < Settings.Instance.SocketCount; i++)
      {
        var ws = WebSocketWrapper.Create(new Uri(Settings.Instance.CreateServerTransferAddresses(i)), false, i, closeConnectionOnPingTimeout: true);
        listeners.Add(new ServerTransferListener(ws));
        // A private-address listener is added only when transfer over LAN is enabled and a private
        // endpoint is set; it follows its public listener in the list.
        if (!Settings.Instance.DisableTransferViaLan && !string.IsNullOrWhiteSpace(Settings.Instance.PrivateEndpoint))
        {
          try
          {
            var wsInternal = WebSocketWrapper.Create(new Uri(Settings.Instance.CreateServerTransferPrivateAddresses(i)), true, i, closeConnectionOnPingTimeout: true);
            listeners.Add(new ServerTransferListener(wsInternal));
          }
          catch (Exception e)
          {
            Console.WriteLine(e);
          }
        }
      }
      BeginAcceptConnections(token);
    }

    private static ServerTransferManager _instance = new ServerTransferManager();

    private void BeginAcceptConnections(CancellationToken token)
    {
      foreach (var listener in listeners)
      {
        listener.BeginAcceptConnections(token);
      }
    }

    public void Stop()
    {
      foreach (var listener in listeners)
      {
        listener.Stop();
      }
    }

    /// <summary>
    /// id indexes the listener list, not the socket index: with private listeners added, index 0 is
    /// public socket 0, 1 is private socket 0 and 2 is public socket 1.
    /// </summary>
    public void Cancel(int id)
    {
      listeners[id].Cancel();
    }
  }
}
