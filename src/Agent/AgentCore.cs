/*
 * Bridges a control peer to TCP client, TCP server and UDP sockets. JSON text commands reach
 * HandleJson, which opens or closes channels, answers pings and lists interfaces; binary frames
 * reach HandleBinary, which forwards their payload to the socket behind a 16-bit connId. Socket
 * data goes back to the owning peer through EmitData as a frame of type byte 1, big-endian connId,
 * a 32-bit timestamp from Now and the payload. Channels are keyed by peer id plus channel id and
 * connections by connId, one id space shared by all peers, both guarded by _lock. Each open,
 * accept, receive, close or failure also fires Raised.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalleRel.Agent;

/// <summary>
/// Transport-neutral agent core. It owns every TCP-client / TCP-server /
/// UDP channel and speaks the same protocol over any IPeer. Each channel is
/// keyed by its peer and id so a peer may run any number of channels at once.
/// </summary>
internal sealed class AgentCore
{
    /// <summary>
    /// Guards _channels, _conns, every channel's Conns map and _connSeq; sockets are closed and
    /// messages sent outside it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by Key(peer, id), so two peers can use the same channel id without clashing.
    /// </summary>
    private readonly Dictionary<string, Channel> _channels = new();
    /// <summary>
    /// Every live connection of every channel, keyed by the connId that binary frames carry; ids
    /// 1..65535 come from AllocConn.
    /// </summary>
    private readonly Dictionary<ushort, Conn> _conns = new();
    /// <summary>
    /// Start point for Now, taken from the monotonic tick count so wall-clock changes do not move
    /// it.
    /// </summary>
    private readonly long _t0 = Environment.TickCount64;
    private int _connSeq;
    public long SessionStart { get; } = DateTimeOffset.Now.ToUnixTimeMilliseconds();
    /// <summary>Monotonic ms since this agent was created; stamped in every data frame.</summary>
    public uint Now => (uint)(Environment.TickCount64 - _t0);

    /// <summary>Status events for every channel change and received payload.</summary>
    public event Func<CoreEvent, Task>? Raised;
    /// <summary>
    /// With no subscriber this returns a completed task, so callers can always await it; with
    /// several subscribers the multicast invoke yields only the last handler's task.
    /// </summary>
    private Task Raise(CoreEvent e) => Raised?.Invoke(e) ?? Task.CompletedTask;

    // ---- Inbound from the control peer ---------------------------------------

    public void HandleJson(IPeer peer, JsonNode? node)
    {
        // Anything that is not a JSON object, or has an unknown "t", is dropped without a reply.
        if (node is not JsonObject obj) return;
        switch ((string?)obj["t"] ?? "")
        {
            // "hello" and "ping" get the same pong; its ts lets the peer relate frame timestamps
            // to its own clock.
            case "hello":
            case "ping":
                _ = peer.SendTextAsync(new JsonObject { ["t"] = "pong", ["ts"] = Now }.ToJsonString());
                break;
            case "list":
                _ = peer.SendTextAsync(BuildIfaces().ToJsonString());
                break;
            case "open":
                Open(peer, obj);
                break;
            case "close":
                CloseChannel(peer, (string?)obj["id"] ?? "", "closed", silent: false);
                break;
        }
    }

    public void HandleBinary(IPeer peer, byte[] buf)
    {
        // Inbound frames use the outbound layout; bytes 3..6 (the timestamp) are skipped. A
        // 10-byte frame [1, 0, 5, t, t, t, t, a, b, c] sends the 3 bytes a, b, c to connId 5;
        // anything under 7 bytes or not starting with 1 is dropped.
        if (buf.Length < 7 || buf[0] != 1) return;
        var connId = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(1, 2));
        var data = buf.AsSpan(7).ToArray();
        Send(peer, connId, data);
    }

    /// <summary>Send a data frame on (or, for a server channel, to a connection
    /// of) this peer. UDP datagrams also travel as data frames, so every
    /// transport shares one send path. connId arrives parsed from the unsigned
    /// 16-bit wire field, so no narrowing is needed anywhere downstream.</summary>
    public void Send(IPeer peer, ushort connId, byte[] data)
    {
        Conn? conn;
        lock (_lock) _conns.TryGetValue(connId, out conn);
        // The ownership check keeps one peer from writing to a connId that belongs to another
        // peer's channel.
        if (conn is null || conn.Closed || !ReferenceEquals(conn.Channel.Peer, peer)) return;
        // Tx counts bytes handed over for sending, before the asynchronous write has finished or
        // failed.
        conn.Channel.Tx += data.Length;
        _ = SendCore(peer, conn, data);
    }

    private async Task SendCore(IPeer peer, Conn conn, byte[] data)
    {
        var ch = conn.Channel;
        try
        {
            // A UDP channel sends each data array as one datagram to the fixed target chosen at
            // open time.
            if (ch.Kind == "udp" && ch.Udp is not null && ch.UdpTarget is not null)
            {
                await ch.Udp.SendAsync(data, ch.UdpTarget).ConfigureAwait(false);
                return;
            }
            if (conn.Stream is null) return;
            // SendGate serializes writes on one stream, so two frames for the same connection
            // cannot interleave their bytes.
            await conn.SendGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await conn.Stream.WriteAsync(data).ConfigureAwait(false);
            }
            finally { conn.SendGate.Release(); }
        }
        catch (Exception ex)
        {
            await Fail(peer, ch, conn.Id, (ch.Kind == "udp" ? "UDP" : "TCP") + " 发送失败：" + Describe(ex)).ConfigureAwait(false);
        }
    }

    /// <summary>The control connection went away (page closed / socket drop).</summary>
    public void DetachPeer(IPeer peer)
    {
        // Channels removed here are shut down silently, since the peer that would receive the
        // close messages has gone.
        string[] ids;
        // Keys are collected under the lock and each channel is taken out again, because another
        // thread may have closed it in between.
        lock (_lock) ids = _channels.Where(kv => ReferenceEquals(kv.Value.Peer, peer)).Select(kv => kv.Key).ToArray();
        foreach (var key in ids)
        {
            Channel? ch;
            lock (_lock) _channels.Remove(key, out ch);
            if (ch is not null) Shutdown(ch, "page-closed", silent: true);
        }
    }

    // ---- Channel lifecycle ----------------------------------------------------

    private void Open(IPeer peer, JsonObject msg)
    {
        var id = (string?)msg["id"] ?? "";
        // Failures before a channel exists go out with a null id and connId 0.
        if (id.Length == 0) { _ = Fail(peer, null, 0, "缺少通道 id"); return; }
        var proto = (string?)msg["proto"] ?? "";

        // Reopening an id that is already live (e.g. after a page reload) replaces it.
        CloseChannel(peer, id, "reopen", silent: true);

        switch (proto)
        {
            case "tcp-client":
            {
                var host = (string?)msg["host"] ?? "";
                var port = ToInt(msg["port"]);
                // ToInt yields 0 for a missing or unparsable port, which this range check rejects
                // along with negatives and values above 65535.
                if (host.Length == 0 || port <= 0 || port > 65535) { _ = Fail(peer, null, 0, "远端地址或端口为空"); break; }
                _ = OpenTcpClientAsync(peer, id, host, port);
                break;
            }
            case "tcp-server":
            {
                var port = ToInt(msg["localPort"]);
                // An empty or missing bindHost means listening on all IPv4 interfaces.
                var bind = (string?)msg["bindHost"] is { Length: > 0 } b ? b : "0.0.0.0";
                if (port <= 0 || port > 65535) { _ = Fail(peer, null, 0, "本地监听端口为空"); break; }
                OpenTcpServer(peer, id, bind, port);
                break;
            }
            case "udp":
            {
                var localPort = ToInt(msg["localPort"]);
                var bind = (string?)msg["bindHost"] is { Length: > 0 } b ? b : "0.0.0.0";
                // Without a host, datagrams go to the limited broadcast address, which
                // EnableBroadcast in OpenUdp permits.
                var tHost = (string?)msg["host"] is { Length: > 0 } h ? h : "255.255.255.255";
                var tPort = ToInt(msg["port"]);
                // localPort is not range-checked here; OpenUdp clamps it, and 0 lets the OS pick a
                // free port.
                OpenUdp(peer, id, bind, localPort, tHost, tPort);
                break;
            }
            default:
                _ = Fail(peer, null, 0, "未知协议：" + proto);
                break;
        }
    }

    /// <summary>
    /// The channel is registered before DNS and connect, so a close arriving meanwhile marks it
    /// Closed and the checks after each await stop the open without replying.
    /// </summary>
    private async Task OpenTcpClientAsync(IPeer peer, string id, string host, int port)
    {
        var ch = NewChannel(peer, id, "tcp-client");
        var connId = AllocConn();
        Socket? sock = null;
        try
        {
            IPAddress? addr = null;
            if (!IPAddress.TryParse(host, out addr))
            {
                var list = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                // Name lookups prefer the first IPv4 address and fall back to whatever comes
                // first.
                addr = list.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? list.FirstOrDefault();
            }
            if (addr is null) throw new SocketException((int)SocketError.HostNotFound);
            if (ch.Closed) return;

            sock = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            // The token cancels ConnectAsync after 5 seconds, which surfaces as
            // OperationCanceledException and gets its own timeout message below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await sock.ConnectAsync(new IPEndPoint(addr, port), cts.Token).ConfigureAwait(false);
            if (ch.Closed) { SafeClose(sock); return; }

            // ownsSocket false means disposing the stream leaves the socket open; SafeClose closes
            // the socket separately.
            var conn = new Conn { Id = connId, Socket = sock, Stream = new NetworkStream(sock, ownsSocket: false), Channel = ch };
            ch.ClientSocket = sock;
            AddConn(ch, conn);
            var lp = sock.LocalEndPoint as IPEndPoint;
            var rp = sock.RemoteEndPoint as IPEndPoint;
            // The reply carries connId, which the peer must put into its binary frames to send on
            // this connection.
            _ = peer.SendTextAsync(new JsonObject
            {
                ["t"] = "open", ["id"] = id, ["connId"] = connId, ["ok"] = true, ["proto"] = "tcp-client",
                ["local"] = Fmt(lp), ["peer"] = Fmt(rp),
            }.ToJsonString());
            _ = Raise(new CoreEvent { Kind = CoreEventKind.Opened, Peer = peer, ChannelId = id, ConnId = connId,
                Proto = "tcp-client", Local = Fmt(lp), Remote = Fmt(rp) });
            // Once the single connection's ReceiveLoop ends, the channel itself stays registered
            // until a close or detach removes it.
            _ = ReceiveLoop(conn);
        }
        catch (OperationCanceledException)
        {
            SafeClose(sock);
            RemoveChannel(peer, id, ch);
            _ = Fail(peer, null, 0, "连接超时（5 秒）：" + host + ":" + port + "，检查地址、端口与防火墙");
        }
        catch (Exception ex)
        {
            SafeClose(sock);
            RemoveChannel(peer, id, ch);
            _ = Fail(peer, null, 0, "TCP 连接失败：" + Describe(ex));
        }
    }

    /// <summary>
    /// Binding and Start run synchronously, so an address in use or a denied port is reported
    /// before this call returns.
    /// </summary>
    private void OpenTcpServer(IPeer peer, string id, string bindHost, int port)
    {
        var ch = NewChannel(peer, id, "tcp-server");
        try
        {
            var listener = new TcpListener(ParseBind(bindHost), port);
            listener.Start(backlog: 64);
            ch.Listener = listener;
            // The server's open reply has no connId; each accepted client later gets its own
            // through an "accept" message.
            _ = peer.SendTextAsync(new JsonObject
            {
                ["t"] = "open", ["id"] = id, ["ok"] = true, ["proto"] = "tcp-server",
                ["local"] = new JsonObject { ["host"] = bindHost, ["port"] = port },
            }.ToJsonString());
            _ = Raise(new CoreEvent { Kind = CoreEventKind.Opened, Peer = peer, ChannelId = id,
                Proto = "tcp-server", Local = bindHost + ":" + port });
            _ = AcceptLoop(ch, listener);
        }
        catch (Exception ex)
        {
            RemoveChannel(peer, id, ch);
            _ = Fail(peer, null, 0, "监听失败：" + Describe(ex));
        }
    }

    private async Task AcceptLoop(Channel ch, TcpListener listener)
    {
        try
        {
            while (!ch.Closed)
            {
                // Cancelling ch.Cts from Shutdown ends this wait, and the filtered catch below
                // treats that as normal teardown.
                var sock = await listener.AcceptSocketAsync(ch.Cts.Token).ConfigureAwait(false);
                if (ch.Closed) { SafeClose(sock); break; }
                sock.NoDelay = true;
                var connId = AllocConn();
                var conn = new Conn { Id = connId, Socket = sock, Stream = new NetworkStream(sock, ownsSocket: false), Channel = ch };
                AddConn(ch, conn);
                int total;
                // total counts the connections still open on this server, including the one just
                // accepted.
                lock (_lock) total = ch.Conns.Count;
                var remote = Fmt(sock.RemoteEndPoint as IPEndPoint);
                var local = Fmt(sock.LocalEndPoint as IPEndPoint);
                _ = ch.Peer.SendTextAsync(new JsonObject
                {
                    ["t"] = "accept", ["id"] = ch.Id, ["connId"] = connId, ["peer"] = remote,
                    ["local"] = local, ["total"] = total,
                }.ToJsonString());
                _ = Raise(new CoreEvent { Kind = CoreEventKind.Accepted, Peer = ch.Peer, ChannelId = ch.Id, ConnId = connId,
                    Proto = "tcp-server", Remote = remote, Local = local, Total = total });
                _ = ReceiveLoop(conn);
            }
        }
        catch when (ch.Closed)
        {
            // expected on teardown
        }
        catch (Exception ex)
        {
            // Listener errors carry connId 0 because they concern no single connection.
            if (!ch.Closed) _ = Fail(ch.Peer, ch, 0, "监听中断：" + Describe(ex));
        }
    }

    private void OpenUdp(IPeer peer, string id, string bindHost, int localPort, string targetHost, int targetPort)
    {
        var ch = NewChannel(peer, id, "udp");
        UdpClient? udp = null;
        try
        {
            // Math.Clamp maps 70000 to 65535 and -1 to 0.
            udp = new UdpClient(new IPEndPoint(ParseBind(bindHost), Math.Clamp(localPort, 0, 65535)))
                { EnableBroadcast = true };
            ch.Udp = udp;
            IPEndPoint target;
            if (IPAddress.TryParse(targetHost, out var v) && v is not null)
            {
                target = new IPEndPoint(v, targetPort);
            }
            else
            {
                // Unlike the TCP client path, this lookup blocks the calling thread.
                var list = Dns.GetHostAddresses(targetHost);
                var pick = list.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? list.FirstOrDefault();
                if (pick is null) throw new SocketException((int)SocketError.HostNotFound);
                target = new IPEndPoint(pick, targetPort);
            }
            ch.UdpTarget = target;
            var connId = AllocConn();
            // UDP gets one socketless connection so that Send can route by connId just as it does
            // for TCP.
            var conn = new Conn { Id = connId, Socket = null, Stream = null, Channel = ch };
            AddConn(ch, conn);
            var lp = udp.Client.LocalEndPoint as IPEndPoint;
            _ = peer.SendTextAsync(new JsonObject
            {
                ["t"] = "open", ["id"] = id, ["connId"] = connId, ["ok"] = true, ["proto"] = "udp",
                ["local"] = Fmt(lp), ["target"] = Fmt(target), ["broadcast"] = true,
            }.ToJsonString());
            _ = Raise(new CoreEvent { Kind = CoreEventKind.Opened, Peer = peer, ChannelId = id, ConnId = connId,
                Proto = "udp", Local = Fmt(lp), Target = Fmt(target) });
            // The loop receives datagrams from any sender, not only the target, and reports them
            // all under this connId.
            _ = UdpLoop(ch, udp, connId);
        }
        catch (Exception ex)
        {
            try { udp?.Dispose(); } catch { }
            RemoveChannel(peer, id, ch);
            _ = Fail(peer, null, 0, "UDP 打开失败：" + Describe(ex));
        }
    }

    private async Task ReceiveLoop(Conn conn)
    {
        var ch = conn.Channel;
        // The 16 KiB buffer is reused for every receive, so each chunk is copied into its own
        // array before EmitData hands it on.
        var buf = new byte[16 * 1024];
        try
        {
            while (!ch.Closed && !conn.Closed)
            {
                var n = await conn.Socket!.ReceiveAsync(buf, SocketFlags.None, ch.Cts.Token).ConfigureAwait(false);
                // A zero-byte read means the remote side closed its end of the connection.
                if (n <= 0) break;
                Interlocked.Add(ref ch.Rx, n);
                // Awaiting EmitData holds off the next receive until the peer send finishes, so a
                // slow peer slows reading from the socket.
                await EmitData(ch, conn.Id, buf.AsSpan(0, n).ToArray()).ConfigureAwait(false);
            }
        }
        catch { }

        // Shutdown already marks its connections Closed and removes them, so this cleanup and the
        // "peer-closed" message only run when the remote end or an error ended the connection.
        if (!conn.Closed)
        {
            conn.Closed = true;
            lock (_lock) { _conns.Remove(conn.Id); ch.Conns.Remove(conn.Id); }
            SafeClose(conn.Socket);
            try { conn.Stream?.Dispose(); } catch { }
            if (!ch.Closed)
                await ch.Peer.SendTextAsync(new JsonObject
                {
                    ["t"] = "close", ["id"] = ch.Id, ["connId"] = conn.Id, ["reason"] = "peer-closed",
                }.ToJsonString()).ConfigureAwait(false);
            await Raise(new CoreEvent { Kind = CoreEventKind.Closed, Peer = ch.Peer, ChannelId = ch.Id, ConnId = conn.Id,
                Proto = ch.Kind }).ConfigureAwait(false);
        }
    }

    private async Task UdpLoop(Channel ch, UdpClient udp, ushort connId)
    {
        try
        {
            while (!ch.Closed)
            {
                var res = await udp.ReceiveAsync(ch.Cts.Token).ConfigureAwait(false);
                // Empty datagrams are skipped because they would produce a frame with no payload.
                if (res.Buffer.Length == 0) continue;
                ch.Rx += res.Buffer.Length;
                await EmitData(ch, connId, res.Buffer).ConfigureAwait(false);
            }
        }
        // A reset left by an ICMP port-unreachable for an earlier send does not end the channel,
        // and any other error while it is open is reported.
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset && !ch.Closed) { _ = UdpLoop(ch, udp, connId); }
        catch (Exception ex) when (!ch.Closed) { _ = Fail(ch.Peer, ch, connId, "UDP 接收中断：" + Describe(ex)); }
        catch { /* socket closed */ }
    }

    private async Task EmitData(Channel ch, ushort connId, byte[] data)
    {
        // Frame layout: byte 0 = 1, bytes 1..2 connId, bytes 3..6 Now, both big-endian, then the
        // payload; a 100-byte payload makes a 107-byte frame.
        var frame = new byte[7 + data.Length];
        frame[0] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(1, 2), connId);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(3, 4), Now);
        data.CopyTo(frame.AsSpan(7));
        await ch.Peer.SendBinaryAsync(frame).ConfigureAwait(false);
        await Raise(new CoreEvent { Kind = CoreEventKind.Received, Peer = ch.Peer, ChannelId = ch.Id, ConnId = connId,
            Proto = ch.Kind, Data = data, Ts = Now }).ConfigureAwait(false);
    }

    public void CloseChannel(IPeer peer, string id, string reason, bool silent)
    {
        Channel? ch;
        lock (_lock) _channels.Remove(Key(peer, id), out ch);
        if (ch is null)
        {
            // Silent callers, such as Open when replacing an id, expect the id may be absent and
            // need no reply.
            if (!silent) _ = peer.SendTextAsync(new JsonObject { ["t"] = "close", ["id"] = id, ["reason"] = "not-found" }.ToJsonString());
            return;
        }
        Shutdown(ch, reason, silent);
    }

    private void Shutdown(Channel ch, string reason, bool silent)
    {
        // Closed is set first so the receive, accept and UDP loops see it and treat their
        // resulting exceptions as expected teardown.
        ch.Closed = true;
        try { ch.Cts.Cancel(); } catch { }
        Conn[] conns;
        lock (_lock)
        {
            conns = ch.Conns.Values.ToArray();
            // Marking each connection Closed under the lock stops its ReceiveLoop from sending a
            // second close message or event.
            foreach (var c in conns) { c.Closed = true; _conns.Remove(c.Id); }
            ch.Conns.Clear();
        }
        foreach (var c in conns) SafeClose(c.Socket);
        // For a tcp-client channel this socket is also in conns; SafeClose swallows the errors
        // from closing it twice.
        SafeClose(ch.ClientSocket);
        try { ch.Listener?.Stop(); } catch { }
        try { ch.Udp?.Dispose(); } catch { }
        if (!silent)
        {
            _ = ch.Peer.SendTextAsync(new JsonObject { ["t"] = "close", ["id"] = ch.Id, ["reason"] = reason }.ToJsonString());
            _ = Raise(new CoreEvent { Kind = CoreEventKind.Closed, Peer = ch.Peer, ChannelId = ch.Id, Proto = ch.Kind, Message = reason });
        }
    }

    /// <summary>
    /// Used only when an open fails: it unregisters the channel without shutting anything down, the
    /// caller having closed its own socket.
    /// </summary>
    private void RemoveChannel(IPeer peer, string id, Channel ch)
    {
        // A reopen may already have put a new channel under this key; only this one's entry goes.
        lock (_lock)
            if (_channels.TryGetValue(Key(peer, id), out var cur) && ReferenceEquals(cur, ch)) _channels.Remove(Key(peer, id));
    }

    private Task Fail(IPeer peer, Channel? ch, ushort connId, string message)
    {
        // The error text is sent fire-and-forget; only the Raised event's task is returned to the
        // caller.
        _ = peer.SendTextAsync(new JsonObject
        {
            ["t"] = "error", ["id"] = ch?.Id, ["connId"] = connId, ["msg"] = message,
        }.ToJsonString());
        return Raise(new CoreEvent { Kind = CoreEventKind.Failed, Peer = peer, ChannelId = ch?.Id ?? "", ConnId = connId,
            Proto = ch?.Kind ?? "", Message = message });
    }

    private Channel NewChannel(IPeer peer, string id, string kind)
    {
        var ch = new Channel { Id = id, Peer = peer, Kind = kind };
        // The indexer overwrites any entry already under this key.
        lock (_lock) _channels[Key(peer, id)] = ch;
        return ch;
    }

    private void AddConn(Channel ch, Conn conn)
    {
        lock (_lock)
        {
            ch.Conns[conn.Id] = conn;
            _conns[conn.Id] = conn;
        }
    }

    private ushort AllocConn()
    {
        lock (_lock)
        {
            for (var tries = 0; tries < 60_000; tries++)
            {
                // The counter runs 1..65535 and wraps, so 0 is never handed out and stays free for
                // "no connection"; after 65535 comes (65535 % 65535) + 1 = 1.
                _connSeq = (_connSeq % 65535) + 1;
                // Ids still in _conns are skipped; after 60,000 candidates are all busy the call
                // throws.
                if (!_conns.ContainsKey((ushort)_connSeq)) return (ushort)_connSeq;
            }
        }
        throw new InvalidOperationException("连接数过多");
    }

    /// <summary>
    /// The \x01 separator keeps peer "a" with id "bc" apart from peer "ab" with id "c", unless an
    /// id itself contains that character.
    /// </summary>
    private static string Key(IPeer peer, string id) => peer.Id + "\x01" + id;

    private static int ToInt(JsonNode? node)
    {
        if (node is null) return 0;
        if (node is JsonValue v)
        {
            // Ports may arrive as integers, longs, numeric strings or doubles; a double such as
            // 8080.9 is truncated to 8080, and anything else gives 0.
            if (v.TryGetValue<int>(out var i)) return i;
            if (v.TryGetValue<long>(out var l)) return (int)l;
            if (v.TryGetValue<string>(out var s) && int.TryParse(s, out var p)) return p;
            if (v.TryGetValue<double>(out var d)) return (int)d;
        }
        return 0;
    }

    internal static string Fmt(IPEndPoint? ep) => ep is null ? "?" : (ep.Address?.ToString() + ":" + ep.Port);

    internal static IPAddress ParseBind(string host) => host switch
    {
        "" or "0.0.0.0" or "*" => IPAddress.Any,
        "127.0.0.1" => IPAddress.Loopback,
        _ => IPAddress.TryParse(host, out var v) && v is not null ? v : IPAddress.Any,
    };

    private static void SafeClose(Socket? s)
    {
        if (s is null) return;
        // Each step has its own try so a failing Shutdown, as on a socket that never connected,
        // still lets Close and Dispose run.
        try { s.Shutdown(SocketShutdown.Both); } catch { }
        try { s.Close(); } catch { }
        try { s.Dispose(); } catch { }
    }

    private static string Describe(Exception ex)
    {
        if (ex is SocketException se)
        {
            // Common socket errors become short messages with a hint; other codes fall back to the
            // exception's own text.
            return se.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => "目标拒绝连接（端口未监听或被防火墙拦截）",
                SocketError.TimedOut => "连接超时",
                SocketError.HostNotFound => "主机不存在（域名解析失败）",
                SocketError.NetworkUnreachable => "网络不可达（检查 IP 与路由）",
                SocketError.AddressAlreadyInUse => "端口已被占用",
                SocketError.AccessDenied => "权限不足（1024 以下端口需要管理员）",
                _ => se.Message,
            };
        }
        return ex.Message;
    }

    /// <summary>The "ifaces" answer sent to a peer that asks for the interface list.</summary>
    public static JsonObject BuildIfaces()
    {
        // The two fixed entries, all interfaces and loopback, always come first, followed by one
        // entry per address from IfaceList.
        var arr = new JsonArray
        {
            new JsonObject { ["value"] = "0.0.0.0", ["label"] = "全部网卡 · 0.0.0.0" },
            new JsonObject { ["value"] = "127.0.0.1", ["label"] = "本机回环 · 127.0.0.1" },
        };
        foreach (var (ip, label) in IfaceList())
            arr.Add(new JsonObject { ["value"] = ip, ["label"] = label });
        return new JsonObject { ["t"] = "ifaces", ["ifaces"] = arr };
    }

    /// <summary>Up, non-loopback IPv4 addresses of this host as (address, "adapter · address").</summary>
    public static List<(string Ip, string Label)> IfaceList()
    {
        var outp = new List<(string Ip, string Label)>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses are listed, so an adapter with several gives several
                    // entries and an IPv6-only adapter gives none.
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    outp.Add((addr.Address.ToString(), nic.Name + " · " + addr.Address));
                }
            }
        }
        catch { }
        return outp;
    }
}
