using System.Diagnostics;
using System.Drawing;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Windows.Forms;

namespace CalleRel;

/// <summary>Options handed to WebSocket.CreateFromStream.</summary>
internal sealed class WebSocketCreationOptions
{
    public bool IsServer { get; set; }
    public TimeSpan KeepAliveInterval { get; set; }
}

/// <summary>Newer .NET members that the sources use and net48 (under Mono) lacks.</summary>
internal static class Compat
{
    extension(Environment)
    {
        /// <summary>Monotonic milliseconds; does not wrap.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(WebSocket)
    {
        public static WebSocket CreateFromStream(Stream stream, WebSocketCreationOptions options) =>
            WebSocketProtocol.CreateFromStream(stream, options.IsServer, null, options.KeepAliveInterval);
    }

    extension(TcpListener listener)
    {
        public Task<Socket> AcceptSocketAsync(CancellationToken ct) => Until(listener.AcceptSocketAsync(), ct);

        public void Dispose() => listener.Stop();
    }

    extension(Socket socket)
    {
        public Task<int> ReceiveAsync(byte[] buffer, SocketFlags flags, CancellationToken ct) =>
            Until(socket.ReceiveAsync(new ArraySegment<byte>(buffer), flags), ct);
    }

    extension(TextBox box)
    {
        /// <summary>A grey hint drawn over the box while it is empty.</summary>
        public string PlaceholderText
        {
            set
            {
                var hint = box.Controls.OfType<Label>().FirstOrDefault();
                if (hint is null)
                {
                    hint = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, BackColor = box.BackColor, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                }
                hint.Text = value;
                hint.Visible = box.TextLength == 0;
            }
        }
    }

    /// <summary>Ends the wait with OperationCanceledException when the token fires.</summary>
    static async Task<T> Until<T>(Task<T> work, CancellationToken ct)
    {
        var cancelled = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (ct.Register(() => cancelled.TrySetCanceled(ct)))
            return await await Task.WhenAny(work, cancelled.Task).ConfigureAwait(false);
    }
}
