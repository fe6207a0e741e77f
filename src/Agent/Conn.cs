using System.Net.Sockets;

namespace CalleRel.Agent;

/// <summary>One connection of a channel; a UDP channel has a single one without socket or stream.</summary>
internal sealed class Conn
{
    public ushort Id { get; init; }
    public Socket? Socket { get; init; }
    public NetworkStream? Stream { get; init; }
    public Channel Channel { get; init; } = null!;
    public volatile bool Closed;
    /// <summary>One writer at a time on the stream.</summary>
    public SemaphoreSlim SendGate { get; } = new(1, 1);
}
