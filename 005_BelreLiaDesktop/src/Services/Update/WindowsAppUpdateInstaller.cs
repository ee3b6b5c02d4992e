/*
 * Windows update installer. It first checks the preconditions: a writable install directory, the
 * updater executable present and an http(s) package URL. It then downloads the full package into a
 * unique temporary work directory, extracts and verifies it, copies the updater there and launches
 * it with this process's PID and the relevant paths. Finally it schedules application shutdown so
 * the separate updater process can replace the installed files. Every failure returns a localized
 * Fail result instead of throwing, and removes the work directory once it exists. Success only
 * means the updater was started.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using BelreLia.Abp.Localization;
using BelreLia.Core.AppUpdate;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace BelreLia.Desktop.Services.Update;

/// <summary>
/// Windows 端应用内更新安装器：下载完整客户端 zip 并解压放置。
/// 流程：下载 zip → 解压到暂存目录 → 复制外置更新器到临时目录
/// → 启动更新器（拉起它后再退出主进程）→ 更新器等待主进程退出后覆盖安装目录并重启。
/// </summary>
public sealed class WindowsAppUpdateInstaller : IAppUpdateInstaller
{
    private const string UpdaterExeName = "BelreLia.Updater.exe";
    private const string AppExeName = "BelreLia.Desktop.exe";
    /// <summary>
    /// InstallAsync returns Success at once, and the posted shutdown follows about 0.7 s later.
    /// </summary>
    private static readonly TimeSpan ExitDelay = TimeSpan.FromMilliseconds(700);

    // 全量安装包走绝对地址（预签名 URL / CDN），无需 baseUrl。
    public bool RequiresDownloadUrl => true;

    public async Task<AppUpdateInstallResult> InstallAsync(
        string packageUrl,
        IProgress<double>? progress,
        CancellationToken cancellationToken = default)
    {
        // 安装目录：AppContext.BaseDirectory 即当前运行目录。
        var installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // These checks run before any temporary directory exists, so an early failure leaves
        // nothing to clean up.
        if (!IsDirectoryWritable(installDir))
        {
            return AppUpdateInstallResult.Fail(Loc.T("Msg:AppUpdateErrNoWrite"));
        }

        var updaterExe = Path.Combine(installDir, UpdaterExeName);
        if (!File.Exists(updaterExe))
        {
            Console.Error.WriteLine("[AppUpdate] updater not found: " + updaterExe);
            // A missing updater is reported as an unknown error; the path appears only on stderr.
            return AppUpdateInstallResult.Fail(Loc.T("Msg:AppUpdateErrUnknown"));
        }

        if (!IsHttpUrl(packageUrl, out var uri))
        {
            return AppUpdateInstallResult.Fail(Loc.T("Msg:AppUpdateErrNoUrl"));
        }

        // The "N" format gives 32 hex digits with no hyphens, so each attempt gets its own work
        // root. Staging, zip and log all live inside it, so one recursive delete removes
        // everything.
        var workRoot = Path.Combine(Path.GetTempPath(), "BelreLia-update-" + Guid.NewGuid().ToString("N"));
        var staging = Path.Combine(workRoot, "staging");
        var zipPath = Path.Combine(workRoot, "update.zip");
        var logPath = Path.Combine(workRoot, "updater.log");

        try
        {
            Directory.CreateDirectory(staging);

            // 1. 下载整包（带进度）
            await DownloadAsync(uri, zipPath, progress, cancellationToken);

            // 2. 解压到暂存目录
            ZipFile.ExtractToDirectory(zipPath, staging, overwriteFiles: true);

            // An extraction failure throws and reaches the general catch; a package without the
            // app executable is cleaned up here and reported as unknown.
            if (!PackageContainsApp(staging))
            {
                Console.Error.WriteLine("[AppUpdate] package does not contain " + AppExeName);
                TryDelete(workRoot);
                return AppUpdateInstallResult.Fail(Loc.T("Msg:AppUpdateErrUnknown"));
            }

            // 3. 复制外置更新器到临时目录（不是安装目录里的那份，否则它会锁住自己的目录；
            //    同时复制它同目录的依赖文件），以独立进程启动。
            var updaterCopy = CopyUpdaterTo(workRoot, installDir);

            // 4. 启动更新器进程，带上本进程 PID / 暂存目录 / 安装目录 / 日志路径。
            LaunchUpdater(updaterCopy, workRoot, installDir, logPath, staging);

            // 5. 退出主进程，让更新器接管。
            ScheduleAppExit();

            // The process is still running at this point; shutdown is only scheduled.
            return AppUpdateInstallResult.Success();
        }
        catch (OperationCanceledException)
        {
            // Cancellation, such as during the download, is reported with the same download
            // message as other failures.
            TryDelete(workRoot);
            return AppUpdateInstallResult.Fail(Loc.T("Msg:AppUpdateErrDownload"));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[AppUpdate] install failed: " + ex);
            TryDelete(workRoot);
            // Any other error, including extraction, copy or launch errors, is logged in full to
            // stderr and returns the download message.
            return AppUpdateInstallResult.Fail(Loc.T("Msg:AppUpdateErrDownload"));
        }
    }

    /// <summary>把外置更新器（及同目录的依赖文件）复制到工作临时目录，返回复制后的更新器路径。</summary>
    private static string CopyUpdaterTo(string workRoot, string installDir)
    {
        // Only top-level files whose names start with "BelreLia.Updater." are copied (the updater
        // and its same-prefix companions); subdirectories are not copied.
        foreach (var file in Directory.EnumerateFiles(installDir))
        {
            var name = Path.GetFileName(file);
            if (name.StartsWith("BelreLia.Updater.", StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(file, Path.Combine(workRoot, name), overwrite: true);
            }
        }

        return Path.Combine(workRoot, UpdaterExeName);
    }

    private static async Task DownloadAsync(
        Uri uri,
        string zipPath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // A new client is created for each download and disposed afterward; the 30-minute timeout
        // covers the entire transfer.
        using var http = new HttpClient
        {
            // 整包量级不小，用较宽松的总超时；真正的取消走 cancellationToken。
            Timeout = TimeSpan.FromMinutes(30),
        };

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // rather than buffered in memory.
        using var response = await http.GetAsync(
            uri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // A non-success status throws here, and InstallAsync's general catch reports it as a
        // download failure.
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var destination = File.Create(zipPath);

        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;
            // Progress is reported only when Content-Length is known and positive. For example,
            // with a total of 40,960,000 bytes, receiving 20,480,000 bytes reports 0.5.
            if (total is > 0)
            {
                progress?.Report((double)received / total.Value);
            }
        }

        // 1 is always reported at the end, even when the length was unknown and nothing was
        // reported before.
        progress?.Report(1d);
    }

    /// <summary>校验解压结果：exe 直接位于暂存目录下，或位于唯一的顶层目录下。</summary>
    private static bool PackageContainsApp(string staging)
    {
        // 形态 A：exe 直接落在暂存目录下。
        if (File.Exists(Path.Combine(staging, AppExeName)))
        {
            return true;
        }

        // 形态 B：压缩包套了一层顶层目录。
        var subs = Directory.GetDirectories(staging);
        // The nested layout is accepted only when there is exactly one subdirectory; two top-level
        // folders fail the check even if one holds the executable.
        return subs.Length == 1 && File.Exists(Path.Combine(subs[0], AppExeName));
    }

    private static void LaunchUpdater(string updaterExe, string workingDir, string installDir, string logPath, string staging)
    {
        // The paths are quoted because they may contain spaces. The PID lets the updater wait for
        // this process to exit.
        var args =
            $"--pid {Environment.ProcessId} " +
            $"--source \"{staging}\" " +
            $"--target \"{installDir}\" " +
            $"--exe {AppExeName} " +
            $"--log \"{logPath}\"";

        // The updater runs without a shell or a console window, with the temporary work root as
        // its working directory; the returned Process is not kept.
        Process.Start(new ProcessStartInfo(updaterExe, args)
        {
            WorkingDirectory = workingDir,
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    private static void ScheduleAppExit()
    {
        // The delay's continuation runs on the thread pool, so Shutdown is posted to the UI
        // thread. If the lifetime is not a classic desktop lifetime, the cast yields null and
        // nothing happens.
        Task.Delay(ExitDelay).ContinueWith(_ =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                    ?.Shutdown(0);
            });
        });
    }

    private static bool IsDirectoryWritable(string dir)
    {
        try
        {
            var probe = Path.Combine(dir, ".update-write-probe.tmp");
            // With DeleteOnClose, the probe file is removed when it is disposed; any exception,
            // such as a denied access, makes the directory count as not writable.
            using (File.Create(probe, 1, FileOptions.DeleteOnClose))
            {
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsHttpUrl(string url, out Uri uri)
    {
        // uri is assigned on every path so the out parameter is always set; callers use it only
        // when the method returns true.
        uri = default!;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        // Absolute URIs with any other scheme, such as file, are rejected.
        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        uri = parsed;
        return true;
    }

    private static void TryDelete(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                // Everything under the work root is removed.
                Directory.Delete(dir, recursive: true);
            }
        }
        catch
        {
            // 临时目录清理失败不影响更新流程
        }
    }
}
