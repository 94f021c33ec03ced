/*
 * The tray window that joins the parts: it owns the RelayServer and starts it on load, shows its
 * log, turns a typed stream number into the OBS address, polls the relay's API every 2 seconds
 * for the live list, and runs the in-app update. Closing the window only hides it to the tray;
 * 退出 in the tray menu disposes the relay and ends the program.
 */
using System.Drawing;
using System.Windows.Forms;

namespace StreamRelay;

/// <summary>托盘主窗口：日志、OBS 拉流地址、谁在推流、检查更新。</summary>
internal sealed class MainForm : Form
{
    private readonly RelayServer _relay = new(AppDomain.CurrentDomain.BaseDirectory);
    private readonly NotifyIcon _tray = new();
    private readonly TextBox _streamNo = new() { Width = 90 };
    private readonly TextBox _url = new() { Width = 330, ReadOnly = true };
    private readonly Button _update = new() { Text = "检查更新", AutoSize = true };
    private readonly Label _status = new() { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ListView _list = new() { Dock = DockStyle.Top, Height = 170, View = View.Details, FullRowSelect = true };
    private readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 2000 };
    /// <summary>Each path's BytesReceived at the previous poll, for the bitrate.</summary>
    private readonly Dictionary<string, (long bytes, DateTime at)> _last = new();
    private bool _polling, _exiting;

    public MainForm()
    {
        Text = "接流服务器 v" + UpdateService.CurrentVersion;
        Size = new Size(760, 560);
        StartPosition = FormStartPosition.CenterScreen;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(4) };
        top.Controls.Add(new Label { Text = "直播号", AutoSize = true, Margin = new Padding(3, 8, 3, 0) });
        top.Controls.Add(_streamNo);
        top.Controls.Add(new Label { Text = "OBS 媒体源地址", AutoSize = true, Margin = new Padding(12, 8, 3, 0) });
        top.Controls.Add(_url);
        top.Controls.Add(_update);
        foreach (var (col, w) in new[] { ("直播号", 160), ("状态", 90), ("码率", 100), ("观众", 60), ("轨道", 200) })
            _list.Columns.Add(col, w);
        // Docking runs from the last control added to the first, so the log that fills goes first.
        Controls.Add(_log);
        Controls.Add(_list);
        Controls.Add(_status);
        Controls.Add(top);

        _streamNo.TextChanged += (_, _) => _url.Text = _relay.RtmpUrlFor(_streamNo.Text.Trim());
        _update.Click += async (_, _) => await CheckUpdateAsync();
        _relay.Log += line => BeginInvoke(new Action(() => _log.AppendText(line + Environment.NewLine)));
        _poll.Tick += async (_, _) => await PollAsync();

        var menu = new ContextMenuStrip();
        menu.Items.Add("显示", null, (_, _) => ShowWindow());
        menu.Items.Add("检查更新", null, async (_, _) => await CheckUpdateAsync());
        menu.Items.Add("退出", null, (_, _) => ExitApp());
        _tray.Icon = SystemIcons.Application;
        _tray.Text = "接流服务器";
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.Visible = true;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        _relay.Start();
        _poll.Start();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The close box only hides to the tray; the relay keeps running.
        if (!_exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    private void ShowWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private async Task PollAsync()
    {
        if (_polling) return;
        _polling = true;
        try
        {
            _status.Text = _relay.Healthy
                ? $"● 中转运行中（RTMP :{RelayServer.RtmpPort}）"
                : "○ 中转未运行";
            var paths = await MtxApi.GetPathsAsync(RelayServer.ApiPort);
            var now = DateTime.Now;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var p in paths)
            {
                long kbps = 0;
                if (_last.TryGetValue(p.Name, out var prev) && p.BytesReceived >= prev.bytes && now > prev.at)
                    kbps = (long)((p.BytesReceived - prev.bytes) * 8 / 1000.0 / (now - prev.at).TotalSeconds);
                _last[p.Name] = (p.BytesReceived, now);
                _list.Items.Add(new ListViewItem(new[]
                {
                    p.Name, p.Ready ? "推流中" : "等待推流", kbps + " kbps", p.Readers.ToString(), string.Join(", ", p.Tracks),
                }));
            }
            _list.EndUpdate();
        }
        finally { _polling = false; }
    }

    private async Task CheckUpdateAsync()
    {
        _update.Enabled = false;
        try
        {
            var info = await UpdateService.CheckAsync();
            if (info == null)
            {
                MessageBox.Show(this, "已是最新版本 v" + UpdateService.CurrentVersion + "。", "检查更新");
                return;
            }
            var ask = $"发现新版本 v{info.Version}（当前 v{UpdateService.CurrentVersion}），大小 {info.Size / 1024.0 / 1024.0:0.00} MB。\n\n{info.Notes}\n\n现在下载并升级？升级时中转会短暂中断。";
            if (MessageBox.Show(this, ask, "检查更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            string path;
            try
            {
                path = await UpdateService.DownloadAsync(info, pct => BeginInvoke(new Action(() => _update.Text = $"下载 {pct}%")));
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "下载失败：" + e.Message, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // ApplyAndRestart asks its caller to exit shortly after: the helper waits for this pid.
            UpdateService.ApplyAndRestart(path);
            ExitApp();
        }
        finally
        {
            _update.Text = "检查更新";
            _update.Enabled = true;
        }
    }

    private void ExitApp()
    {
        _exiting = true;
        _poll.Stop();
        _relay.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        Application.Exit();
    }
}
