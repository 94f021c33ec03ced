/*
 * With --check or --download, Main runs a console update self-test and exits. Otherwise it takes a
 * named global mutex so only one copy runs, then starts the tray form. The self-test prints the
 * current version and asks UpdateService for newer release info. With --download it also fetches
 * the package and prints where it was saved.
 */
using System.Reflection;

namespace StreamRelay;

internal static class Program
{
    public static string Version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            // Uses major.minor.build of the assembly version, or 1.0.0 when none is available.
            return v?.ToString(3) ?? "1.0.0";
        }
    }

    [STAThread]
    static void Main(string[] args)
    {
        // --check / --download：真实环境自检（无窗口、带控制台输出），用发布包直接跑即可验收更新链路
        if (args.Length > 0 && (args[0] == "--check" || args[0] == "--download"))
        {
            // -1 attaches to the parent process's console, so output appears in the terminal that
            // launched this GUI executable.
            AttachConsole(-1);
            try { RunSelfTest(args[0] == "--download").GetAwaiter().GetResult(); }
            catch (Exception e) { Console.WriteLine("[接流服务器] 自检异常：" + e.Message); }
            FreeConsole();
            return;
        }

        // 单实例：全程序只允许开一份。防止双击两次 → 两个进程抢同一个端口 1935 →
        // 两边 MediaMTX 你启我杀 → 直播不停挂死。
        const string MutexName = @"Global\StreamRelay_SingleInstance_v1";
        // The using keeps the mutex held until Main returns, which happens after the form's
        // message loop ends.
        using var singleInstance = new Mutex(true, MutexName, out bool isFirst);
        if (!isFirst)
        {
            System.Windows.Forms.MessageBox.Show(
                "接流服务器已经在运行（看屏幕右下角托盘）。\n\n同一台电脑只能开一个 —— 开两个会抢 1935 端口，直播会不停断。",
                "接流服务器", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new MainForm());
    }

    private static async Task RunSelfTest(bool download)
    {
        Console.WriteLine();
        Console.WriteLine("[接流服务器] 当前版本 v" + Version);
        Console.WriteLine("[接流服务器] 清单地址 " + UpdateService.ManifestUrl);
        var info = await UpdateService.CheckAsync();
        if (info == null)
        {
            Console.WriteLine("[接流服务器] 结果：已是最新，或清单拉不到（网络 / 域名 / 清单版本号不高于当前）");
            return;
        }
        Console.WriteLine($"[接流服务器] 发现新版本 v{info.Version}  {info.Size/1024.0/1024.0:0.00} MB");
        Console.WriteLine("[接流服务器] 下载地址 " + info.Url);
        Console.WriteLine("[接流服务器] 更新说明 " + info.Notes);
        if (!download) return;
        try
        {
            Console.WriteLine("[接流服务器] 开始下载…");
            // Progress is printed only at multiples of 20 percent.
            var path = await UpdateService.DownloadAsync(info, pct => { if (pct % 20 == 0) Console.WriteLine($"  下载 {pct}%"); });
            // Reached only when DownloadAsync returns without throwing.
            Console.WriteLine("[接流服务器] 下载 + MD5 校验通过：" + path);
        }
        catch (Exception e) { Console.WriteLine("[接流服务器] 下载失败：" + e.Message); }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool FreeConsole();
}
