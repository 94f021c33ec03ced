using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace StreamRelay;

/// <summary>
/// Simple auto-update via a static manifest + direct exe download + a batch swap-and-restart.
///
/// Flow: CheckAsync() reads a tiny JSON manifest → if remote &gt; current, DownloadAsync() fetches the
/// new exe to a temp file, then ApplyAndRestart() writes a helper .bat that waits for this process to
/// exit, copies the new exe over the running one, and relaunches it — after which the caller exits.
///
/// Manifest (plain text, no auth) at <see cref="ManifestUrl"/>:
/// <code>{"version":"1.3.0","url":"https://updates.example/relay/StreamRelay.exe","size":12345678,"md5":"...","notes":"..."}</code>
/// </summary>
internal static class UpdateService
{
    /// <summary>The update server; the environment variable STREAMRELAY_UPDATE_BASE replaces it.
    /// Declared before ManifestUrl, whose initialiser reads it.</summary>
    public static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("STREAMRELAY_UPDATE_BASE") ?? "https://updates.example/";

    /// <summary>Where the manifest lives.</summary>
    public static readonly string ManifestUrl = BaseUrl + "relay/update.json";

    // %1 = pid of the running instance, %2 = its exe path
    private const string BatScript = "@echo off\ntitle StreamRelay Updater\nrem %1 = pid of the running instance, %2 = its exe path\nif \"%~2\"==\"\" exit /b 2\nrem wait for the running instance to exit\n:wait\n\"%SystemRoot%\\System32\\tasklist.exe\" /FI \"PID eq %1\" /NH 2>nul | \"%SystemRoot%\\System32\\findstr.exe\" /C:\"%1\" >nul\nif errorlevel 1 goto gone\n\"%SystemRoot%\\System32\\ping.exe\" -n 2 127.0.0.1 >nul\ngoto wait\n:gone\ncopy /y \"%~dp0new.exe\" \"%~2\" >\"%~dp0apply.log\" 2>&1\nif errorlevel 1 (\n  echo COPY FAILED >>\"%~dp0apply.log\"\n  exit /b 1\n)\ndel /q \"%~dp0new.exe\" 2>nul\nstart \"\" \"%~2\"\nexit /b 0";

    public sealed record Info(string Version, string Url, long Size, string Md5, string Notes);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public static string CurrentVersion => Program.Version;

    /// <summary>Fetch the manifest; null if none/unreachable/already up to date.</summary>
    public static async Task<Info?> CheckAsync()
    {
        try
        {
            // Fresh each check (manifest is tiny) — never trust a cached copy.
            var txt = await Http.GetStringAsync(ManifestUrl + "?t=" + DateTime.Now.Ticks).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(txt);
            var root = doc.RootElement;
            var version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            var url = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            if (version.Length == 0 || url.Length == 0) return null;
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = BaseUrl + url.TrimStart('/');
            long size = root.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) ? n : 0;
            var md5 = root.TryGetProperty("md5", out var m) ? m.GetString() ?? "" : "";
            var notes = root.TryGetProperty("notes", out var nt) ? nt.GetString() ?? "" : "";
            if (new Version(version) <= new Version(Program.Version)) return null; // up to date
            return new Info(version, url, size, md5, notes);
        }
        catch { return null; }
    }

    /// <summary>Download the new exe to a temp path. Reports progress when the size is known and
    /// verifies the MD5 (if given).</summary>
    public static async Task<string> DownloadAsync(Info info, Action<int>? onPercent = null)
    {
        var dir = UpdateDir();
        Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir, "new.exe.downloading");
        using (var resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? info.Size;
            using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var dst = File.Create(tmp);
            var buf = new byte[81920];
            long done = 0;
            int lastPct = -1;
            int n;
            while ((n = await src.ReadAsync(buf).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n)).ConfigureAwait(false);
                done += n;
                if (total > 0)
                {
                    var pct = (int)(done * 100 / total);
                    if (pct != lastPct) { lastPct = pct; onPercent?.Invoke(pct); }
                }
            }
        }
        if (info.Md5.Length > 0)
        {
            var got = Md5Of(tmp);
            if (!got.Equals(info.Md5, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"文件校验失败（MD5 不一致，可能下载不完整），已放弃升级。\n期望 {info.Md5}\n实际 {got}");
        }
        var dest = Path.Combine(dir, "new.exe");
        try { File.Delete(dest); } catch { }
        File.Move(tmp, dest);
        return dest;
    }

    /// <summary>Replace the current instance: wait for this process to exit, copy the new exe over
    /// the current one, relaunch. Caller must exit shortly after. This WinForms app runs as its own
    /// process (its exe IS StreamRelay.exe), so the helper waits for our pid specifically.</summary>
    public static void ApplyAndRestart(string newExePath)
    {
        var dir = UpdateDir();
        Directory.CreateDirectory(dir);
        var bat = Path.Combine(dir, "apply.bat");
        File.WriteAllText(bat, BatScript, Encoding.ASCII);
        // Stage the new exe next to the bat so the helper copies from a known location (handles
        // the case where the temp download path lives elsewhere).
        if (!string.Equals(Path.GetFileName(newExePath), "new.exe", StringComparison.OrdinalIgnoreCase))
        {
            var staged = Path.Combine(dir, "new.exe");
            try { File.Delete(staged); } catch { }
            File.Copy(newExePath, staged, true);
        }
        var exePath = Application.ExecutablePath;
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            // Extra quotes around the whole command line: cmd's /c strips the outermost quote pair,
            // preserving the inner paths' quotes (so spaces/Chinese in the path work).
            Arguments = $"/c \"\"{bat}\" {Environment.ProcessId} \"{exePath}\"\"",
            WorkingDirectory = dir,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
    }

    public static string UpdateDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "接流服务器", "update");

    private static string Md5Of(string path)
    {
        using var st = File.OpenRead(path);
        using var md5 = MD5.Create();
        return Convert.ToHexString(md5.ComputeHash(st)).ToLowerInvariant();
    }
}
