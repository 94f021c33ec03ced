using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace StreamRelay.Tests;

/// <summary>UpdateService reads STREAMRELAY_UPDATE_BASE once, so one local server serves this class.</summary>
public class UpdateServiceTests
{
    private static readonly LocalHttp Server = StartServer();

    private static LocalHttp StartServer()
    {
        var server = new LocalHttp();
        Environment.SetEnvironmentVariable("STREAMRELAY_UPDATE_BASE", server.Base);
        // Keeps new.exe out of the user's own update folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        return server;
    }

    private static void Manifest(string version, string md5 = "") =>
        Server.Files["/relay/update.json"] = Encoding.UTF8.GetBytes(
            $@"{{""version"":""{version}"",""url"":""/relay/StreamRelay.exe"",""size"":5,""md5"":""{md5}"",""notes"":""n""}}");

    [Fact]
    public async Task CheckFindsANewerVersionAndJoinsARelativeUrl()
    {
        Manifest("1.0.1");
        var info = await UpdateService.CheckAsync();
        Assert.NotNull(info);
        Assert.Equal("1.0.1", info!.Version);
        Assert.Equal(Server.Base + "relay/StreamRelay.exe", info.Url);

        Manifest("1.0.0");
        Assert.Null(await UpdateService.CheckAsync());
    }

    [Fact]
    public async Task DownloadKeepsTheFileOnlyWhenTheMd5Matches()
    {
        var body = Encoding.ASCII.GetBytes("hello");
        Server.Files["/relay/StreamRelay.exe"] = body;
        string md5;
        using (var h = MD5.Create()) md5 = BitConverter.ToString(h.ComputeHash(body)).Replace("-", "");
        Manifest("1.0.1", md5);
        var info = (await UpdateService.CheckAsync())!;

        var path = await UpdateService.DownloadAsync(info);
        Assert.Equal(Path.Combine(UpdateService.UpdateDir(), "new.exe"), path);
        Assert.Equal(body, File.ReadAllBytes(path));

        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.DownloadAsync(info with { Md5 = "0123" }));
    }
}
