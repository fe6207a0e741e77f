namespace CalleRel.Ui;

/// <summary>One log line: Kind is "rx", "tx", "sys" or "err"; Ts is the core's monotonic ms.</summary>
internal sealed class LogItem
{
    public string Kind { get; init; } = "sys";
    public string Text { get; init; } = "";
    public uint Ts { get; init; }
    public ushort Conn { get; init; }
    public bool WithTag { get; init; } = true;
}
