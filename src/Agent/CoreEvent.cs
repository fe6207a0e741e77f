/*
 * Defines an event object whose properties can be set only when it is created; unset strings stay
 * empty, and Message and Data stay null.
 */
namespace CalleRel.Agent;

/// <summary>A channel change or received payload, raised by AgentCore for the window.</summary>
internal sealed class CoreEvent
{
    public CoreEventKind Kind { get; init; }
    /// <summary>
    /// The null! default means an event created without Peer holds null despite the non-nullable
    /// type.
    /// </summary>
    public IPeer Peer { get; init; } = null!;
    public string ChannelId { get; init; } = "";
    public ushort ConnId { get; init; }
    public string Proto { get; init; } = "";
    public string Local { get; init; } = "";
    public string Remote { get; init; } = "";
    public string Target { get; init; } = "";
    public int Total { get; init; }
    public string? Message { get; init; }
    public byte[]? Data { get; init; }
    public uint Ts { get; init; }
}
