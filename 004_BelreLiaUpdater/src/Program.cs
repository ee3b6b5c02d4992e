/*
 * Replaces an installed app with an unpacked package and then restarts it. Main validates the
 * options, finds the folder holding the exe and waits for the running app's process to end. It
 * then copies every package file over the target folder, relaunches the exe and deletes the
 * extraction folder. Each step writes to the optional log, and the exit code shows where it
 * stopped: 2 for bad arguments, 3 for no exe in the package, 4 if the app is still running, 1 if
 * some copies failed, 0 for success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace BelreLia.Updater;

internal static class Program
{
    private static int Main(string[] args)
    {
        CliOptions options = CliOptions.Parse(args);
        Log(options.LogPath, "updater start: " + string.Join(' ', args));

        if (!options.IsValid)
        {
            Log(options.LogPath, "invalid arguments");
            return 2;
        }

        // If the package lacks the exe, the installed app is relaunched unchanged and the
        // extraction folder is not cleaned up.
        string? sourceRoot = ResolveSourceRoot(options.SourceDir, options.ExeName);
        if (sourceRoot == null)
        {
            Log(options.LogPath, "package does not contain " + options.ExeName + ": " + options.SourceDir);
            TryStartApp(options);
            return 3;
        }

        // On timeout nothing is copied, and the app is neither restarted nor cleaned up after.
        if (!WaitForExit(options.ProcessId, options.WaitTimeout))
        {
            Log(options.LogPath, $"app pid {options.ProcessId} still running after {options.WaitTimeout}: abort");
            return 4;
        }

        // Pauses half a second after the process has exited, before any file is overwritten.
        Thread.Sleep(500);

        int failures = CopyTree(sourceRoot, options.TargetDir, options.LogPath);
        Log(options.LogPath, failures == 0 ? "files replaced" : $"files replaced with {failures} error(s)");

        // Restart and cleanup run even when some copies failed; the exit code of 1 still reports
        // those failures.
        TryStartApp(options);
        Cleanup(options.SourceDir);
        return failures != 0 ? 1 : 0;
    }

    /// <summary>
    /// extract-zip 로 풀 땐 최상위에 1단 폴더(BelreLia-vX.Y.Z/)가 한 겹 더 생기므로,
    /// exe 가 sourceDir 바로 아래에 없으면 단일 하위 폴더까지 내려가 본다.
    /// </summary>
    private static string? ResolveSourceRoot(string sourceDir, string exeName)
    {
        if (File.Exists(Path.Combine(sourceDir, exeName)))
        {
            return sourceDir;
        }

        string[] subDirs = Directory.GetDirectories(sourceDir);
        // With no subfolder or with two or more, the package is rejected even if one of them holds
        // the exe.
        if (subDirs.Length == 1 && File.Exists(Path.Combine(subDirs[0], exeName)))
        {
            return subDirs[0];
        }

        return null;
    }

    private static bool WaitForExit(int pid, TimeSpan timeout)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // The timeout is passed in milliseconds, so the 60-second default becomes 60000.
            return process.WaitForExit((int)timeout.TotalMilliseconds);
        }
        catch (ArgumentException)
        {
            // 이미 종료됨.
            return true;
        }
        catch
        {
            // Any other failure to look up the process also counts as exited, so the copy goes
            // ahead.
            return true;
        }
    }

    private static int CopyTree(string source, string target, string logPath)
    {
        int failures = 0;
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            // Keeps the package's folder layout, so source\bin\a.dll lands at target\bin\a.dll and
            // overwrites any existing file there. Files that exist only in the target are left
            // alone.
            string relative = Path.GetRelativePath(source, file);
            string destination = Path.Combine(target, relative);
            try
            {
                string? folder = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                File.Copy(file, destination, overwrite: true);
            }
            catch (Exception ex)
            {
                // A failed file is counted and logged but does not stop the loop, so the rest of
                // the tree is still copied.
                failures++;
                Log(logPath, "copy failed: " + relative + " -> " + ex.Message);
            }
        }

        return failures;
    }

    private static void TryStartApp(CliOptions options)
    {
        try
        {
            string exe = Path.Combine(options.TargetDir, options.ExeName);
            // A missing exe is logged and skipped rather than thrown, so Main always goes on to
            // cleanup.
            if (!File.Exists(exe))
            {
                Log(options.LogPath, "restart skipped, exe not found: " + exe);
                return;
            }

            Process.Start(new ProcessStartInfo(exe)
            {
                WorkingDirectory = options.TargetDir,
                UseShellExecute = true,
            });
            Log(options.LogPath, "app restarted");
        }
        catch (Exception ex)
        {
            Log(options.LogPath, "restart failed: " + ex.Message);
        }
    }

    private static void Cleanup(string sourceDir)
    {
        try
        {
            // extract 루트(sourceDir 의 부모) 전체 제거.
            string? parent = Directory.GetParent(sourceDir)?.FullName;
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.Delete(parent, recursive: true);
            }
        }
        catch
        {
        }
    }

    private static void Log(string logPath, string message)
    {
        // Without a --log path every log call does nothing. Write errors are swallowed, so logging
        // never stops an update.
        if (string.IsNullOrEmpty(logPath))
        {
            return;
        }

        try
        {
            File.AppendAllText(
                logPath,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine,
                Encoding.UTF8);
        }
        catch
        {
        }
    }
}
