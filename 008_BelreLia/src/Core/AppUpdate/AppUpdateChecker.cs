using System.Text.Json;
using BelreLia.Core.Serialization;
using BelreLia.Services.Http;

namespace BelreLia.Core.AppUpdate;

/// <summary>
/// 启动时的版本检查：拉取发布列表，挑出本平台最新的一条，与当前版本比较后给出更新提示。
/// </summary>
public sealed class AppUpdateChecker
{
    /// <summary>
    /// Release list, relative to Auth:ApiBaseUrl. The answer is an AppReleaseListDto: entries for
    /// every platform under "items" (or "result.items"); the platform is picked here.
    /// </summary>
    public const string ReleaseListPath = "api/app/app-release";

    private readonly ApiClient _client;
    private readonly IAppVersionProvider _versionProvider;

    public AppUpdateChecker(ApiClient client, IAppVersionProvider versionProvider)
    {
        _client = client;
        _versionProvider = versionProvider;
    }

    /// <summary>
    /// Null when the app is up to date, when the list can't be read (non-success status, empty or
    /// malformed body), or when no entry for this platform has a readable version. Network
    /// failures and cancellation still throw from ApiClient.
    /// </summary>
    public async Task<AppUpdateNotice?> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!TryParseVersion(_versionProvider.CurrentVersion, out var current))
        {
            return null;
        }

        var json = await _client.GetStringAsync(ReleaseListPath, cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        AppReleaseListDto? list;
        try
        {
            list = JsonSerializer.Deserialize(json, BelreLiaJsonContext.Default.AppReleaseListDto);
        }
        catch (JsonException)
        {
            return null;
        }

        var release = PickNewest(list?.ResolveItems() ?? [], _versionProvider.Platform, out var target);
        if (release is null || target <= current)
        {
            return null;
        }

        // Required only when the current version is below the newest entry's minimum; a missing
        // or unreadable minimum makes the update optional.
        var required = TryParseVersion(release.MinVersion, out var minimum) && current < minimum;

        return new AppUpdateNotice
        {
            Severity = required ? AppUpdateSeverity.Required : AppUpdateSeverity.Optional,
            CurrentVersion = _versionProvider.CurrentVersion,
            TargetVersion = release.LatestVersion!.Trim(),
            DownloadUrl = string.IsNullOrWhiteSpace(release.DownloadUrl) ? null : release.DownloadUrl.Trim(),
            ReleaseNotes = string.IsNullOrWhiteSpace(release.ReleaseNotes) ? null : release.ReleaseNotes,
        };
    }

    /// <summary>
    /// Entries of other platforms and entries whose latestVersion does not parse are skipped. On
    /// equal versions the first entry wins.
    /// </summary>
    private static AppReleaseItemDto? PickNewest(List<AppReleaseItemDto> items, string platform, out Version newest)
    {
        AppReleaseItemDto? picked = null;
        newest = new Version(0, 0, 0, 0);
        foreach (var item in items)
        {
            if (!string.Equals(item.Platform?.Trim(), platform.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!TryParseVersion(item.LatestVersion, out var version))
            {
                continue;
            }

            if (picked is null || version > newest)
            {
                picked = item;
                newest = version;
            }
        }

        return picked;
    }

    /// <summary>
    /// Accepts an optional leading "v" and ignores any suffix after '-', '+' or a space, so
    /// "v1.4.2-beta+5" reads as 1.4.2. Missing parts count as 0, so "1.4" equals "1.4.0.0"
    /// (System.Version alone would rank 1.4 below 1.4.0).
    /// </summary>
    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var value = text.Trim();
        if (value.StartsWith('v') || value.StartsWith('V'))
        {
            value = value[1..];
        }

        var end = value.IndexOfAny(['-', '+', ' ']);
        if (end >= 0)
        {
            value = value[..end];
        }

        // Version.TryParse needs at least two parts, so a bare major number gets ".0".
        if (!value.Contains('.'))
        {
            value += ".0";
        }

        if (!Version.TryParse(value, out var parsed))
        {
            return false;
        }

        version = new Version(
            parsed.Major,
            parsed.Minor,
            Math.Max(0, parsed.Build),
            Math.Max(0, parsed.Revision));
        return true;
    }
}
