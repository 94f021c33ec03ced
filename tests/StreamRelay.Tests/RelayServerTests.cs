using Xunit;

namespace StreamRelay.Tests;

public class RelayServerTests
{
    [Fact]
    public void StartWithoutMediamtxLogsTheMissingFile()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        using var relay = new RelayServer(dir);
        var log = new List<string>();
        relay.Log += log.Add;

        relay.Start();

        Assert.Contains(log, l => l.Contains("✗ 找不到 mediamtx.exe"));
        Assert.False(File.Exists(Path.Combine(dir, "mediamtx.yml")));
        Assert.False(relay.Healthy);
    }

    [Fact]
    public void RtmpUrlForPointsAtTheLanAddress()
    {
        using var relay = new RelayServer(Path.GetTempPath());
        Assert.Equal($"rtmp://{NetInfo.LocalIp()}:1935/live/123", relay.RtmpUrlFor("123"));
    }
}
