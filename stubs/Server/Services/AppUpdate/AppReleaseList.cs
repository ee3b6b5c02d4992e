// Stand-in for the backend's app release list, read by the app's update check (AppUpdateChecker,
// GET api/app/app-release). It starts with one release per platform the desktop start reports
// ("windows"), at the app's own version, so no update is offered until an admin route or a test
// adds a newer one.
using System.Reflection;

namespace BelreLia.StandIn.Server.Services.AppUpdate;

/// <summary>One entry of {"items":[...]}.</summary>
public sealed record AppRelease(string Platform, string LatestVersion, string? MinVersion = null, string? DownloadUrl = null, string? ReleaseNotes = null);

public sealed class AppReleaseList
{
    private readonly List<AppRelease> _items = [];

    public AppReleaseList()
    {
        _items.Add(new AppRelease("windows", CurrentAppVersion, CurrentAppVersion, null, "当前版本"));
    }

    /// <summary>
    /// The version the desktop app reports (AssemblyAppVersionProvider: the informational version
    /// without its "+commit" part). The app and this server take it from the same build settings
    /// (Directory.Build.props, else the SDK's 1.0.0), so this server's own version is the app's.
    /// </summary>
    public static string CurrentAppVersion { get; } = ReadVersion(typeof(AppReleaseList).Assembly);

    public IReadOnlyList<AppRelease> Items
    {
        get { lock (_items) return _items.ToList(); }
    }

    public AppRelease Add(AppRelease release)
    {
        if (string.IsNullOrWhiteSpace(release.Platform) || string.IsNullOrWhiteSpace(release.LatestVersion))
        {
            throw new ArgumentException("A release needs a platform and a latestVersion.");
        }

        release = release with { Platform = release.Platform.Trim(), LatestVersion = release.LatestVersion.Trim() };
        lock (_items) _items.Add(release);
        return release;
    }

    private static string ReadVersion(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            return (plus >= 0 ? informational[..plus] : informational).Trim();
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
