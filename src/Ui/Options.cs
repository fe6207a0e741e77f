namespace CalleRel.Ui;

/// <summary>Start options: <c>--port N</c> and <c>--minimized</c>.</summary>
internal sealed class Options
{
    public int Port { get; set; } = 17890;
    public bool StartMinimized { get; set; }
}
