using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using CalleRel.Agent;
using Xunit;
using static CalleRel.Tests.TestSupport;

namespace CalleRel.Tests;

/// <summary>The agent as a web page sees it.</summary>
public sealed class AgentServerTests : IDisposable
{
    readonly AgentCore _core = new();
    readonly AgentServer _server;
    readonly int _port = FreePort();

    readonly List<string> _log = new();

    public AgentServerTests()
    {
        _server = new AgentServer(_core);
        _server.Log += msg => { lock (_log) _log.Add(msg); };
        _server.Start(_port);
    }

    public void Dispose() => _server.Stop();

    [Fact]
    public void PlainRequestGetsTheInfoPageAndForeignOriginIsRefused()
    {
        Assert.Contains("代理运行中：127.0.0.1:" + _port, Http(_port));
        var upgrade = "Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n";
        Assert.StartsWith("HTTP/1.1 403", Http(_port, upgrade + "Origin: https://evil.example\r\n"));
    }

    [Fact]
    public async Task PageOpensChannelsAndExchangesFrames()
    {
        using var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Origin", "https://www.nettools.example:8443");
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_port}/"), CancellationToken.None);
        Assert.Equal(_port, (int)(await Expect(ws, "welcome"))["port"]!);
        lock (_log) Assert.Contains("页面已接入 https://www.nettools.example:8443", _log);
        await SendText(ws, """{"t":"ping"}""");
        await Expect(ws, "pong");

        int tcpPort = FreePort();
        await SendText(ws, $$"""{"t":"open","id":"s","proto":"tcp-server","bindHost":"127.0.0.1","localPort":{{tcpPort}}}""");
        await Expect(ws, "open");
        await SendText(ws, $$"""{"t":"open","id":"c","proto":"tcp-client","host":"127.0.0.1","port":{{tcpPort}}}""");
        var (m1, m2) = (await Expect(ws, null), await Expect(ws, null));
        var client = (string)m1["t"]! == "open" ? m1 : m2;
        var accept = (string)m1["t"]! == "accept" ? m1 : m2;
        ushort clientConn = (ushort)(int)client["connId"]!, serverConn = (ushort)(int)accept["connId"]!;

        var frame = new byte[] { 1, (byte)(clientConn >> 8), (byte)clientConn, 0, 0, 0, 0, (byte)'h', (byte)'i' };
        await ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, CancellationToken.None);
        var back = await Receive(ws);
        Assert.Equal(WebSocketMessageType.Binary, back.Type);
        Assert.Equal(new byte[] { 1, (byte)(serverConn >> 8), (byte)serverConn }, back.Data.Take(3));
        Assert.Equal("hi", Encoding.ASCII.GetString(back.Data, 7, back.Data.Length - 7));

        await SendText(ws, """{"t":"close","id":"c"}""");
        Assert.Equal("closed", (string)(await Expect(ws, "close", "c"))["reason"]!);

        await SendText(ws, """{"t":"open","id":"x","proto":"sctp"}""");
        Assert.Contains("未知协议", (string)(await Expect(ws, "error"))["msg"]!);
        await SendText(ws, "not json");
        await SendText(ws, """{"t":5,"id":"bad"}""");
        Assert.Equal("bad", (string)(await Expect(ws, "error"))["id"]!);
        await SendText(ws, """{"t":5,"id":7}""");
        Assert.Equal(7, (int)(await Expect(ws, "error"))["id"]!);

        ws.Abort();
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!Refused(tcpPort) && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.True(Refused(tcpPort));
        // Gone from the core too, not only shut.
        Assert.Empty(Field<System.Collections.IDictionary>(_core, "_channels"));
    }

    static Task SendText(ClientWebSocket ws, string text) =>
        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);

    static async Task<(WebSocketMessageType Type, byte[] Data)> Receive(ClientWebSocket ws)
    {
        var buf = new byte[65536];
        using var timeout = new CancellationTokenSource(5000);
        var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), timeout.Token);
        return (r.MessageType, buf.Take(r.Count).ToArray());
    }

    /// <summary>The next text message, skipping those of another type or channel.</summary>
    static async Task<JsonNode> Expect(ClientWebSocket ws, string? type, string? id = null)
    {
        while (true)
        {
            var (kind, data) = await Receive(ws);
            if (kind != WebSocketMessageType.Text) continue;
            var node = JsonNode.Parse(Encoding.UTF8.GetString(data))!;
            if ((type is null || (string)node["t"]! == type) && (id is null || (string?)node["id"] == id)) return node;
        }
    }
}
