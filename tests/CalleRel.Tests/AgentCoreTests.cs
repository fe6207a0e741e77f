using System.Net;
using System.Net.Sockets;
using System.Text;
using CalleRel.Agent;
using Xunit;
using static CalleRel.Tests.TestSupport;

namespace CalleRel.Tests;

/// <summary>The window's socket jobs, through AgentCore as MainForm drives it.</summary>
public sealed class AgentCoreTests
{
    readonly LocalPeer _ui = new();

    [Fact]
    public async Task TcpClientExchangesDataAndDisconnects()
    {
        var server = Listen(out int port);
        // A first attempt hangs on a listener whose queue is full, and the same id is reopened.
        var full = new TcpListener(IPAddress.Loopback, 0);
        full.Start(0);
        using var queued = new TcpClient();
        queued.Connect((IPEndPoint)full.LocalEndpoint);
        _ui.Open($$"""{"t":"open","id":"ui","proto":"tcp-client","host":"127.0.0.1","port":{{((IPEndPoint)full.LocalEndpoint).Port}}}""");
        _ui.Open($$"""{"t":"open","id":"ui","proto":"tcp-client","host":"127.0.0.1","port":{{port}}}""");
        using var remote = server.AcceptTcpClient();
        var opened = _ui.Next(CoreEventKind.Opened);
        Assert.Equal("127.0.0.1:" + port, opened.Remote);

        _ui.Core.Send(_ui, opened.ConnId, Encoding.ASCII.GetBytes("ping"));
        var s = remote.GetStream();
        Assert.Equal("ping", await ReadText(s, 4));
        s.Write(Encoding.ASCII.GetBytes("pong"), 0, 4);
        var rx = _ui.Next(CoreEventKind.Received);
        Assert.Equal("pong", Encoding.ASCII.GetString(rx.Data!));

        // The stale attempt's timeout leaves the live channel closable.
        Assert.StartsWith("连接超时（5 秒）", _ui.Next(CoreEventKind.Failed, ms: 10000).Message);
        _ui.Core.CloseChannel(_ui, "ui", "closed", false);
        _ui.Next(CoreEventKind.Closed, e => e.Message == "closed");
        Assert.Equal(0, s.Read(new byte[1], 0, 1));
        server.Stop();
        full.Stop();
    }

    [Fact]
    public async Task TcpServerAcceptsTwoClientsAndSendsToOne()
    {
        int port = FreePort();
        _ui.Open($$"""{"t":"open","id":"ui","proto":"tcp-server","bindHost":"127.0.0.1","localPort":{{port}}}""");
        Assert.Equal("127.0.0.1:" + port, _ui.Next(CoreEventKind.Opened).Local);

        var a = new TcpClient("127.0.0.1", port);
        var first = _ui.Next(CoreEventKind.Accepted);
        using var b = new TcpClient("127.0.0.1", port);
        var second = _ui.Next(CoreEventKind.Accepted);
        Assert.Equal((1, 2), (first.Total, second.Total));
        Assert.Equal(AgentCore.Fmt((IPEndPoint)b.Client.LocalEndPoint), second.Remote);

        _ui.Core.Send(_ui, second.ConnId, Encoding.ASCII.GetBytes("to-b"));
        _ui.Core.Send(_ui, first.ConnId, Encoding.ASCII.GetBytes("to-a"));
        Assert.Equal("to-b", await ReadText(b.GetStream(), 4));
        Assert.Equal("to-a", await ReadText(a.GetStream(), 4));

        a.Close();
        Assert.Equal(first.ConnId, _ui.Next(CoreEventKind.Closed).ConnId);
        _ui.Core.CloseChannel(_ui, "ui", "closed", false);
        Assert.True(Refused(port));
    }

    [Fact]
    public async Task UdpExchangesDatagrams()
    {
        using var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int otherPort = ((IPEndPoint)other.Client.LocalEndPoint).Port;
        _ui.Open($$"""{"t":"open","id":"ui","proto":"udp","bindHost":"127.0.0.1","localPort":0,"host":"127.0.0.1","port":{{otherPort}}}""");
        var opened = _ui.Next(CoreEventKind.Opened);
        Assert.Equal("127.0.0.1:" + otherPort, opened.Target);

        _ui.Core.Send(_ui, opened.ConnId, Encoding.ASCII.GetBytes("hello"));
        var got = await other.ReceiveAsync();
        Assert.Equal("hello", Encoding.ASCII.GetString(got.Buffer));
        other.Send(Encoding.ASCII.GetBytes("back"), 4, got.RemoteEndPoint);
        Assert.Equal("back", Encoding.ASCII.GetString(_ui.Next(CoreEventKind.Received).Data!));
        _ui.Core.CloseChannel(_ui, "ui", "closed", false);
    }

    [Fact]
    public void OpenErrorsAreReported()
    {
        string Fails(string json)
        {
            _ui.Open(json);
            return _ui.Next(CoreEventKind.Failed).Message!;
        }
        Assert.Contains("目标拒绝连接", Fails($$"""{"t":"open","id":"ui","proto":"tcp-client","host":"127.0.0.1","port":{{FreePort()}}}"""));
        Assert.Equal("远端地址或端口为空", Fails("""{"t":"open","id":"ui","proto":"tcp-client","host":"","port":80}"""));
        Assert.Equal("本地监听端口为空", Fails("""{"t":"open","id":"ui","proto":"tcp-server","localPort":70000}"""));

        var busy = Listen(out int port);
        Assert.Contains("端口已被占用", Fails($$"""{"t":"open","id":"ui","proto":"tcp-server","bindHost":"127.0.0.1","localPort":{{port}}}"""));
        busy.Stop();
    }
}
