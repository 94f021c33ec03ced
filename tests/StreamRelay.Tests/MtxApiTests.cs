using System.Text;
using Xunit;

namespace StreamRelay.Tests;

public class MtxApiTests
{
    [Fact]
    public async Task ReadsNamedPathsWithReadersAndTracks()
    {
        using var api = new LocalHttp();
        api.Files["/v3/paths/list"] = Encoding.UTF8.GetBytes(
            @"{""itemCount"":3,""items"":[
              {""name"":""live/123"",""ready"":true,""readers"":[{},{}],""bytesReceived"":5000,""tracks"":[""H264"",""AAC""]},
              {""name"":"""",""ready"":true},
              {""name"":""live/456"",""ready"":false,""readers"":3}]}");

        var paths = await MtxApi.GetPathsAsync(api.Port);

        Assert.Equal(new[] { "live/123", "live/456" }, paths.Select(p => p.Name));
        Assert.True(paths[0].Ready);
        Assert.Equal(2, paths[0].Readers);
        Assert.Equal(5000, paths[0].BytesReceived);
        Assert.Equal(new[] { "H264", "AAC" }, paths[0].Tracks);
        Assert.False(paths[1].Ready);
        Assert.Equal(0, paths[1].Readers);
        Assert.Equal(0, paths[1].BytesReceived);
        Assert.Empty(paths[1].Tracks);
    }

    [Fact]
    public async Task NothingListeningGivesAnEmptyList()
    {
        Assert.Empty(await MtxApi.GetPathsAsync(LocalHttp.FreePort()));
    }
}
