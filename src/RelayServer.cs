/*
 * Runs the relay as a child process and keeps it alive. Start writes the config only when its text
 * changed, clears any leftover relay holding the RTMP port, launches the executable with the
 * config path, and creates a timer once. Every 4 seconds after a 2-second delay, Watchdog counts
 * the relay healthy only when its process is alive and the local API port accepts a TCP
 * connection. Otherwise it kills every process of that name and calls Start again. _lock
 * serialises launch, stop and the health check, and all status text goes out through Log with a
 * time prefix.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace StreamRelay;

/// <summary>
/// 内嵌的 RTMP 中转服务器。把 MediaMTX（开源 RTMP/RTSP 服务器）作为子进程管理。
///
/// mediamtx.yml 由程序自动生成并写死（任意 live/&lt;编号&gt; 直播号都放行）——
/// OBS 媒体源地址为 rtmp://&lt;本机IP&gt;:1935/live/&lt;直播号&gt;。
/// </summary>
internal sealed class RelayServer : IDisposable
{
    public const int RtmpPort = 1935;
    public const int ApiPort = 9997;

    private readonly string _dir;
    private readonly string _exe;
    private readonly string _yml;
    private readonly object _lock = new();
    private Process? _proc;
    /// <summary>
    /// Stays MinValue until the first launch, so the watchdog's 3-second grace never applies before
    /// then.
    /// </summary>
    private DateTime _lastStart = DateTime.MinValue;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Counts consecutive unhealthy checks; any healthy check or the long back-off resets it.
    /// </summary>
    private int _failStreak;

    public bool Healthy { get; private set; }
    public event Action<string>? Log;

    public RelayServer(string baseDir)
    {
        _dir = baseDir;
        _exe = Path.Combine(_dir, "mediamtx.exe");
        _yml = Path.Combine(_dir, "mediamtx.yml");
    }

    public string RtmpUrlFor(string streamNo) =>
        $"rtmp://{NetInfo.LocalIp()}:{RtmpPort}/live/{streamNo}";

    public void Start()
    {
        if (!File.Exists(_exe))
        {
            Raise("✗ 找不到 mediamtx.exe（应在 " + _dir + "）。把 mediamtx.exe 放在本程序同一目录。");
            return;
        }
        WriteConfig();
        // An open 1935 while this instance owns no process means a relay started elsewhere holds
        // the port, so it is killed to let the new launch bind.
        if (!PortFree(RtmpPort) && _proc == null)
        {
            Raise("检测到已有 MediaMTX 占着 1935（可能是旧守护拉起的），先接管并重启");
            KillStray();
        }
        lock (_lock)
        {
            // A second Start while the owned process is still running does nothing.
            if (_proc is { HasExited: false }) return;
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = _exe,
                    Arguments = "\"" + _yml + "\"",
                    WorkingDirectory = _dir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                _proc = Process.Start(psi);
                _lastStart = DateTime.Now;
                Raise($"MediaMTX 已启动（PID {_proc?.Id}），RTMP 端口 {RtmpPort}");
            }
            catch (Exception e) { Raise("✗ 启动 MediaMTX 失败：" + e.Message); }
        }
        // Created only once; later Start calls, including those made by Watchdog, reuse it.
        _timer ??= new System.Threading.Timer(_ => Watchdog(), null, 2000, 4000);
    }

    public void Stop()
    {
        lock (_lock)
        {
            try { _proc?.Kill(true); } catch { }
            _proc?.Dispose();
            _proc = null;
        }
        Healthy = false;
    }

    public void Dispose()
    {
        try { _timer?.Dispose(); } catch { }
        Stop();
        KillStray();
    }

    private void Watchdog()
    {
        try
        {
            lock (_lock)
            {
                var procAlive = _proc is { HasExited: false };
                var apiOk = ApiOk();
                Healthy = procAlive && apiOk;
                if (Healthy) { _failStreak = 0; return; }
                // Example: a check 2 seconds after a launch returns without counting a failure,
                // giving the new process time to open its API port.
                if ((DateTime.Now - _lastStart).TotalSeconds < 3) return; // 启动进行中别误杀
                _failStreak++;
                var why = !procAlive ? "进程已退出" : "进程在但 API 不响应（僵死）";
                Raise($"✗ 中转异常（{why}）第 {_failStreak} 次，准备重启");
                try { _proc?.Kill(true); } catch { }
                _proc?.Dispose();
                _proc = null;
                KillStray();
                // On the third straight failure it waits 12 seconds and resets the count, so the
                // next run of failures starts again from 1.
                if (_failStreak >= 3)
                {
                    Raise("连续多次启动失败，等 12 秒再试（检查 1935 是否被别的程序占用）");
                    Thread.Sleep(12000);
                    _failStreak = 0;
                }
                Start();
            }
        }
        catch (Exception e) { Raise("守护线程异常：" + e.Message); }
    }

    private static bool TcpOk(int port)
    {
        try
        {
            using var cli = new TcpClient();
            // Waits at most 600 ms for the connect; a timeout and a refused connection both count
            // as closed.
            if (!cli.ConnectAsync("127.0.0.1", port).Wait(600)) return false;
            return cli.Connected;
        }
        catch { return false; }
    }

    private static bool ApiOk() => TcpOk(ApiPort);

    private static bool PortFree(int port) => !TcpOk(port);

    private static void KillStray()
    {
        foreach (var p in Process.GetProcessesByName("mediamtx"))
        {
            try { p.Kill(true); } catch { }
            p.Dispose();
        }
        // Pauses 300 ms after the kills before callers go on to relaunch or rebind the port.
        Thread.Sleep(300);
    }

    /// <summary>
    /// 生成 MediaMTX 配置。任意 live/&lt;编号&gt; 直播号都放行（all_others）。
    /// API 只绑 127.0.0.1，纯本机使用，不对外暴露。
    /// </summary>
    private void WriteConfig()
    {
        var cfg =
$@"# 由「接流服务器」程序自动生成 —— 手改会被覆盖。
# 用途：接收手机 RTMP 推流（路径 live/<直播号>），供 OBS 媒体源拉流。
logLevel: info
logDestinations: [file]
logFile: mediamtx.log

# API 只绑本机，界面靠它读「谁在推 / 码率 / 观众数」，不对外暴露
api: yes
apiAddress: 127.0.0.1:{ApiPort}
metrics: no
pprof: no
playback: no

rtsp: no
rtmp: yes
rtmpAddress: :{RtmpPort}
rtmpEncryption: ""no""
hls: no
hlsEncryption: no
webrtc: no
srt: no

# 任意直播号都放行（局域网使用）
paths:
  all_others:";
        try
        {
            if (File.Exists(_yml) &&
                File.ReadAllText(_yml, Encoding.UTF8) == cfg)
                return; // 内容没变就不重写，省掉 SSD 写入
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(_yml, cfg, new UTF8Encoding(false));
            Raise("已写入 mediamtx.yml（RTMP :" + RtmpPort + "，API :" + ApiPort + "）");
        }
        catch (Exception e) { Raise("✗ 写配置失败：" + e.Message); }
    }

    private void Raise(string msg)
    {
        // Handler exceptions are swallowed so a failing subscriber cannot break Start or the
        // watchdog loop.
        try { Log?.Invoke($"{DateTime.Now:HH:mm:ss} {msg}"); } catch { }
    }
}
