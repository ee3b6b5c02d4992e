/*
 * Holds what one update check found. AppUpdateChecker.CheckAsync builds it only when a newer
 * release exists for this platform, and every value is set once through init.
 */
namespace BelreLia.Core.AppUpdate;

/// <summary>
/// 一次更新检查的结论：当前版本、目标版本、下载地址与发布说明。
/// </summary>
public sealed class AppUpdateNotice
{
    public AppUpdateSeverity Severity { get; init; }

    public string CurrentVersion { get; init; } = string.Empty;

    /// <summary>
    /// The trimmed latestVersion text as the release gives it, so a leading "v" or a suffix stays.
    /// </summary>
    public string TargetVersion { get; init; } = string.Empty;

    public string? DownloadUrl { get; init; }

    public string? ReleaseNotes { get; init; }

    /// <summary>
    /// Whitespace-only values count as absent, like null.
    /// </summary>
    public bool HasDownloadUrl => !string.IsNullOrWhiteSpace(DownloadUrl);

    public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(ReleaseNotes);
}
