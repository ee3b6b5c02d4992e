/*
 * Runs an interactive desktop sign-in. It starts a loopback HttpListener, opens the authorize URL
 * in the user's default browser, waits up to five minutes for the redirect, answers it with a
 * static success page and returns the full callback URL. The browser is found through the per-user
 * HTTPS/HTTP URL association in the registry, so it can be launched directly with a new-window
 * switch; otherwise the URL goes to the shell. Before launch, LoginBrowserSession records the
 * browser's visible top-level windows. After the response is sent, it posts WM_CLOSE to new
 * windows whose title carries the success-page marker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelreLia.Services.Auth;

namespace BelreLia.Desktop.Services.Auth;

/// <summary>
/// 桌面端登录展示：
/// 1) 记录"新窗口打开"前已有的浏览器窗口（按从默认 URL 关联程序解析出的进程名）；
/// 2) 用系统默认浏览器以 <b>独立新窗口</b> 打开授权地址（不会复用旧标签）；
/// 3) HttpListener 本地监听回调（含丰富 HTML 成功页 + JS 尝试自动关闭）；
/// 4) 回调成功后，自动关闭"本次新打开"的浏览器窗口，不误杀用户原有窗口。
///
/// 说明：浏览器安全模型通常阻止脚本 window.close() 关闭非脚本打开的窗口；使用 --new-window / -new-window
/// 并采用**独立关联程序指令**启动，作为替代方案实现自动收尾。
/// </summary>
public sealed class DesktopLoginPresenter : ILoginPresenter
{
    /// <summary>本机回调地址（必须先在授权中心为当前应用注册本回调）。</summary>
    private const string LoopbackHost = "127.0.0.1";
    private const int LoopbackPort = 5001;
    private const string CallbackPath = "/callback";

    /// <summary>
    /// The page title must keep containing "BelreLia", because LoginBrowserSession finds the window
    /// to close by that word in its title.
    /// </summary>
    private const string CallbackHtml = @"<!doctype html>
<html lang=""zh-CN"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<title>登录成功 · BelreLia</title>
<style>
  *{box-sizing:border-box}
  body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;
       background:#f4f5f9;font-family:""Segoe UI"",""Microsoft YaHei"",""微软雅黑"",""PingFang SC"",""Hiragino Sans GB"",system-ui,-apple-system,sans-serif;color:#1f2433}
  .card{background:#fff;border-radius:16px;box-shadow:0 10px 40px rgba(60,60,120,.12);
        padding:48px 56px;text-align:center;max-width:420px}
  .badge{width:64px;height:64px;border-radius:50%;background:#5b4ee6;color:#fff;
         font-size:34px;line-height:64px;margin:0 auto 18px}
  h1{font-size:20px;margin:0 0 10px}
  p{font-size:14px;line-height:1.7;color:#6b7280;margin:0}
  .hint{margin-top:18px;font-size:12px;color:#9aa0b0}
</style>
</head>
<body>
  <div class=""card"">
    <div class=""badge"">&#10003;</div>
    <h1>登录成功</h1>
    <p>已返回 <b>BelreLia</b>，请切换回桌面应用继续使用。</p>
    <p class=""hint"">本页面正在尝试自动关闭；若浏览器拦截了自动关闭，请手动关闭此标签页。</p>
  </div>
  <script>
    (function () {
      function attemptClose() { try { window.close(); } catch (e) { } }
      attemptClose();
      window.addEventListener('load', function () {
        attemptClose();
        setTimeout(attemptClose, 300);
      });
    })();
  </script>
</body>
</html>";

    public async Task<string> StartLoginAsync(string authorizeUrl, CancellationToken cancellationToken = default)
    {
        var hp = $"http://{LoopbackHost}:{LoopbackPort}{CallbackPath}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(hp);
        // The listener starts before the browser opens, so the redirect cannot arrive before
        // anything listens; if the port is taken, Start throws and no browser is launched.
        listener.Start();

        // A null session means the launched window cannot be tracked, so no window is closed
        // later.
        var browserSession = OpenBrowserNewWindow(authorizeUrl);

        HttpListenerContext ctx;
        try
        {
            // The linked source fires on caller cancellation or after five minutes; both end up as
            // the TimeoutException below.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromMinutes(5));
            // Only the first request under the prefix is taken and treated as the callback.
            ctx = await GetContextAsync(listener, cts.Token);
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException("登录超时（5 分钟内未收到回调）。");
        }

        var response = ctx.Response;
        // The same page is sent whatever the query holds; setting ContentLength64 before writing
        // gives a fixed-length response.
        var buffer = Encoding.UTF8.GetBytes(CallbackHtml);
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = buffer.Length;
        await response.OutputStream.WriteAsync(buffer, 0, buffer.Length, cancellationToken);
        // The response is finished before window cleanup, so the browser can render the page whose
        // title the session matches.
        response.Close();

        if (browserSession is not null)
        {
            try
            {
                // Polls for at most five seconds; any failure here is swallowed and the callback
                // URL is still returned.
                await browserSession.CloseCallbackWindowAsync(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch
            {
                // 关闭窗口失败不应阻塞登录主流程。
            }
        }

        listener.Stop();
        // Returns the absolute request URL with its query string for the caller to parse; a
        // missing Url throws instead.
        return (ctx.Request.Url ?? throw new InvalidOperationException("回调缺少 URL")).ToString();
    }

    /// <summary>
    /// 以 <b>独立新窗口</b> 打开默认浏览器登录页。
    /// <para>先行快照已有窗口，回调成功后只关闭**新增且标题匹配的窗口**。</para>
    /// </summary>
    private static LoginBrowserSession? OpenBrowserNewWindow(string url)
    {
        try
        {
            // Direct launch is only tried when the association resolves to an existing file.
            if (TryResolveDefaultBrowser(out var exePath))
            {
                var processName = Path.GetFileNameWithoutExtension(exePath);
                // The snapshot is taken before Process.Start so the window about to open is absent
                // from the baseline; if it fails, the browser still opens but untracked.
                var session = LoginBrowserSession.BeginTrack(processName);

                if (TryBuildNewWindowArguments(exePath, url, out var args))
                {
                    // Starts the executable itself rather than the URL, so the new-window switch
                    // reaches a fresh process invocation.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = args,
                        UseShellExecute = false,
                    });
                }
                else
                {
                    // 未知浏览器退回系统关联打开（仍可能复用标签）。
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                }
                // The session is kept even after the shell fallback, because the title check still
                // limits which windows get closed.
                return session;
            }
        }
        catch
        {
            // 解析失败走 shell 默认打开。
        }

        try
        {
            // Reached when resolution fails or any step above threw, including a failed direct
            // launch.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            // 仍失败则忽略，由等待回调的超时兜底。
        }
        // 走 shell 无法定位专属窗口，无法跟踪。
        return null;
    }

    /// <summary>
    /// 从「默认 HTTP/HTTPS 关联」解析浏览器可执行路径，供 Process 以 --new-window / -new-window 参数独立启动，
    /// 以免 shell 把 URL 交给已有浏览器实例。
    /// </summary>
    private static bool TryResolveDefaultBrowser(out string exePath)
    {
        exePath = string.Empty;

        string? prog = null;
        // https is read first; http is consulted only when https has no ProgId.
        foreach (var scheme in new[] { "https", "http" })
        {
            using var uk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\" + scheme + @"\UserChoice");
            prog = uk?.GetValue("ProgId") as string;
            if (!string.IsNullOrWhiteSpace(prog)) break;
        }
        if (string.IsNullOrWhiteSpace(prog)) return false;

        // Reads the ProgId's open command, e.g. "\"C:\Apps\b.exe\" %1", whose executable part is
        // then extracted.
        using var cmdKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey($@"{prog}\shell\open\command");
        var template = cmdKey?.GetValue(null) as string; // 注册表无名默认值，ValueName 为 null
        if (string.IsNullOrWhiteSpace(template)) return false;

        exePath = ExtractExePath(template);
        // Fails when the extracted path does not exist on disk.
        return !string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath);
    }

    private static string ExtractExePath(string commandTemplate)
    {
        // A quoted template yields the text between the first two quotes, so "\"C:\Apps\b.exe\"
        // %1" gives C:\Apps\b.exe. Empty or unclosed quotes fall through to the space split with
        // the quote kept. Unquoted paths are cut at the first space.
        var t = commandTemplate.Trim();
        if (t.StartsWith('"'))
        {
            var end = t.IndexOf('"', 1);
            if (end > 1) return t.Substring(1, end - 1);
        }

        var sp = t.IndexOf(' ');
        return sp > 0 ? t.Substring(0, sp) : t;
    }

    /// <summary>组合「强制新开一份窗口 + URL」命令行；不认识的浏览器返回 false。</summary>
    private static bool TryBuildNewWindowArguments(string exePath, string url, out string args)
    {
        // Only the lower-cased file name is matched, so the install folder does not matter.
        var exe = Path.GetFileName(exePath).ToLowerInvariant();
        // URL 用引号包裹，其中的引号编码为 %22，避免破坏命令行。
        var safeUrl = "\"" + url.Replace("\"", "%22") + "\"";
        // Chromium-family browsers take --new-window and Firefox-family ones take -new-window;
        // other browsers get false and the shell fallback.
        switch (exe)
        {
            case "msedge.exe":
            case "chrome.exe":
            case "brave.exe":
            case "opera.exe":
            case "vivaldi.exe":
            case "opera_gx.exe":
            case "chromium.exe":
                args = "--new-window " + safeUrl;
                return true;
            case "firefox.exe":
            case "waterfox.exe":
            case "librewolf.exe":
                args = "-new-window " + safeUrl;
                return true;
            default:
                args = string.Empty;
                return false;
        }
    }

    // ------------------------------------------------------------------
    //  新窗口跟踪：不误关用户原有浏览器窗口
    // ------------------------------------------------------------------

    /// <summary>跟踪「本次请求启动」的浏览器窗口集合；仅关闭已认定属于本次登录的窗口。</summary>
    private sealed class LoginBrowserSession
    {
        /// <summary>
        /// WM_CLOSE asks a window to close as if its close button were pressed; it is posted, not
        /// sent, so nothing blocks.
        /// </summary>
        private const uint WmClose = 0x0010;
        /// <summary>当前登录成功页 document.title 中的关键字。</summary>
        private const string CallbackTitleMarker = "BelreLia";

        private readonly string _processName;
        /// <summary>
        /// Window handles that existed before launch; these are never closed.
        /// </summary>
        private readonly HashSet<IntPtr> _baseline;

        private LoginBrowserSession(string processName, HashSet<IntPtr> baseline)
        {
            _processName = processName;
            _baseline = baseline;
        }

        /// <summary>
        /// Returns null when the snapshot fails, which disables tracking without failing the login.
        /// </summary>
        public static LoginBrowserSession? BeginTrack(string processName)
        {
            try
            {
                return new LoginBrowserSession(processName, SnapshotWindows(processName));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>回调成功后，轮询关闭本次新增的匹配窗口。</summary>
        public async Task CloseCallbackWindowAsync(TimeSpan timeout, CancellationToken ct)
        {
            // TickCount64 is monotonic, so wall-clock changes do not shift the deadline.
            var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
            // Tracks handles already sent WM_CLOSE, so each window is messaged once.
            var posted = new HashSet<IntPtr>();

            while (Environment.TickCount64 < deadline && !ct.IsCancellationRequested)
            {
                HashSet<IntPtr> current;
                try
                {
                    current = SnapshotWindows(_processName);
                }
                catch
                {
                    break;
                }

                var newcomers = current.Where(h => !_baseline.Contains(h)).ToList();
                // Returns as soon as no non-baseline window remains. That happens when the page
                // opened as a tab in an existing window, or after posted windows have gone away.
                if (newcomers.Count == 0)
                    return; // 没有新增窗口，无需关闭。

                foreach (var hwnd in newcomers)
                {
                    var title = GetWindowTitle(hwnd);
                    // New windows still showing another page lack the marker and are retried on
                    // the next pass until the deadline.
                    if (title.Contains(CallbackTitleMarker, StringComparison.OrdinalIgnoreCase)
                        && posted.Add(hwnd))
                    {
                        PostMessage(hwnd, WmClose, IntPtr.Zero, IntPtr.Zero);
                    }
                }

                // 全部已被投递则视为已关闭。
                if (posted.Count > 0 && posted.All(h => !IsWindow(h)))
                    return;

                try
                {
                    // Cancellation during the wait ends the loop quietly instead of throwing to
                    // the caller.
                    await Task.Delay(200, ct); // 等待系统消息队列处理 WM_CLOSE。
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private static HashSet<IntPtr> SnapshotWindows(string processName)
        {
            // Collects the ids of every running process with the browser's name, since such
            // browsers often run several processes.
            var pids = new HashSet<int>(Process.GetProcessesByName(processName).Select(p => p.Id));
            var result = new HashSet<IntPtr>();
            if (pids.Count == 0) return result;

            // The callback returns true to keep enumerating all top-level windows; only visible
            // ones owned by those ids are kept.
            EnumWindows((hwnd, _) =>
            {
                if (IsWindowVisible(hwnd))
                {
                    GetWindowThreadProcessId(hwnd, out var pid);
                    if (pids.Contains(pid)) result.Add(hwnd);
                }
                return true;
            }, IntPtr.Zero);

            return result;
        }

        private static string GetWindowTitle(IntPtr hwnd)
        {
            // Titles longer than 511 characters are truncated, which could hide a marker placed
            // near the end.
            var sb = new StringBuilder(512);
            GetWindowText(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    }

    /// <summary>兼容旧版 .NET 的回调取上下文实现（带取消）。</summary>
    private static async Task<HttpListenerContext> GetContextAsync(HttpListener listener, CancellationToken ct)
    {
        // Continuations run asynchronously, so the awaiting code does not run inline on the
        // listener's callback thread or inside Cancel.
        var tcs = new TaskCompletionSource<HttpListenerContext>(TaskCreationOptions.RunContinuationsAsynchronously);

        // 取消时结束等待任务，避免挂死。
        using var registration = ct.Register(() => tcs.TrySetCanceled());

        // The callback also fires when the listener stops, and EndGetContext then throws into the
        // task. The Try* calls make whichever of cancel or result comes second a no-op.
        listener.BeginGetContext(iar =>
        {
            try
            {
                tcs.TrySetResult(listener.EndGetContext(iar));
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }, null);

        // After cancellation the pending BeginGetContext stays outstanding until the caller's
        // listener is disposed.
        return await tcs.Task;
    }
}
