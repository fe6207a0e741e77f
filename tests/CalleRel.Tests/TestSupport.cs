using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalleRel.Agent;

namespace CalleRel.Tests;

static class TestSupport
{
    /// <summary>A started listener on a free loopback port.</summary>
    public static TcpListener Listen(out int port)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        port = ((IPEndPoint)l.LocalEndpoint).Port;
        return l;
    }

    public static int FreePort()
    {
        Listen(out int port).Stop();
        return port;
    }

    /// <summary>A raw HTTP request to the agent; returns the whole response.</summary>
    public static string Http(int port, string headers = "")
    {
        using var c = new TcpClient("127.0.0.1", port);
        var s = c.GetStream();
        var req = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n" + headers + "\r\n");
        s.Write(req, 0, req.Length);
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    /// <summary>A private field of the object, read by reflection.</summary>
    public static T Field<T>(object obj, string name) =>
        (T)obj.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(obj)!;

    public static bool Refused(int port)
    {
        try { using var c = new TcpClient("127.0.0.1", port); return false; }
        catch (SocketException) { return true; }
    }

    public static async Task<string> ReadText(NetworkStream s, int count)
    {
        var buf = new byte[count];
        for (int n = 0; n < count;)
        {
            int r = await s.ReadAsync(buf, n, count - n).ConfigureAwait(false);
            if (r == 0) break;
            n += r;
        }
        return Encoding.UTF8.GetString(buf);
    }
}

/// <summary>The window's side of AgentCore: a peer that drops protocol messages and reads Raised events.</summary>
sealed class LocalPeer : IPeer
{
    readonly BlockingCollection<CoreEvent> _events = new();
    public AgentCore Core { get; } = new();
    public string Id => "local";

    public LocalPeer() => Core.Raised += e => { _events.Add(e); return Task.CompletedTask; };

    public Task SendTextAsync(string json) => Task.CompletedTask;
    public Task SendBinaryAsync(byte[] frame) => Task.CompletedTask;

    public void Open(string json) => Core.HandleJson(this, System.Text.Json.Nodes.JsonNode.Parse(json));

    public CoreEvent Next(CoreEventKind kind, Func<CoreEvent, bool>? when = null, int ms = 5000)
    {
        while (_events.TryTake(out var e, ms))
            if (e.Kind == kind && (when is null || when(e))) return e;
        throw new TimeoutException("no " + kind + " event");
    }
}
