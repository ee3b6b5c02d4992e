/*
 * Turns the updater's command-line flags into an options record and checks it. Parse never fails:
 * a missing or unreadable value falls back to 0, an empty string, the default exe name, null or
 * DefaultWait. Only IsValid rejects an unusable set of options.
 */
using System;
using System.IO;

namespace BelreLia.Updater;

/// <summary>
/// Updater CLI 옵션.
/// 인자 없이 실행하면 Updater 는 아무 일도 하지 않습니다.
/// </summary>
internal sealed record CliOptions(
    int ProcessId,
    string SourceDir,
    string TargetDir,
    string ExeName,
    string LogPath,
    TimeSpan WaitTimeout)
{
    private static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(60);

    public static CliOptions Parse(string[] args)
    {
        // A missing or non-numeric --pid leaves pid at 0, which IsValid rejects. A missing, zero
        // or negative --wait gives DefaultWait, so "--wait 0" becomes 60 seconds.
        _ = int.TryParse(Value("--pid", args), out int pid);
        _ = double.TryParse(Value("--wait", args), out double waitSeconds);

        return new CliOptions(
            ProcessId: pid,
            SourceDir: Value("--source", args) ?? string.Empty,
            TargetDir: Value("--target", args) ?? string.Empty,
            ExeName: Value("--exe", args) ?? "BelreLia.Desktop.exe",
            LogPath: Value("--log", args),
            WaitTimeout: waitSeconds > 0 ? TimeSpan.FromSeconds(waitSeconds) : DefaultWait);
    }

    /// <summary>
    /// Directory.Exists hits the disk each time this is read, so both folders must exist when Main
    /// checks it.
    /// </summary>
    public bool IsValid =>
        ProcessId > 0
        && !string.IsNullOrWhiteSpace(SourceDir) && Directory.Exists(SourceDir)
        && !string.IsNullOrWhiteSpace(TargetDir) && Directory.Exists(TargetDir)
        && !string.IsNullOrWhiteSpace(ExeName);

    private static string? Value(string name, string[] args)
    {
        // Stops before the last argument, so a flag with no value after it yields null. The first
        // case-insensitive match wins, and the next token is taken as is even if it is another
        // flag.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }
}
