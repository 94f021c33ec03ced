using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace StreamRelay.Tests;

/// <summary>Runs RelayServer with the MediaMTX stand-in (stubs/mediamtx.exe) on ports 1935 and 9997.</summary>
public class RelayWatchdogTests
{
    [Fact]
    public void StartRunsTheRelayTheWatchdogRestartsItAndDisposeEndsIt()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var stub = Path.Combine(StubsDir(), "mediamtx.exe");
        Process.Start("ln", $"-s \"{stub}\" \"{Path.Combine(dir, "mediamtx.exe")}\"")!.WaitForExit();
        var log = new List<string>();
        using var relay = new RelayServer(dir);
        relay.Log += l => { lock (log) log.Add(l); };

        relay.Start();
        Assert.True(SpinWait.SpinUntil(() => relay.Healthy, 10000));
        Assert.Contains("apiAddress: 127.0.0.1:9997", File.ReadAllText(Path.Combine(dir, "mediamtx.yml")));

        relay.Start();
        Process.GetProcessById(Pids(log)[0]).Kill();
        Assert.True(SpinWait.SpinUntil(() => Pids(log).Length == 2 && relay.Healthy, 15000));
        lock (log)
        {
            Assert.Contains(log, l => l.Contains("✗ 中转异常（进程已退出）第 1 次，准备重启"));
            // Neither the second Start nor the watchdog's rewrites an unchanged config.
            Assert.Single(log, l => l.Contains("已写入 mediamtx.yml"));
        }

        // Dispose, as 退出 calls it, ends the child.
        var child = Process.GetProcessById(Pids(log)[1]);
        relay.Dispose();
        Assert.True(child.WaitForExit(5000));
    }

    private static int[] Pids(List<string> log)
    {
        lock (log)
            return log.Select(l => Regex.Match(l, @"已启动（PID (\d+)）")).Where(m => m.Success)
                .Select(m => int.Parse(m.Groups[1].Value)).ToArray();
    }

    internal static string StubsDir()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "stubs");
    }
}
