using System.Net;
using System.Net.Sockets;

namespace CalleRel.Agent;

/// <summary>One TCP-client, TCP-server or UDP channel opened by a peer.</summary>
internal sealed class Channel
{
    public string Id { get; init; } = "";
    public IPeer Peer { get; init; } = null!;
    public string Kind { get; init; } = "";
    // Read by the receive and accept loops while another thread shuts the channel down.
    public volatile bool Closed;
    public CancellationTokenSource Cts { get; } = new();
    public Dictionary<ushort, Conn> Conns { get; } = new();
    public long Rx, Tx;
    public UdpClient? Udp { get; set; }
    public IPEndPoint? UdpTarget { get; set; }
    public TcpListener? Listener { get; set; }
    public Socket? ClientSocket { get; set; }
}
