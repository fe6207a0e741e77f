/*
 * Runs a loopback-only TCP listener that answers plain HTTP requests with a text status page and
 * turns WebSocket upgrade requests into WsPeer connections. Start binds the port and launches an
 * accept loop, and each accepted socket gets its own task that reads the raw header, checks
 * Origin, completes the handshake by hand and wraps the stream with WebSocket.CreateFromStream.
 * Live peers are kept in a list guarded by _peerLock, so Stop can snapshot and close them while
 * handlers remove themselves on disconnect. WsPeer reassembles fragmented messages, passes text as
 * parsed JSON and binary as raw bytes to AgentCore, and serialises its sends through a one-slot
 * semaphore.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CalleRel.Agent;

internal sealed class AgentServer : IDisposable
{
    /// <summary>
    /// Fixed value the WebSocket handshake appends to the client key before hashing it into
    /// Sec-WebSocket-Accept.
    /// </summary>
    private const string WsGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
    private readonly AgentCore _core;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds every upgraded connection still running; accept tasks and Stop reach it from different
    /// threads, so every access goes through _peerLock.
    /// </summary>
    private readonly List<WsPeer> _peers = new();
    private readonly object _peerLock = new();

    public int Port { get; private set; }
    public bool Running => _listener is not null;
    public int PeerCount { get { lock (_peerLock) return _peers.Count; } }
    public event Action<string>? Log;

    public AgentServer(AgentCore core) => _core = core;

    public void Start(int port)
    {
        // Calling Stop first makes Start a restart: the previous listener, token and peers are
        // torn down before the new port is bound.
        Stop();
        // Binding to the loopback address means only processes on this machine can connect.
        var l = new TcpListener(IPAddress.Loopback, port);
        l.Start(64);
        _listener = l;
        Port = port;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // The listener and token are passed as locals, so a later Stop or Start replacing the
        // fields does not redirect an older loop.
        _ = Task.Run(() => AcceptLoopAsync(l, ct), ct);
        Log?.Invoke($"代理已启动 127.0.0.1:{port}");
    }

    public void Stop()
    {
        // Each teardown step has its own try so one failure does not skip the rest.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        try { _listener?.Dispose(); } catch { }
        _listener = null;
        _cts = null;
        WsPeer[] peers;
        // The snapshot is taken under the lock and the closes run outside it, so CloseAsync never
        // runs while the lock is held.
        lock (_peerLock) { peers = _peers.ToArray(); _peers.Clear(); }
        foreach (var p in peers) { try { p.CloseAsync("代理已停止").GetAwaiter().GetResult(); } catch { } }
    }

    public void Dispose() => Stop();

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Socket sock;
            // Stopping the listener or cancelling the token makes the accept throw, which is how
            // the loop ends.
            try { sock = await listener.AcceptSocketAsync(ct).ConfigureAwait(false); }
            catch (Exception) { break; }
            // Each client runs on its own task so a slow handshake does not hold up further
            // accepts.
            _ = Task.Run(() => HandleClientAsync(sock, ct), ct);
        }
    }

    private async Task HandleClientAsync(Socket sock, CancellationToken ct)
    {
        NetworkStream? ns = null;
        try
        {
            sock.NoDelay = true;
            // With ownsSocket true, disposing the stream also closes the socket.
            ns = new NetworkStream(sock, ownsSocket: true);
            string? header = await ReadHeaderAsync(ns, ct).ConfigureAwait(false);
            // Null means the client closed early or sent 16384 characters without a blank line.
            if (header is null) { ns.Dispose(); return; }

            var lines = header.Split("\r\n");
            var req = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Index 1 skips the request line; lines with no colon, or a colon first, are ignored,
            // and a repeated header name keeps its last value.
            for (int i = 1; i < lines.Length; i++)
            {
                int j = lines[i].IndexOf(':');
                if (j > 0) req[lines[i][..j].Trim()] = lines[i][(j + 1)..].Trim();
            }

            req.TryGetValue("Upgrade", out var upgrade);
            bool wantsWs = upgrade is not null &&
                           upgrade.Contains("websocket", StringComparison.OrdinalIgnoreCase);
            bool hasWsKey = req.ContainsKey("Sec-WebSocket-Key");

            // Any request that is not a WebSocket upgrade with a key gets the status page and the
            // connection is closed.
            if (!wantsWs || !hasWsKey)
            {
                await WriteHttpAsync(ns, 200, "OK", "text/plain; charset=utf-8", InfoText(), ct)
                    .ConfigureAwait(false);
                await ns.FlushAsync(ct).ConfigureAwait(false);
                ns.Dispose();
                return;
            }

            req.TryGetValue("Origin", out var origin);
            // A missing Origin becomes an empty string, which OriginAllowed accepts and the log
            // labels as a local client.
            origin ??= "";
            if (!OriginAllowed(origin))
            {
                Log?.Invoke("拒绝来源 " + origin);
                await WriteHttpAsync(ns, 403, "Forbidden", "text/plain; charset=utf-8", "origin not allowed", ct)
                    .ConfigureAwait(false);
                ns.Dispose();
                return;
            }

            var key = req["Sec-WebSocket-Key"];
            // The accept value is Base64 of the SHA-1 of the client key followed by WsGuid; the
            // client checks it before treating the upgrade as accepted.
            var acceptKey = Convert.ToBase64String(
                SHA1.HashData(Encoding.UTF8.GetBytes(key + WsGuid)));
            var resp =
                "HTTP/1.1 101 Switching Protocols\r\n" +
                "Upgrade: websocket\r\n" +
                "Connection: Upgrade\r\n" +
                "Sec-WebSocket-Accept: " + acceptKey + "\r\n\r\n";
            await ns.WriteAsync(Encoding.ASCII.GetBytes(resp), ct).ConfigureAwait(false);
            await ns.FlushAsync(ct).ConfigureAwait(false);

            // Because the header was read byte by byte, the stream now sits exactly at the first
            // frame, so the WebSocket can take over framing from here.
            var ws = WebSocket.CreateFromStream(ns, new WebSocketCreationOptions
            {
                IsServer = true,
                KeepAliveInterval = TimeSpan.FromSeconds(25)
            });
            var peer = new WsPeer(ws, origin);
            // The peer is registered before the welcome is sent, so a concurrent Stop can already
            // close it.
            lock (_peerLock) _peers.Add(peer);
            Log?.Invoke("页面已接入 " + (origin.Length > 0 ? origin : "本机客户端"));

            // Not awaited; it still goes through the peer's send gate, so it cannot interleave
            // with other sends.
            _ = peer.SendTextAsync(new JsonObject
            {
                ["t"] = "welcome", ["v"] = 1, ["version"] = AppInfo.Version,
                ["port"] = Port, ["sessionStart"] = _core.SessionStart,
                ["ifaces"] = AgentCore.BuildIfaces()["ifaces"]!.DeepClone()
            }.ToJsonString());

            // Returns only once the peer has closed, after which it is unregistered and detached
            // from the core.
            await peer.RunAsync(_core).ConfigureAwait(false);

            lock (_peerLock) _peers.Remove(peer);
            _core.DetachPeer(peer);
            Log?.Invoke("页面已断开");
        }
        catch (Exception) { try { ns?.Dispose(); } catch { } }
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the header is consumed; match counts progress
    /// through CRLF CRLF, e.g. after "\r\n" it is 2, then '\r' gives 3 and '\n' gives 4, while a
    /// stray '\r' restarts at 1 instead of 0.
    /// </summary>
    private static async Task<string?> ReadHeaderAsync(NetworkStream ns, CancellationToken ct)
    {
        var buf = new byte[1];
        StringBuilder sb = new(512);
        int match = 0;
        while (sb.Length < 16384)
        {
            int n = await ns.ReadAsync(buf, ct).ConfigureAwait(false);
            if (n <= 0) return null;
            // Each byte is cast straight to a char, so non-ASCII bytes map to code points 128 to
            // 255 rather than being decoded as UTF-8.
            char ch = (char)buf[0];
            sb.Append(ch);
            match = ch switch
            {
                '\r' when match is 0 or 2 => match + 1,
                '\n' when match is 1 or 3 => match + 1,
                _ => ch == '\r' ? 1 : 0
            };
            if (match == 4) return sb.ToString();
        }
        return null;
    }

    private static async Task WriteHttpAsync(NetworkStream ns, int code, string reason, string type,
        string body, CancellationToken ct)
    {
        // Content-Length counts UTF-8 bytes, not characters, since the Chinese text takes several
        // bytes per character.
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        var head =
            $"HTTP/1.1 {code} {reason}\r\n" +
            $"Content-Type: {type}\r\n" +
            $"Content-Length: {bodyBytes.Length}\r\n" +
            "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        await ns.WriteAsync(Encoding.ASCII.GetBytes(head), ct).ConfigureAwait(false);
        await ns.WriteAsync(bodyBytes, ct).ConfigureAwait(false);
    }

    private string InfoText()
    {
        var b = new StringBuilder();
        b.AppendLine("ZENRELIN 网络调试助手 · 本机代理 v" + AppInfo.Version);
        b.AppendLine();
        b.AppendLine("代理运行中：127.0.0.1:" + Port);
        b.AppendLine("本机网卡：");
        // Lists each interface label returned by AgentCore.IfaceList.
        foreach (var (_, label) in AgentCore.IfaceList()) b.AppendLine("  " + label);
        b.AppendLine();
        b.AppendLine("网页使用：https://www.nettools.example/tools/net/");
        b.AppendLine("桌面使用：直接在本窗口里填地址与端口即可");
        return b.ToString();
    }

    /// <summary>
    /// An empty origin passes and an unparseable one fails; otherwise only the lower-cased host is
    /// compared against a fixed set, so scheme and port are ignored.
    /// </summary>
    private static bool OriginAllowed(string origin)
    {
        if (string.IsNullOrEmpty(origin)) return true;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var u)) return false;
        var h = u.Host.ToLowerInvariant();
        return h is "nettools.example" or "www.nettools.example" or "localhost" or "127.0.0.1" or "::1";
    }
}

internal sealed class WsPeer : IPeer
{
    private readonly WebSocket _ws;
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Origin { get; }
    /// <summary>
    /// Volatile so a close on one thread is seen by the receive loop and by senders on others.
    /// </summary>
    private volatile bool _closed;
    /// <summary>
    /// One slot, because a WebSocket permits only one send in progress at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled on close to abort any pending receive or send.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public WsPeer(WebSocket ws, string origin) { _ws = ws; Origin = origin; }

    public async Task RunAsync(AgentCore core)
    {
        var buf = new byte[64 * 1024];
        // Collects the fragments of one message until EndOfMessage, then SetLength(0) empties it
        // while keeping its capacity.
        var acc = new MemoryStream(64 * 1024);
        try
        {
            while (!_closed && _ws.State == WebSocketState.Open)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), _cts.Token).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await CloseAsync("peer-close").ConfigureAwait(false);
                    return;
                }
                acc.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;

                var data = acc.ToArray();
                acc.SetLength(0);
                if (r.MessageType == WebSocketMessageType.Text)
                {
                    JsonNode? node;
                    // Text that is not valid JSON is dropped without a reply.
                    try { node = JsonNode.Parse(Encoding.UTF8.GetString(data)); } catch { continue; }
                    try { core.HandleJson(this, node); }
                    catch (Exception ex)
                    {
                        // Handler failures go back to the client as an error message carrying the
                        // request's id, so it can match the failure to its request.
                        await SendTextAsync(new JsonObject
                        { ["t"] = "error", ["id"] = node?["id"]?.DeepClone(), ["msg"] = ex.Message }
                            .ToJsonString()).ConfigureAwait(false);
                    }
                }
                else if (r.MessageType == WebSocketMessageType.Binary)
                {
                    try { core.HandleBinary(this, data); } catch { }
                }
            }
        }
        catch (Exception) { }
        finally { await CloseAsync("disposed").ConfigureAwait(false); }
    }

    public async Task SendTextAsync(string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        await SendAsync(bytes, WebSocketMessageType.Text).ConfigureAwait(false);
    }

    public async Task SendBinaryAsync(byte[] frame)
        => await SendAsync(frame, WebSocketMessageType.Binary).ConfigureAwait(false);

    private async Task SendAsync(byte[] data, WebSocketMessageType type)
    {
        // Checked again after the wait, since the peer may close while this send is queued.
        if (_closed || _ws.State != WebSocketState.Open) return;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_closed || _ws.State != WebSocketState.Open) return;
            await _ws.SendAsync(new ArraySegment<byte>(data), type, true, _cts.Token).ConfigureAwait(false);
        }
        catch (Exception) { await CloseAsync("send-failed").ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The _closed flag makes repeat calls return at once; the close frame is attempted only while
    /// open and given one second, then disposal and cancellation end any pending receive in
    /// RunAsync.
    /// </summary>
    public async Task CloseAsync(string reason)
    {
        if (_closed) return;
        _closed = true;
        try
        {
            if (_ws.State == WebSocketState.Open)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, cts.Token)
                    .ConfigureAwait(false);
            }
        }
        catch { }
        try { _ws.Dispose(); } catch { }
        try { _cts.Cancel(); } catch { }
    }
}
