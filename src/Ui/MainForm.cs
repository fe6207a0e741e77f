/*
 * Hosts a desktop window that drives an AgentCore for TCP client, TCP server and UDP sessions,
 * while an AgentServer serves the same core on a loopback port. User actions become JSON "open"
 * messages or raw byte sends handed to the core, with this form passed as the peer. Core events
 * come back through Raised, are filtered to this form, and are posted to the UI thread before they
 * change the state string, the connection map and the counters. Log lines from anywhere go into a
 * concurrent queue that a 60 ms timer drains into the rich text box in batches. Controls are built
 * before the agent starts, because StartAgent writes to the status pill and labels.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalleRel.Agent;

namespace CalleRel.Ui;

/// <summary>
/// Implements IPeer so the core can address the window like any other client; results for it arrive
/// through Raised events rather than through the IPeer send methods.
/// </summary>
internal sealed class MainForm : Form, IPeer
{
    /// <summary>
    /// One core shared by the window's own sessions and by the agent server, so both go through the
    /// same channel handling.
    /// </summary>
    readonly AgentCore _core = new();
    readonly AgentServer _server;
    readonly Options _options;

    // 日志区最多保留的行数
    const int MaxLines = 6000;

    /// <summary>
    /// Filled from any thread via AppendLine and drained only by FlushLog on the UI timer.
    /// </summary>
    readonly ConcurrentQueue<LogItem> _pending = new();
    /// <summary>
    /// Every item already written to the log box, kept so the box can be rebuilt after trimming and
    /// so the log can be exported.
    /// </summary>
    readonly List<LogItem> _lines = new();
    /// <summary>
    /// Connection id to remote-endpoint text for the open channel: one entry in client or UDP mode,
    /// one per accepted client in server mode.
    /// </summary>
    readonly Dictionary<ushort, string> _conns = new();

    /// <summary>
    /// Fixed channel id, so open and close always refer to the same single channel; the window runs
    /// at most one session at a time.
    /// </summary>
    string _channelId = "ui";
    /// <summary>
    /// Only ToggleConnect, SetIdle and the Opened event change this; UpdateProtoUi and the send
    /// paths read it.
    /// </summary>
    string _state = "idle"; // idle | connecting | open
    /// <summary>
    /// Zero while idle; in client or UDP mode it holds the id of the single connection and is the
    /// send target.
    /// </summary>
    ushort _mainConn;

    /// <summary>
    /// Running totals for the status bar; neither the clear button nor SetIdle resets them.
    /// </summary>
    long _rxBytes, _txBytes, _rxFrames;
    /// <summary>
    /// Only hides received lines; the byte and frame counters still advance while paused.
    /// </summary>
    bool _paused;
    /// <summary>
    /// True except while Rebuild runs; FlushLog scrolls to the end only when both this and the
    /// auto-scroll box are on.
    /// </summary>
    bool _stick = true;

    /// <summary>
    /// Non-null exactly while periodic sending is on; ToggleLoop and StopLoop use the null test as
    /// the on/off state.
    /// </summary>
    System.Windows.Forms.Timer? _loopTimer;
    System.Windows.Forms.Timer? _flushTimer;
    /// <summary>
    /// Makes the minimize-to-tray balloon appear only the first time in a run.
    /// </summary>
    bool _trayTipShown;

    // ---- 控件 ----
    ComboBox _proto = null!, _sendTo = null!;
    TextBox _host = null!, _tx = null!, _agentPort = null!;
    NumericUpDown _port = null!, _localPort = null!, _loopMs = null!;
    ComboBox _iface = null!;
    Button _btnConn = null!, _btnSend = null!, _btnLoop = null!;
    Label _info = null!, _pill = null!, _sendToLabel = null!;
    RadioButton _rxAscii = null!, _rxHex = null!, _txAscii = null!, _txHex = null!;
    CheckBox _ckLog = null!, _ckTime = null!, _ckWrap = null!, _ckPause = null!, _ckAutoScroll = null!, _ckEsc = null!, _ckCrlf = null!;
    RichTextBox _log = null!;
    ToolStripStatusLabel _stState = null!, _stRx = null!, _stTx = null!, _stFrames = null!, _stAgent = null!;
    NotifyIcon _tray = null!;

    public MainForm(Options options)
    {
        _options = options;
        _server = new AgentServer(_core);
        // The server may log from another thread, so the message is posted through Ui onto the UI
        // thread before it is queued.
        _server.Log += msg => Ui(() =>
        {
            AppendLine(new LogItem { Kind = "sys", Text = msg, Ts = _core.Now });
        });

        BuildUi();
        WireEvents();
        // Must follow BuildUi, since StartAgent updates the pill and status label; a failed start
        // is logged rather than thrown.
        StartAgent(_options.Port);
        // OnCoreEvent then keeps only the events raised for this form.
        _core.Raised += OnCoreEvent;
    }

    // ---------------------------------------------------------- 界面搭建

    static readonly Color C_Bg = Color.FromArgb(0xF4, 0xF6, 0xF9);
    static readonly Color C_Panel = Color.White;
    static readonly Color C_Line = Color.FromArgb(0xE3, 0xE8, 0xEF);
    static readonly Color C_Ink = Color.FromArgb(0x1B, 0x2A, 0x3A);
    static readonly Color C_Muted = Color.FromArgb(0x6B, 0x7C, 0x8F);
    static readonly Color C_Navy = Color.FromArgb(0x12, 0x32, 0x4F);
    static readonly Color C_Accent = Color.FromArgb(0x1F, 0x6F, 0xB2);
    static readonly Color C_Ok = Color.FromArgb(0x1A, 0x7F, 0x4B);
    static readonly Color C_Err = Color.FromArgb(0xB4, 0x23, 0x18);
    static readonly Color C_Rx = Color.FromArgb(0x18, 0x6A, 0x3C);
    static readonly Color C_Sys = Color.FromArgb(0x5A, 0x6B, 0x7E);

    static readonly Font F_Ui = new("Microsoft YaHei UI", 9f);
    static readonly Font F_UiSmall = new("Microsoft YaHei UI", 8.4f);
    static readonly Font F_Title = new("Microsoft YaHei UI", 12.5f, FontStyle.Bold);
    static readonly Font F_Mono = new("Consolas", 9.8f);
    static readonly Font F_Btn = new("Microsoft YaHei UI", 9.2f, FontStyle.Bold);

    /// <summary>
    /// Builds the header, the left connection panel, the three-row right area, the status strip and
    /// the tray icon, then queues the guide text.
    /// </summary>
    void BuildUi()
    {
        Text = "ZENRELIN 网络调试助手 v" + AppInfo.Version;
        BackColor = C_Bg;
        ForeColor = C_Ink;
        Font = F_Ui;
        ClientSize = new Size(1200, 840);
        MinimumSize = new Size(1020, 720);
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        KeyPreview = true;

        // ---- 顶栏 ----
        var header = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = C_Panel };
        // The header has no border style, so its one-pixel bottom line is drawn in Paint.
        header.Paint += (_, e) => { using var pen = new Pen(C_Line); e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1); };
        var title = new Label { Text = "ZENRELIN 网络调试助手", Font = F_Title, ForeColor = C_Navy, AutoSize = true, Location = new Point(18, 10) };
        var sub = new Label { Text = "TCP / UDP · 桌面端可直接收发，也可作为站内网页版的本机代理", Font = F_UiSmall, ForeColor = C_Muted, AutoSize = true, Location = new Point(20, 36) };
        _pill = new Label { Text = "代理运行中", Font = F_UiSmall, ForeColor = Color.White, BackColor = C_Ok, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Size = new Size(84, 22), Location = new Point(380, 12) };
        var portLbl = new Label { Text = "代理端口", Font = F_UiSmall, ForeColor = C_Muted, AutoSize = true, Location = new Point(478, 15) };
        _agentPort = new TextBox { Text = _options.Port.ToString(), Font = F_Ui, Location = new Point(538, 12), Width = 62, TextAlign = HorizontalAlignment.Center };
        var restart = new Button { Text = "重启代理", Font = F_UiSmall, FlatStyle = FlatStyle.System, Location = new Point(608, 10), Size = new Size(78, 26) };
        restart.Click += (_, _) => RestartAgent();
        var open = new LinkLabel { Text = "打开站内网页版", Font = F_UiSmall, AutoSize = true, Location = new Point(700, 15), LinkColor = C_Accent };
        // Any failure to launch the browser is ignored so the click never throws.
        open.LinkClicked += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.nettools.example/tools/net/") { UseShellExecute = true }); } catch { } };
        header.Controls.AddRange(new Control[] { title, sub, _pill, portLbl, _agentPort, restart, open });

        // ---- 左侧连接面板 ----
        var left = new Panel { Dock = DockStyle.Left, Width = 292, BackColor = C_Panel, Padding = new Padding(0) };
        left.Paint += (_, e) => { using var pen = new Pen(C_Line); e.Graphics.DrawLine(pen, left.Width - 1, 0, left.Width - 1, left.Height); };

        // Running vertical cursor for the left panel: a section heading adds 26 px and each
        // labelled field adds 58 px.
        int y = 16;
        y = AddSection(left, "连接方式", y);
        _proto = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = F_Ui, Location = new Point(16, y), Width = 258 };
        _proto.Items.AddRange(new object[] { "TCP Client（连远端）", "TCP Server（等设备连入）", "UDP" });
        _proto.SelectedIndex = 0;
        left.Controls.Add(_proto);
        y += 40;

        y = AddSection(left, "远端 / 目标", y);
        _host = AddText(left, "地址", "127.0.0.1", ref y);
        _port = AddNum(left, "端口", 8080, 1, 65535, ref y);

        y = AddSection(left, "本地", y);
        _localPort = AddNum(left, "本地端口（0 = 随机）", 0, 0, 65535, ref y);
        left.Controls.Add(new Label { Text = "监听 / 绑定网卡", Font = F_UiSmall, ForeColor = C_Muted, AutoSize = true, Location = new Point(16, y) });
        _iface = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = F_Ui, Location = new Point(16, y + 18), Width = 258 };
        // Needs _iface to exist already; it is filled again after the agent starts.
        FillIfaces();
        left.Controls.Add(_iface);
        y += 58;

        _btnConn = new Button { Text = "连接", Font = F_Btn, FlatStyle = FlatStyle.Flat, BackColor = C_Accent, ForeColor = Color.White, Location = new Point(16, y), Size = new Size(258, 40), Cursor = Cursors.Hand };
        _btnConn.FlatAppearance.BorderSize = 0;
        left.Controls.Add(_btnConn);
        y += 52;

        _info = new Label { Text = "未连接", Font = F_UiSmall, ForeColor = C_Muted, Location = new Point(16, y), Size = new Size(258, 120), TextAlign = ContentAlignment.TopLeft };
        left.Controls.Add(_info);

        var hint = new Label
        {
            Text = "· TCP Client：填对方 IP 与端口，主动连过去\n· TCP Server：填本地端口，等设备/工具连进来\n· UDP：远端填目标地址与端口，本地端口 0 表示随机\n· 广播填 255.255.255.255 或网段广播地址",
            Font = F_UiSmall,
            ForeColor = C_Muted,
            Location = new Point(16, y + 130),
            Size = new Size(258, 130),
        };
        left.Controls.Add(hint);

        // ---- 右侧主区 ----
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = C_Bg, Padding = new Padding(12, 10, 12, 10) };
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 244));

        // 工具条
        var bar = new Panel { Dock = DockStyle.Fill, BackColor = C_Panel };
        _rxAscii = new RadioButton { Text = "ASCII", Checked = true, Font = F_UiSmall, AutoSize = true, Location = new Point(10, 11) };
        _rxHex = new RadioButton { Text = "HEX", Font = F_UiSmall, AutoSize = true, Location = new Point(80, 11) };
        _ckLog = new CheckBox { Text = "日志模式", Checked = true, Font = F_UiSmall, AutoSize = true, Location = new Point(136, 12) };
        _ckTime = new CheckBox { Text = "时间戳", Checked = true, Font = F_UiSmall, AutoSize = true, Location = new Point(224, 12) };
        _ckWrap = new CheckBox { Text = "自动换行", Checked = true, Font = F_UiSmall, AutoSize = true, Location = new Point(308, 12) };
        _ckAutoScroll = new CheckBox { Text = "自动滚动", Checked = true, Font = F_UiSmall, AutoSize = true, Location = new Point(400, 12) };
        _ckPause = new CheckBox { Text = "暂停", Font = F_UiSmall, AutoSize = true, Location = new Point(492, 12) };
        var clear = new Button { Text = "清空", Font = F_UiSmall, FlatStyle = FlatStyle.System, Location = new Point(544, 8), Size = new Size(56, 26) };
        var export = new Button { Text = "导出", Font = F_UiSmall, FlatStyle = FlatStyle.System, Location = new Point(608, 8), Size = new Size(56, 26) };
        // Clears both the queue and the written lines, so items that were still waiting to be
        // flushed are dropped too.
        clear.Click += (_, _) => { _lines.Clear(); _pending.Clear(); _log.Clear(); };
        export.Click += (_, _) => ExportLog();
        bar.Controls.AddRange(new Control[] { _rxAscii, _rxHex, _ckLog, _ckTime, _ckWrap, _ckAutoScroll, _ckPause, clear, export });
        bar.Paint += (_, e) => { using var pen = new Pen(C_Line); e.Graphics.DrawRectangle(pen, 0, 0, bar.Width - 1, bar.Height - 1); };

        // 日志区
        _log = new RichTextBox
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(0xFC, 0xFD, 0xFE),
            ForeColor = C_Ink,
            Font = F_Mono,
            BorderStyle = BorderStyle.None,
            ReadOnly = true,
            WordWrap = true,
            DetectUrls = false,
            HideSelection = false,
            ScrollBars = RichTextBoxScrollBars.Vertical,
        };
        var logHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(0xFC, 0xFD, 0xFE), Padding = new Padding(8, 6, 4, 6) };
        logHost.Controls.Add(_log);
        logHost.Paint += (_, e) => { using var pen = new Pen(C_Line); e.Graphics.DrawRectangle(pen, 0, 0, logHost.Width - 1, logHost.Height - 1); };
        // Ctrl+A selects the whole read-only log box.
        _log.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.A) { _log.SelectAll(); e.SuppressKeyPress = true; }
        };

        // 发送区
        var send = new Panel { Dock = DockStyle.Fill, BackColor = C_Panel };
        send.Paint += (_, e) => { using var pen = new Pen(C_Line); e.Graphics.DrawRectangle(pen, 0, 0, send.Width - 1, send.Height - 1); };

        _txAscii = new RadioButton { Text = "ASCII", Checked = true, Font = F_UiSmall, AutoSize = true, Location = new Point(10, 12) };
        _txHex = new RadioButton { Text = "HEX", Font = F_UiSmall, AutoSize = true, Location = new Point(78, 12) };
        _ckEsc = new CheckBox { Text = "转义解析", Font = F_UiSmall, AutoSize = true, Location = new Point(132, 13) };
        _ckCrlf = new CheckBox { Text = "自动 CRLF", Font = F_UiSmall, AutoSize = true, Location = new Point(208, 13) };
        _sendToLabel = new Label { Text = "发送给", Font = F_UiSmall, ForeColor = C_Muted, AutoSize = true, Location = new Point(292, 15), Visible = false };
        _sendTo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = F_UiSmall, Location = new Point(336, 11), Width = 170, Visible = false };

        var loopLbl = new Label { Text = "周期", Font = F_UiSmall, ForeColor = C_Muted, AutoSize = true, Location = new Point(524, 15) };
        // The period can be 10 ms to one hour; ToggleLoop applies the 10 ms floor again.
        _loopMs = new NumericUpDown { Minimum = 10, Maximum = 3600000, Value = 1000, Font = F_Ui, Location = new Point(556, 10), Width = 76, TextAlign = HorizontalAlignment.Right };
        var loopLbl2 = new Label { Text = "ms", Font = F_UiSmall, ForeColor = C_Muted, AutoSize = true, Location = new Point(636, 15) };
        _btnLoop = new Button { Text = "定时发送", Font = F_UiSmall, FlatStyle = FlatStyle.System, Location = new Point(660, 8), Size = new Size(86, 26) };

        _tx = new TextBox
        {
            Multiline = true,
            Font = F_Mono,
            Location = new Point(10, 44),
            Height = 108,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "输入要发送的内容；HEX 模式可直接粘贴 01 03 00 00 00 0A",
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        _btnSend = new Button { Text = "发送", Font = F_Btn, FlatStyle = FlatStyle.Flat, BackColor = C_Accent, ForeColor = Color.White, Size = new Size(96, 40), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Cursor = Cursors.Hand };
        _btnSend.FlatAppearance.BorderSize = 0;
        var sendHint = new Label { Text = "Ctrl+Enter 发送", Font = F_UiSmall, ForeColor = C_Muted, AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };

        send.Controls.AddRange(new Control[] { _txAscii, _txHex, _ckEsc, _ckCrlf, _sendToLabel, _sendTo, loopLbl, _loopMs, loopLbl2, _btnLoop, _tx, _btnSend, sendHint });
        // Keeps the send button 10 px from the right edge and 52 px from the bottom, and leaves
        // 108 px beside the text box for it; for a 900 px wide panel the button sits at x 794 and
        // the text box is 772 px wide.
        send.Resize += (_, _) =>
        {
            _btnSend.Location = new Point(send.ClientSize.Width - 10 - 96, send.ClientSize.Height - 52);
            _tx.Width = send.ClientSize.Width - 20 - 108;
            _tx.Height = send.ClientSize.Height - 78;
            sendHint.Location = new Point(10, send.ClientSize.Height - 26);
        };

        main.Controls.Add(bar, 0, 0);
        main.Controls.Add(logHost, 0, 1);
        main.Controls.Add(send, 0, 2);

        // ---- 状态栏 ----
        var status = new StatusStrip { BackColor = C_Panel, SizingGrip = false, Font = F_UiSmall };
        _stState = new ToolStripStatusLabel("未连接") { ForeColor = C_Navy };
        _stAgent = new ToolStripStatusLabel("代理 127.0.0.1:" + _options.Port) { ForeColor = C_Muted };
        _stRx = new ToolStripStatusLabel("接收 0 B") { ForeColor = C_Muted };
        _stTx = new ToolStripStatusLabel("发送 0 B") { ForeColor = C_Muted };
        _stFrames = new ToolStripStatusLabel("帧 0") { ForeColor = C_Muted };
        status.Items.AddRange(new ToolStripItem[]
        {
            _stState, new ToolStripStatusLabel("  |  ") { ForeColor = C_Line }, _stAgent,
            new ToolStripStatusLabel("  |  ") { ForeColor = C_Line }, _stRx,
            new ToolStripStatusLabel("  |  ") { ForeColor = C_Line }, _stTx,
            new ToolStripStatusLabel("  |  ") { ForeColor = C_Line }, _stFrames,
        });

        // Docking works from the last-added control first, so the status strip and header take
        // their edges, then the left panel, and the main table fills what is left.
        Controls.Add(main);
        Controls.Add(left);
        Controls.Add(header);
        Controls.Add(status);

        // ---- 托盘（缩小到托盘后代理继续跑）----
        var menu = new ContextMenuStrip();
        menu.Items.Add("显示主窗口", null, (_, _) => RestoreFromTray());
        menu.Items.Add("重启代理", null, (_, _) => RestartAgent());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) => Close());
        // Visible from the start, so the tray icon stays as the way back after the window hides on
        // minimize.
        _tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "ZENRELIN 网络调试助手", Visible = true, ContextMenuStrip = menu };
        _tray.DoubleClick += (_, _) => RestoreFromTray();

        // Only queues the text; it appears on the first flush tick.
        ShowGuide();
    }

    int AddSection(Control parent, string text, int y)
    {
        // Returns the y position 26 px below the heading so the caller places the next control
        // there.
        var lb = new Label { Text = text, Font = new Font(F_UiSmall, FontStyle.Bold), ForeColor = C_Navy, AutoSize = true, Location = new Point(16, y) };
        parent.Controls.Add(lb);
        return y + 26;
    }

    TextBox AddText(Control parent, string label, string value, ref int y)
    {
        parent.Controls.Add(new Label { Text = label, Font = F_UiSmall, ForeColor = C_Muted, AutoSize = true, Location = new Point(16, y) });
        var tb = new TextBox { Text = value, Font = F_Ui, Location = new Point(16, y + 18), Width = 258 };
        parent.Controls.Add(tb);
        y += 58;
        return tb;
    }

    /// <summary>
    /// Clamps the initial value into range, because NumericUpDown rejects a Value outside Minimum
    /// and Maximum.
    /// </summary>
    NumericUpDown AddNum(Control parent, string label, int value, int min, int max, ref int y)
    {
        parent.Controls.Add(new Label { Text = label, Font = F_UiSmall, ForeColor = C_Muted, AutoSize = true, Location = new Point(16, y) });
        var n = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max), Font = F_Ui, Location = new Point(16, y + 18), Width = 258, TextAlign = HorizontalAlignment.Right };
        parent.Controls.Add(n);
        y += 58;
        return n;
    }

    /// <summary>
    /// Keeps the previous selection index (0 when nothing is selected) and puts the two fixed
    /// choices before the list from AgentCore.IfaceList. The (Value, Label) list is stored in Tag
    /// so IfaceValue can map the selected index back to an address. The index is clamped in case
    /// the list became shorter.
    /// </summary>
    void FillIfaces()
    {
        int sel = Math.Max(0, _iface.SelectedIndex);
        var list = new List<(string Value, string Label)>
        {
            ("0.0.0.0", "全部网卡 · 0.0.0.0"),
            ("127.0.0.1", "本机回环 · 127.0.0.1"),
        };
        list.AddRange(AgentCore.IfaceList());
        _iface.Items.Clear();
        foreach (var it in list) _iface.Items.Add(it.Label);
        _iface.Tag = list;
        _iface.SelectedIndex = Math.Clamp(sel, 0, _iface.Items.Count - 1);
    }

    void WireEvents()
    {
        _proto.SelectedIndexChanged += (_, _) => OnProtoChanged();
        _btnConn.Click += (_, _) => ToggleConnect();
        _btnSend.Click += (_, _) => SendCurrent(false);
        _btnLoop.Click += (_, _) => ToggleLoop();
        _ckWrap.CheckedChanged += (_, _) => _log.WordWrap = _ckWrap.Checked;
        // Lines received while paused are never queued, so resuming shows only new data.
        _ckPause.CheckedChanged += (_, _) =>
        {
            _paused = _ckPause.Checked;
            if (!_paused)
            {
                AppendLine(new LogItem { Kind = "sys", Text = "已恢复显示（暂停期间的数据不补显示）", Ts = _core.Now });
            }
        };
        _tx.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; SendCurrent(false); }
        };

        // 日志合批刷新，避免逐行重绘
        _flushTimer = new System.Windows.Forms.Timer { Interval = 60 };
        _flushTimer.Tick += (_, _) => FlushLog();
        _flushTimer.Start();

        FormClosing += (_, _) =>
        {
            // 关窗口 = 关程序 = 把本机代理一起关掉。缩小到托盘是另一回事（见下面 Resize）
            _server.Stop();
            _tray.Visible = false;
        };

        // Minimizing hides the window and leaves the agent and any session running; only closing
        // stops the agent.
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
                if (!_trayTipShown)
                {
                    _trayTipShown = true;
                    _tray.ShowBalloonTip(2000, "ZENRELIN 网络调试助手", "已缩到托盘，代理继续运行；双击图标恢复窗口。", ToolTipIcon.Info);
                }
            }
        };

        // Sets the initial enabled state for idle TCP client mode.
        UpdateProtoUi();
    }

    /// <summary>
    /// Both paths refresh the controls; while a session is active only an error line is added.
    /// </summary>
    void OnProtoChanged()
    {
        if (_state != "idle")
        {
            AppendLine(new LogItem { Kind = "err", Text = "先断开再切换协议", Ts = _core.Now });
            UpdateProtoUi();
            return;
        }
        UpdateProtoUi();
    }

    /// <summary>
    /// All inputs are locked unless idle. Host and port are used by client and UDP, local port and
    /// interface by server and UDP; for example, idle UDP enables all four. Send and loop need an
    /// open session.
    /// </summary>
    void UpdateProtoUi()
    {
        string p = ProtoValue;
        _btnConn.Text = _state == "open" ? "断开" : (p == "tcp-server" ? "开始监听" : "连接");
        _host.Enabled = _state == "idle" && p != "tcp-server";
        _port.Enabled = _state == "idle" && p != "tcp-server";
        _localPort.Enabled = _state == "idle" && p != "tcp-client";
        _iface.Enabled = _state == "idle" && p != "tcp-client";
        _proto.Enabled = _state == "idle";
        _btnSend.Enabled = _state == "open";
        _btnLoop.Enabled = _state == "open";
    }

    /// <summary>
    /// Index 1 is server, 2 is UDP, and anything else, including -1, is client.
    /// </summary>
    string ProtoValue => _proto.SelectedIndex switch { 1 => "tcp-server", 2 => "udp", _ => "tcp-client" };

    // -------------------------------------------------------- 代理端

    void StartAgent(int port)
    {
        try
        {
            _server.Start(port);
            SetPill(true, "代理运行中 " + port);
            _stAgent.Text = "代理 127.0.0.1:" + port;
            // Reloads the interface list once the agent is up.
            FillIfaces();
        }
        catch (Exception e)
        {
            SetPill(false, "代理未启动");
            _stAgent.Text = "代理未启动";
            AppendLine(new LogItem
            {
                Kind = "err",
                Text = "代理端口 " + port + " 启动失败（" + e.Message + "）。可能已被另一个实例或程序占用，换一个端口后点「重启代理」。",
                Ts = _core.Now,
            });
        }
    }

    /// <summary>
    /// The port is validated before the old agent is stopped, so bad input leaves the running agent
    /// untouched.
    /// </summary>
    void RestartAgent()
    {
        if (!int.TryParse(_agentPort.Text.Trim(), out int p) || p <= 0 || p > 65535)
        {
            MessageBox.Show("端口要在 1–65535 之间。", "端口不对", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _server.Stop();
        StartAgent(p);
        // The success line is added only if the restart worked; StartAgent already logs a failure.
        if (_server.Running) AppendLine(new LogItem { Kind = "sys", Text = "代理已重启，监听 127.0.0.1:" + p, Ts = _core.Now });
    }

    /// <summary>
    /// Green for running; otherwise an amber background and a slightly wider label.
    /// </summary>
    void SetPill(bool ok, string text)
    {
        _pill.Text = ok ? "代理运行中" : "代理未启动";
        _pill.BackColor = ok ? C_Ok : Color.FromArgb(0x9A, 0x6B, 0x12);
        _pill.Width = ok ? 84 : 90;
    }

    /// <summary>
    /// Shows the hidden window first, then restores its size and brings it to the front.
    /// </summary>
    void RestoreFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    // -------------------------------------------------------- 连接流程

    void ToggleConnect()
    {
        if (_state != "idle")
        {
            _core.CloseChannel(this, _channelId, "closed", false);
            SetIdle("未连接");
            return;
        }

        string proto = ProtoValue;
        var msg = new JsonObject
        {
            ["t"] = "open",
            ["id"] = _channelId,
            ["proto"] = proto,
            ["host"] = _host.Text.Trim(),
            ["port"] = (int)_port.Value,
            ["localPort"] = (int)_localPort.Value,
            ["bindHost"] = IfaceValue,
        };
        // Core events are posted with BeginInvoke, so any Opened or Failed caused by HandleJson is
        // handled after this method has set the connecting state and refreshed the controls.
        _state = "connecting";
        _btnConn.Text = "取消";
        _info.Text = (proto == "tcp-server" ? "正在监听 " + IfaceValue + ":" + (int)_localPort.Value : "正在连接 " + _host.Text.Trim() + ":" + (int)_port.Value) + " …";
        _stState.Text = "连接中…";
        AppendLine(new LogItem
        {
            Kind = "sys",
            Ts = _core.Now,
            Text = proto == "tcp-server"
                ? "开始监听 " + IfaceValue + ":" + (int)_localPort.Value
                : (proto == "udp"
                           ? "UDP 打开中：本机 " + IfaceValue + ":" + (int)_localPort.Value + " → " + _host.Text.Trim() + ":" + (int)_port.Value
                           : "正在连接 " + _host.Text.Trim() + ":" + (int)_port.Value),
        });
        _core.HandleJson(this, msg);
        UpdateProtoUi();
    }

    string IfaceValue
    {
        get
        {
            // Falls back to all interfaces when Tag holds no list or the index is out of range.
            if (_iface.Tag is List<(string Value, string Label)> list && _iface.SelectedIndex >= 0 && _iface.SelectedIndex < list.Count)
                return list[_iface.SelectedIndex].Value;
            return "0.0.0.0";
        }
    }

    /// <summary>
    /// Single reset path: clears the main connection and map, hides the send-to picker, stops
    /// periodic sending silently and unlocks the inputs.
    /// </summary>
    void SetIdle(string status)
    {
        _state = "idle";
        _mainConn = 0;
        _conns.Clear();
        RefreshSendTo();
        _stState.Text = status;
        _info.Text = "未连接";
        StopLoop(true);
        UpdateProtoUi();
    }

    // ---------------------------------------------------------- 事件

    Task OnCoreEvent(CoreEvent e)
    {
        if (!ReferenceEquals(e.Peer, this)) return Task.CompletedTask;
        Ui(() => HandleCoreEvent(e));
        return Task.CompletedTask;
    }

    void HandleCoreEvent(CoreEvent e)
    {
        switch (e.Kind)
        {
            case CoreEventKind.Opened:
                _state = "open";
                // In server mode Opened means the listener is ready; no connection exists yet, so
                // _mainConn stays 0 and clients arrive later through Accepted.
                if (e.Proto == "tcp-server")
                {
                    _stState.Text = "监听中 " + e.Local;
                    _info.Text = "监听 " + e.Local + "\r\n等待客户端接入";
                    AppendLine(new LogItem { Kind = "sys", Ts = _core.Now, Text = "监听已就绪 " + e.Local + "，等待客户端接入" });
                }
                else
                {
                    // In client or UDP mode the one connection becomes the send target and the
                    // only map entry.
                    _mainConn = e.ConnId;
                    _conns[e.ConnId] = e.Remote;
                    RefreshSendTo();
                    // UDP reports the configured target; TCP reports the connected remote.
                    _stState.Text = "已连接 " + (e.Proto == "udp" ? e.Target : e.Remote);
                    _info.Text = "本机 " + e.Local + "\r\n" + (e.Proto == "udp" ? "目标 " : "远端 ") + (e.Proto == "udp" ? e.Target : e.Remote);
                    AppendLine(new LogItem
                    {
                        Kind = "sys",
                        Ts = _core.Now,
                        Text = e.Proto == "udp"
                            ? "UDP 已就绪：本机 " + e.Local + " → " + e.Target
                            : "已连接 " + e.Remote + "（本机 " + e.Local + "）",
                    });
                }
                UpdateProtoUi();
                break;

            case CoreEventKind.Accepted:
                // The log line uses the core's own total, while the status text counts the local
                // map.
                _conns[e.ConnId] = e.Remote;
                RefreshSendTo();
                AppendLine(new LogItem { Kind = "sys", Ts = _core.Now, Conn = e.ConnId, Text = "客户端接入 #" + e.ConnId + " " + e.Remote + "，当前 " + e.Total + " 个连接" });
                _stState.Text = "监听中，当前 " + _conns.Count + " 个连接";
                _info.Text = "监听 " + e.Local + "\r\n当前 " + _conns.Count + " 个连接";
                break;

            case CoreEventKind.Closed:
                // A known, non-zero id means one connection ended: a server keeps listening, while
                // client or UDP had only that one and goes idle. Any other Closed is treated as
                // the end of the whole channel. The protocol combo is locked while a session is
                // active, so ProtoValue still matches it.
                if (e.ConnId != 0 && _conns.Remove(e.ConnId))
                {
                    RefreshSendTo();
                    AppendLine(new LogItem { Kind = "sys", Ts = _core.Now, Conn = e.ConnId, Text = "连接 #" + e.ConnId + " 已断开" });
                    if (ProtoValue == "tcp-server")
                    {
                        _stState.Text = "监听中，当前 " + _conns.Count + " 个连接";
                        _info.Text = "监听中\r\n当前 " + _conns.Count + " 个连接";
                    }
                    else
                    {
                        SetIdle("未连接");
                    }
                }
                else
                {
                    if (ProtoValue == "tcp-server" && e.Message == "closed")
                    {
                        AppendLine(new LogItem { Kind = "sys", Ts = _core.Now, Text = "监听已停止" });
                    }
                    SetIdle("未连接");
                }
                break;

            case CoreEventKind.Failed:
                // A failure during an open session is only logged; only a failure while connecting
                // resets to idle.
                AppendLine(new LogItem { Kind = "err", Ts = _core.Now, Conn = e.ConnId, Text = e.Message ?? "未知错误" });
                if (_state == "connecting") SetIdle("未连接");
                break;

            case CoreEventKind.Received:
                if (e.Data is not null)
                {
                    // Counters are updated before the pause check, so paused data still counts.
                    _rxBytes += e.Data.Length;
                    _rxFrames++;
                    UpdateStats();
                    if (!_paused)
                    {
                        // The connection number is shown only when a server has more than one
                        // client, where the source would otherwise be unclear.
                        bool tagged = (ProtoValue == "tcp-server") && _conns.Count > 1;
                        AppendLine(new LogItem
                        {
                            Kind = "rx",
                            Ts = e.Ts,
                            Conn = tagged ? e.ConnId : (ushort)0,
                            Text = _rxHex.Checked ? HexBlock(e.Data) : AsciiOf(e.Data),
                        });
                    }
                }
                break;
        }
    }

    // -------------------------------------------------------- 发送

    void SendCurrent(bool silent)
    {
        if (_state != "open")
        {
            if (!silent) AppendLine(new LogItem { Kind = "err", Ts = _core.Now, Text = "请先连接" });
            return;
        }

        byte[] data;
        try { data = BuildTx(); }
        catch (Exception e)
        {
            AppendLine(new LogItem { Kind = "err", Ts = _core.Now, Text = e.Message });
            StopLoop(true);
            return;
        }
        if (data.Length == 0)
        {
            if (!silent) AppendLine(new LogItem { Kind = "err", Ts = _core.Now, Text = "没有要发送的内容" });
            StopLoop(true);
            return;
        }

        var targets = SelectedTargets();
        // A server with no connected clients has nowhere to send, so no TX line is logged either.
        if (targets.Count == 0)
        {
            if (!silent) AppendLine(new LogItem { Kind = "err", Ts = _core.Now, Text = "还没有客户端接入" });
            return;
        }
        // Each target gets the same byte array.
        foreach (ushort c in targets) _core.Send(this, c, data);

        // Bytes are counted once per target. For example, 10 bytes sent to 3 clients add 30.
        _txBytes += (long)data.Length * targets.Count;
        UpdateStats();
        // The line carries a connection number only when exactly one client out of several was
        // chosen; sending to all shows none.
        AppendLine(new LogItem { Kind = "tx", Ts = _core.Now, Conn = targets.Count == 1 && _conns.Count > 1 ? targets[0] : (ushort)0, Text = _txHex.Checked ? HexBlock(data) : AsciiOf(data) });
    }

    /// <summary>
    /// Client and UDP always use the main connection. A server sends to its only client, or to the
    /// picked entry; for example, with clients 3, 5 and 7 the map is [0, 3, 5, 7], so picker index
    /// 2 sends to 5 and index 0 means all.
    /// </summary>
    List<ushort> SelectedTargets()
    {
        if (ProtoValue != "tcp-server") return new List<ushort> { _mainConn };
        if (_conns.Count == 0) return new List<ushort>();
        if (_conns.Count == 1) return new List<ushort> { _conns.Keys.First() };
        if (_sendTo.SelectedIndex > 0 && _sendTo.Tag is List<ushort> map && _sendTo.SelectedIndex < map.Count)
        {
            ushort c = map[_sendTo.SelectedIndex];
            if (c != 0) return new List<ushort> { c };
        }
        return _conns.Keys.ToList(); // 全部
    }

    /// <summary>
    /// HEX mode ignores the escape and CRLF options. Otherwise CRLF is appended only to a non-empty
    /// body, so "AT" becomes 41 54 0D 0A and an empty input stays empty.
    /// </summary>
    byte[] BuildTx()
    {
        string s = _tx.Text;
        if (_txHex.Checked) return ParseHex(s);
        byte[] body = _ckEsc.Checked ? EscapeOf(s, s.Length) : Encoding.UTF8.GetBytes(s);
        if (_ckCrlf.Checked && body.Length > 0)
        {
            var withCrlf = new byte[body.Length + 2];
            Buffer.BlockCopy(body, 0, withCrlf, 0, body.Length);
            withCrlf[^2] = 13;
            withCrlf[^1] = 10;
            return withCrlf;
        }
        return body;
    }

    void ToggleLoop()
    {
        // A second click stops a running loop.
        if (_loopTimer is not null) { StopLoop(false); return; }
        if (_state != "open") { AppendLine(new LogItem { Kind = "err", Ts = _core.Now, Text = "请先连接再开定时发送" }); return; }
        int ms = (int)_loopMs.Value;
        // Sends once at once below, then once per tick; every tick is silent, so an input that
        // becomes empty stops the loop without a message.
        _loopTimer = new System.Windows.Forms.Timer { Interval = Math.Max(10, ms) };
        _loopTimer.Tick += (_, _) => SendCurrent(true);
        _loopTimer.Start();
        _btnLoop.Text = "停止定时";
        AppendLine(new LogItem { Kind = "sys", Ts = _core.Now, Text = "定时发送已开启，周期 " + ms + " ms" });
        SendCurrent(true);
    }

    /// <summary>
    /// Does nothing when no loop is running; otherwise the timer is stopped, disposed and cleared
    /// so ToggleLoop sees it as off.
    /// </summary>
    void StopLoop(bool silent)
    {
        if (_loopTimer is null) return;
        _loopTimer.Stop();
        _loopTimer.Dispose();
        _loopTimer = null;
        _btnLoop.Text = "定时发送";
        if (!silent) AppendLine(new LogItem { Kind = "sys", Ts = _core.Now, Text = "定时发送已停止" });
    }

    /// <summary>
    /// Shown only for a server with two or more clients. Index 0 maps to the 0 sentinel meaning all
    /// clients, and the rest follow in ascending id order. Every change in connections resets the
    /// choice to all.
    /// </summary>
    void RefreshSendTo()
    {
        bool show = ProtoValue == "tcp-server" && _conns.Count > 1;
        _sendTo.Visible = show;
        _sendToLabel.Visible = show;
        if (!show) return;
        var map = new List<ushort>();
        _sendTo.Items.Clear();
        _sendTo.Items.Add("全部客户端（" + _conns.Count + "）");
        map.Add(0);
        foreach (var kv in _conns.OrderBy(k => k.Key))
        {
            _sendTo.Items.Add("#" + kv.Key + "  " + kv.Value);
            map.Add(kv.Key);
        }
        _sendTo.Tag = map;
        _sendTo.SelectedIndex = 0;
    }

    // -------------------------------------------------------- 日志

    void AppendLine(LogItem it)
    {
        if (InvokeRequired) { Ui(() => AppendLine(it)); return; }
        _pending.Enqueue(it);
    }

    /// <summary>
    /// Writes at most 500 items per 60 ms tick, about 8,300 lines a second, and leaves the rest for
    /// later ticks. Once more than 6000 lines exist, only the newest 3000 are kept and the box is
    /// repainted from them; for example, 6010 lines drops the oldest 3010.
    /// </summary>
    void FlushLog()
    {
        if (_pending.IsEmpty) return;
        int n = 0;
        while (n++ < 500 && _pending.TryDequeue(out var it))
        {
            WriteLine(it);
            _lines.Add(it);
        }
        if (_lines.Count > MaxLines)
        {
            var keep = _lines.Skip(_lines.Count - 3000).ToList();
            _lines.Clear();
            _lines.AddRange(keep);
            Rebuild();
        }
        if (_stick && _ckAutoScroll.Checked)
        {
            _log.SelectionStart = _log.TextLength;
            _log.SelectionLength = 0;
            _log.ScrollToCaret();
        }
    }

    /// <summary>
    /// Each segment moves the caret to the end and sets the color before appending, so the color
    /// applies only to the new text. The time and tag prefix appear only when the item has WithTag
    /// and log mode is on. Tags are padded to six characters, so "SYS" and "RX #12" line up.
    /// </summary>
    void WriteLine(LogItem it)
    {
        if (it.WithTag && _ckLog.Checked)
        {
            if (_ckTime.Checked)
            {
                _log.SelectionStart = _log.TextLength;
                _log.SelectionLength = 0;
                _log.SelectionColor = Color.FromArgb(0x8A, 0x99, 0xA8);
                _log.AppendText(FmtTime(it.Ts) + " ");
            }
            string tag = it.Kind switch { "rx" => "RX", "tx" => "TX", "err" => "ERR", _ => "SYS" };
            tag += it.Conn != 0 ? " #" + it.Conn : "";
            _log.SelectionStart = _log.TextLength;
            _log.SelectionLength = 0;
            _log.SelectionColor = KindColor(it.Kind);
            _log.AppendText(tag.PadRight(6) + " ");
        }
        _log.SelectionStart = _log.TextLength;
        _log.SelectionLength = 0;
        _log.SelectionColor = it.Kind == "err" ? C_Err : it.Kind == "sys" ? C_Sys : C_Ink;
        _log.AppendText(it.Text + "\n");
    }

    static Color KindColor(string kind) => kind switch { "rx" => C_Rx, "tx" => C_Navy, "err" => C_Err, _ => C_Sys };

    /// <summary>
    /// Repaints every kept line with the current checkbox settings. Checkbox changes otherwise
    /// affect only lines written afterwards.
    /// </summary>
    void Rebuild()
    {
        _log.SuspendLayout();
        bool keep = _stick;
        _stick = false;
        _log.Clear();
        foreach (var it in _lines) WriteLine(it);
        _stick = keep;
        _log.ResumeLayout();
    }

    void ShowGuide()
    {
        AppendLine(new LogItem
        {
            Kind = "sys",
            Text = "还没有连接。左侧选协议、填地址和端口，点「连接」后就在这里看收发。\r\n" +
                   "  1. 调试远端服务：TCP Client + 对方 IP 与端口\r\n" +
                   "  2. 等设备连进来：TCP Server + 本地监听端口\r\n" +
                   "  3. UDP：目标地址与端口，本地端口 0 表示随机\r\n" +
                   "本窗口同时是一个本机代理（127.0.0.1:" + _options.Port + "），站内网页版填同样的端口即可共用一个程序。",
            Ts = _core.Now,
        });
    }

    /// <summary>
    /// ts is a millisecond offset from the core's SessionStart in Unix milliseconds; for example,
    /// 1500 gives local time 1.5 s after session start.
    /// </summary>
    string FmtTime(uint ts)
    {
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(_core.SessionStart + ts).LocalDateTime;
        return dt.ToString("HH:mm:ss.fff");
    }

    /// <summary>
    /// Exports only flushed lines, ignoring items still queued. Each line always gets a time and a
    /// three-character tag whatever the display options, with four spaces when there is no
    /// connection number, and newlines in the text become CRLF.
    /// </summary>
    void ExportLog()
    {
        if (_lines.Count == 0)
        {
            MessageBox.Show("还没有日志可导出。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var sfd = new SaveFileDialog
        {
            Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*",
            FileName = "net-log-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt",
        };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        var sb = new StringBuilder();
        sb.AppendLine("ZENRELIN 网络调试助手 · 报文日志");
        sb.AppendLine("导出时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine(new string('-', 60));
        foreach (var it in _lines)
        {
            string tag = it.Kind switch { "rx" => "RX ", "tx" => "TX ", "err" => "ERR", _ => "SYS" };
            sb.AppendLine(FmtTime(it.Ts) + "  " + tag + (it.Conn != 0 ? " #" + it.Conn : "    ") + "  " + it.Text.Replace("\n", "\r\n"));
        }
        try
        {
            File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
            AppendLine(new LogItem { Kind = "sys", Text = "日志已导出：" + sfd.FileName, Ts = _core.Now });
        }
        catch (Exception e)
        {
            MessageBox.Show("导出失败：" + e.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Reads the running totals, so it is called after every receive and every send.
    /// </summary>
    void UpdateStats()
    {
        _stRx.Text = "接收 " + BytesText(_rxBytes);
        _stTx.Text = "发送 " + BytesText(_txBytes);
        _stFrames.Text = "帧 " + _rxFrames;
    }

    /// <summary>
    /// 1023 gives "1023 B", 1536 gives "1.5 KB", and 1048576 gives "1.00 MB".
    /// </summary>
    static string BytesText(long n) => n < 1024 ? n + " B" : n < 1048576 ? (n / 1024.0).ToString("0.0") + " KB" : (n / 1048576.0).ToString("0.00") + " MB";

    /// <summary>
    /// Each byte becomes two uppercase hex digits separated by spaces, with a line break added
    /// after the separator before bytes 32, 64 and so on; {0x01, 0xAB} gives "01 AB".
    /// </summary>
    internal static string HexBlock(byte[] data)
    {
        var sb = new StringBuilder(data.Length * 3);
        for (int i = 0; i < data.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(' ');
                if (i % 32 == 0) sb.Append('\n');
            }
            sb.Append(data[i].ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Decodes as UTF-8 and drops CR so CRLF shows as one line break. LF and tab are kept, and any
    /// other control character becomes a middle dot.
    /// </summary>
    internal static string AsciiOf(byte[] data)
    {
        // 显示时把 \r 去掉，把其它不可见字符标出来
        string s = Encoding.UTF8.GetString(data).Replace("\r", "");
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            if (ch == '\n' || ch == '\t') sb.Append(ch);
            else if (char.IsControl(ch)) sb.Append('·');
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// "0x" prefixes are turned into spaces first, and common separators are skipped, so
    /// "0x01,0x03" and "01-03" both give 01 03. Input with no hex digits returns an empty array,
    /// which SendCurrent treats as nothing to send. An odd digit count or any other character
    /// throws, and SendCurrent shows that message.
    /// </summary>
    internal static byte[] ParseHex(string text)
    {
        string cleaned = text.Replace("0x", " ").Replace("0X", " ");
        var sb = new StringBuilder(cleaned.Length);
        foreach (char c in cleaned)
        {
            if (Uri.IsHexDigit(c)) sb.Append(c);
            else if (c is ' ' or '\t' or '\r' or '\n' or ',' or '-' or ':' or ';') continue;
            else throw new FormatException("HEX 内容里有非法字符：" + c);
        }
        if (sb.Length == 0) return Array.Empty<byte>();
        if (sb.Length % 2 != 0) throw new FormatException("HEX 位数是奇数，检查是否漏了一个字符");
        var buf = new byte[sb.Length / 2];
        for (int i = 0; i < buf.Length; i++) buf[i] = Convert.ToByte(sb.ToString(i * 2, 2), 16);
        return buf;
    }

    /// <summary>
    /// hint only sets the starting capacity. A backslash as the last character stays literal. \r \n
    /// \t \0 and \\ give single bytes, and \xHH needs two hex digits. Any other sequence keeps the
    /// backslash and its character; for example, "\x4g" gives the bytes of "\x" and then "4g".
    /// </summary>
    internal static byte[] EscapeOf(string text, int hint)
    {
        var list = new List<byte>(Math.Max(16, hint));
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c != '\\' || i + 1 >= text.Length)
            {
                // A surrogate pair is encoded as one character, so text outside the BMP keeps its bytes.
                int len = char.IsSurrogatePair(text, i) ? 2 : 1;
                list.AddRange(Encoding.UTF8.GetBytes(text.Substring(i, len)));
                i += len - 1;
                continue;
            }
            // Pre-increment consumes the character after the backslash, so the loop continues
            // after the escape sequence.
            char next = text[++i];
            switch (next)
            {
                case 'r': list.Add(13); continue;
                case 'n': list.Add(10); continue;
                case 't': list.Add(9); continue;
                case '0': list.Add(0); continue;
                case '\\': list.Add(92); continue;
                case 'x':
                case 'X':
                    // Both digits must be present and be hex; otherwise the sequence falls back to
                    // literal text.
                    if (i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
                    {
                        list.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                        i += 2;
                        continue;
                    }
                    list.AddRange(Encoding.UTF8.GetBytes("\\" + next));
                    continue;
                default:
                    list.AddRange(Encoding.UTF8.GetBytes("\\" + next));
                    continue;
            }
        }
        return list.ToArray();
    }

    // ---------------------------------------------------------- IPeer

    string IPeer.Id => "local";
    Task IPeer.SendTextAsync(string json) => Task.CompletedTask;
    Task IPeer.SendBinaryAsync(byte[] frame) => Task.CompletedTask;

    // ---------------------------------------------------------- 生命周期

    void Ui(Action action)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(action); } catch { }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // For a start-minimized launch the window is hidden right after it is first shown, leaving
        // only the tray icon.
        if (_options.StartMinimized)
        {
            WindowState = FormWindowState.Minimized;
            Hide();
        }
        UpdateStats();
    }

    /// <summary>
    /// Disposes the tray icon, both timers and the agent server along with the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tray?.Dispose();
            _flushTimer?.Dispose();
            _loopTimer?.Dispose();
            _server.Dispose();
        }
        base.Dispose(disposing);
    }
}
