using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using CalleRel.Ui;
using Xunit;
using static CalleRel.Tests.TestSupport;

namespace CalleRel.Tests;

/// <summary>Jobs that live in the window, driven through its controls (needs a display: xvfb-run).</summary>
public sealed class WindowTests : IDisposable
{
    readonly int _agentPort = FreePort();
    readonly MainForm _form;

    public WindowTests()
    {
        _form = new MainForm(new Options { Port = _agentPort });
        _form.Show();
        Pump(() => Log.Contains("还没有连接"));
    }

    public void Dispose()
    {
        if (!_form.IsDisposed) _form.Close();
        _form.Dispose();
    }

    T Get<T>(string field) => Field<T>(_form, field);
    string Log => Get<RichTextBox>("_log").Text;
    void Click(string button) => Get<Button>(button).PerformClick();

    static void Pump(Func<bool> until)
    {
        var sw = Stopwatch.StartNew();
        while (!until())
        {
            if (sw.ElapsedMilliseconds > 5000) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    T Await<T>(Task<T> task)
    {
        Pump(() => task.IsCompleted);
        return task.Result;
    }

    [Fact]
    public void StartsWithTheAgentAndTheGuide()
    {
        Assert.Contains("本机代理（127.0.0.1:" + _agentPort + "）", Log);
        Assert.Contains("代理运行中：127.0.0.1:" + _agentPort, Http(_agentPort));
    }

    [Fact]
    public void RestartsTheAgentOnAnotherPortAndReportsAPortInUse()
    {
        int port = FreePort();
        Get<TextBox>("_agentPort").Text = port.ToString();
        FindButton("重启代理").PerformClick();
        Pump(() => Log.Contains("代理已重启，监听 127.0.0.1:" + port));
        Assert.Contains("代理运行中：127.0.0.1:" + port, Http(port));
        Assert.True(Refused(_agentPort));

        var busy = Listen(out int busyPort);
        Get<TextBox>("_agentPort").Text = busyPort.ToString();
        FindButton("重启代理").PerformClick();
        Pump(() => Log.Contains("启动失败"));
        Assert.DoesNotContain("代理已重启，监听 127.0.0.1:" + busyPort, Log);
        Assert.Equal("代理未启动", Get<Label>("_pill").Text);
        busy.Stop();
    }

    [Fact]
    public void TcpClientSessionSendsReceivesAndCounts()
    {
        var remote = Connect();
        Get<TextBox>("_tx").Text = "AB";
        Click("_btnSend");
        Assert.Equal("AB", Await(ReadText(remote, 2)));
        remote.Write(Encoding.ASCII.GetBytes("hi"), 0, 2);
        Pump(() => Get<ToolStripStatusLabel>("_stFrames").Text == "帧 1");
        Assert.Equal(("接收 2 B", "发送 2 B"), (Get<ToolStripStatusLabel>("_stRx").Text, Get<ToolStripStatusLabel>("_stTx").Text));
        Pump(() => Log.Contains("RX     hi"));

        Click("_btnConn");
        Assert.Equal(0, remote.Read(new byte[1], 0, 1));
        Assert.Equal("连接", Get<Button>("_btnConn").Text);
    }

    [Fact]
    public void ComposingAppliesHexEscapesAndCrlf()
    {
        CtrlEnter();
        Pump(() => Log.Contains("请先连接"));
        var remote = Connect();
        Get<RadioButton>("_txHex").Checked = true;
        Get<TextBox>("_tx").Text = "41 4";
        CtrlEnter();
        Pump(() => Log.Contains("HEX 位数是奇数"));
        Get<TextBox>("_tx").Text = "41 0x42";
        CtrlEnter();
        Assert.Equal("AB", Await(ReadText(remote, 2)));

        Get<RadioButton>("_txAscii").Checked = true;
        Get<CheckBox>("_ckEsc").Checked = true;
        Get<CheckBox>("_ckCrlf").Checked = true;
        Get<TextBox>("_tx").Text = @"a\tb";
        CtrlEnter();
        Assert.Equal("a\tb\r\n", Await(ReadText(remote, 5)));
        Get<TextBox>("_tx").Text = "";
        CtrlEnter();
        Pump(() => Log.Contains("没有要发送的内容"));
    }

    [Fact]
    public void TimedSendRepeatsAndStopsItselfOnEmptyContent()
    {
        var remote = Connect();
        Get<TextBox>("_tx").Text = "t";
        Get<NumericUpDown>("_loopMs").Value = 50;
        Click("_btnLoop");
        Assert.Equal("停止定时", Get<Button>("_btnLoop").Text);
        Assert.Equal("ttt", Await(ReadText(remote, 3)));
        Get<TextBox>("_tx").Text = "";
        Pump(() => Get<Button>("_btnLoop").Text == "定时发送");
    }

    [Fact]
    public void LogPausesShowsHexWrapsAndClears()
    {
        var remote = Connect();
        Get<CheckBox>("_ckWrap").Checked = false;
        Assert.False(Get<RichTextBox>("_log").WordWrap);
        Get<CheckBox>("_ckPause").Checked = true;
        remote.Write(Encoding.ASCII.GetBytes("zz"), 0, 2);
        Pump(() => Get<ToolStripStatusLabel>("_stFrames").Text == "帧 1");
        Get<CheckBox>("_ckPause").Checked = false;
        Pump(() => Log.Contains("已恢复显示"));
        Assert.DoesNotContain("zz", Log);

        Get<RadioButton>("_rxHex").Checked = true;
        remote.Write(Encoding.ASCII.GetBytes("AB"), 0, 2);
        Pump(() => Log.Contains("RX     41 42"));
        FindButton("清空").PerformClick();
        Assert.Equal("", Log);
    }

    [Fact]
    public void TcpServerSendsToTheChosenClientOrAll()
    {
        int port = FreePort();
        Get<ComboBox>("_proto").SelectedIndex = 1;
        Get<NumericUpDown>("_localPort").Value = port;
        Get<ComboBox>("_iface").SelectedIndex = 1;
        Click("_btnConn");
        Pump(() => Log.Contains("监听已就绪 127.0.0.1:" + port));
        var a = new TcpClient("127.0.0.1", port);
        Pump(() => Log.Contains("当前 1 个连接"));
        using var b = new TcpClient("127.0.0.1", port);
        var sendTo = Get<ComboBox>("_sendTo");
        Pump(() => sendTo.Visible && sendTo.Items.Count == 3);

        sendTo.SelectedIndex = 2;
        Get<TextBox>("_tx").Text = "x";
        Click("_btnSend");
        sendTo.SelectedIndex = 0;
        Get<TextBox>("_tx").Text = "y";
        Click("_btnSend");
        Assert.Equal("y", Await(ReadText(a.GetStream(), 1)));
        Assert.Equal("xy", Await(ReadText(b.GetStream(), 2)));

        a.Close();
        Pump(() => !sendTo.Visible && Log.Contains("已断开"));
        Click("_btnConn");
        Pump(() => Log.Contains("监听已停止"));
        Assert.True(Refused(port));
    }

    [Fact]
    public void TrayMenuRestoresTheWindowAndExitStopsTheAgent()
    {
        // Minimizing itself needs a window manager, which xvfb-run has not: start from hidden.
        _form.Hide();
        var menu = Get<NotifyIcon>("_tray").ContextMenuStrip.Items;
        menu[0].PerformClick();
        Pump(() => _form.Visible && _form.WindowState == FormWindowState.Normal);
        menu[3].PerformClick();
        Pump(() => _form.IsDisposed || !_form.Visible);
        Assert.True(Refused(_agentPort));
    }

    NetworkStream Connect()
    {
        var listener = Listen(out int port);
        Get<TextBox>("_host").Text = "127.0.0.1";
        Get<NumericUpDown>("_port").Value = port;
        var accepted = listener.AcceptTcpClientAsync();
        Click("_btnConn");
        var client = Await(accepted);
        listener.Stop();
        Pump(() => Get<Button>("_btnConn").Text == "断开");
        return client.GetStream();
    }

    void CtrlEnter() => typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!
        .Invoke(Get<TextBox>("_tx"), new object[] { new KeyEventArgs(Keys.Control | Keys.Enter) });

    Button FindButton(string text) => All(_form).OfType<Button>().First(b => b.Text == text);

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
}
