/*
 * Fetches the relay's local path list over HTTP and turns each named entry into a PathInfo record
 * with readiness, reader count, bytes received and track names. Missing or wrongly typed fields
 * fall back to false, zero or empty instead of failing.
 */
using System.Net.Http;
using System.Text.Json;

namespace StreamRelay;

/// <summary>
/// 读 MediaMTX 自带的 API（http://127.0.0.1:9997/v3/paths/list），
/// 拿「哪个直播号在推流 / 码率 / 观众数」，界面不用解析日志。
/// </summary>
internal static class MtxApi
{
    /// <summary>
    /// One shared client serves every call, and each request gives up after 2 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

    public sealed record PathInfo(
        string Name, bool Ready, int Readers, long BytesReceived, string[] Tracks);

    public static async Task<List<PathInfo>> GetPathsAsync(int apiPort)
    {
        var list = new List<PathInfo>();
        try
        {
            var url = $"http://127.0.0.1:{apiPort}/v3/paths/list";
            var s = await Http.GetStringAsync(url).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(s);
            if (!doc.RootElement.TryGetProperty("items", out var items)) return list;
            foreach (var item in items.EnumerateArray())
            {
                var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                // Entries without a name are dropped, so every returned record has a non-empty
                // Name.
                if (name.Length == 0) continue;
                var ready = item.TryGetProperty("ready", out var r) && r.ValueKind == JsonValueKind.True;
                long bytes = item.TryGetProperty("bytesReceived", out var b) && b.TryGetInt64(out var bv) ? bv : 0;
                int readers = 0;
                // Readers is the length of the readers array, not a count field read from the
                // JSON.
                if (item.TryGetProperty("readers", out var rd) && rd.ValueKind == JsonValueKind.Array)
                    readers = rd.GetArrayLength();
                string[] tracks = Array.Empty<string>();
                if (item.TryGetProperty("tracks", out var tr) && tr.ValueKind == JsonValueKind.Array)
                    tracks = tr.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray();
                list.Add(new PathInfo(name, ready, readers, bytes, tracks));
            }
        }
        catch { /* API 没起 / 端口被占 → 返回空列表，由调用方判「无推流」 */ }
        return list;
    }
}
