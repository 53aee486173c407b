// Stand-in for the product's WebSocket relay (proxy) that the transfer host and the viewer both
// connect to. A connection on /{topic}/{channel}/{host|viewer} is paired with an unpaired
// connection of the other side of the same /{topic}/{channel}; text is forwarded as text and
// binary as binary. Each connection is first told "Connection established with ..." with its
// connection_id (the host's first command connection of a topic gets one ending in "_new").
// When the host's command connection drops, its viewer is told "Host disconnected" and waits for
// the next host; when either side of a transfer connection drops, the relay drops the other side
// too. What a viewer sends while it has no host waits for the next host. Host connections get a
// PING every 20 seconds, and their PONG is not forwarded.
// It is also the stand-in for the transfer-log API that FTLogRecord posts to: POST /log/session
// answers a new log session id, POST /log/records takes the records and POST /log/end ends the
// session; each is printed to the console.
// Usage: dotnet run --project stubs/relay -- <port>
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? args[0] : "5000";
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:" + port);
var app = builder.Build();
app.UseWebSockets();

var pairs = new ConcurrentDictionary<string, Pair>();
var startedTopics = new ConcurrentDictionary<string, bool>();

app.MapPost("/log/session", () =>
{
    var id = Guid.NewGuid().ToString("N");
    Console.WriteLine("log session " + id);
    return Results.Json(new { status = "success", code = 200, message = new { log_session_id = id } });
});
app.MapPost("/log/records", async (HttpContext context) =>
{
    var records = await new StreamReader(context.Request.Body).ReadToEndAsync();
    Console.WriteLine("log records " + context.Request.Query["session_id"] + " " + records);
    return Results.Ok();
});
app.MapPost("/log/end", (HttpContext context) =>
{
    Console.WriteLine("log end " + context.Request.Query["log_session_id"]);
    return Results.Ok();
});

app.Map("/{topic}/{channel}/{side}", async (HttpContext context) =>
{
    var parts = context.Request.Path.Value.Trim('/').Split('/');
    if (!context.WebSockets.IsWebSocketRequest || parts.Length != 3 || (parts[2] != "host" && parts[2] != "viewer"))
    {
        context.Response.StatusCode = 400;
        return;
    }
    bool isHost = parts[2] == "host";
    var pair = pairs.GetOrAdd(parts[0] + "/" + parts[1], _ => new Pair());
    var me = new Side(await context.WebSockets.AcceptWebSocketAsync());
    var id = Guid.NewGuid().ToString("N");
    if (isHost && parts[1] == "command" && startedTopics.TryAdd(parts[0], true))
        id += "_new";
    await me.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { message = "Connection established with relay", connection_id = id })), WebSocketMessageType.Text);
    lock (pair)
    {
        if (isHost)
            pair.Host = me;
        else
            pair.Viewer = me;
        var other = isHost ? pair.Viewer : pair.Host;
        if (other != null && other.Peer == null)
        {
            me.Peer = other;
            other.Peer = me;
        }
    }
    if (isHost)
    {
        while (pair.Waiting.TryDequeue(out var waiting))
            await me.SendAsync(waiting.Bytes, waiting.Type);
    }
    Console.WriteLine($"{context.Request.Path} connected {id}");

    using var pinger = isHost ? new Timer(_ => _ = me.SendAsync(Encoding.UTF8.GetBytes("PING"), WebSocketMessageType.Text), null, 20000, 20000) : null;
    var buffer = new byte[64 * 1024];
    try
    {
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await me.Socket.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
            if (result.MessageType == WebSocketMessageType.Close)
                break;
            var bytes = message.ToArray();
            if (isHost && result.MessageType == WebSocketMessageType.Text && Encoding.UTF8.GetString(bytes) == "PONG")
                continue;
            var peer = me.Peer;
            if (peer != null)
                await peer.SendAsync(bytes, result.MessageType);
            else if (!isHost)
                pair.Waiting.Enqueue((bytes, result.MessageType));
        }
    }
    catch (Exception e) when (e is WebSocketException || e is IOException)
    {
    }
    Console.WriteLine($"{context.Request.Path} disconnected {id}");
    Side told = null;
    lock (pair)
    {
        if (pair.Host == me)
            pair.Host = null;
        if (pair.Viewer == me)
            pair.Viewer = null;
        var peer = me.Peer;
        if (peer != null)
        {
            peer.Peer = null;
            if (parts[1] != "command")
            {
                if (pair.Host == peer)
                    pair.Host = null;
                if (pair.Viewer == peer)
                    pair.Viewer = null;
                peer.Socket.Abort();
            }
            else if (isHost)
            {
                told = peer;
            }
        }
    }
    if (told != null)
        await told.SendAsync(Encoding.UTF8.GetBytes("Host disconnected"), WebSocketMessageType.Text);
    me.Socket.Abort();
});

app.Run();

class Pair
{
    public Side Host;
    public Side Viewer;
    public ConcurrentQueue<(byte[] Bytes, WebSocketMessageType Type)> Waiting = new ConcurrentQueue<(byte[] Bytes, WebSocketMessageType Type)>();
}

class Side
{
    private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
    public Side Peer;
    public WebSocket Socket { get; }

    public Side(WebSocket socket)
    {
        Socket = socket;
    }

    public async Task SendAsync(byte[] bytes, WebSocketMessageType type)
    {
        await _sendLock.WaitAsync();
        try
        {
            await Socket.SendAsync(bytes, type, true, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException || e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
        {
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
