namespace BelreLia.Core.AppUpdate;

/// <summary>
/// 平台的应用内更新安装器：下载并交给外置更新器完成替换。
/// </summary>
public interface IAppUpdateInstaller
{
    /// <summary>
    /// True when InstallAsync needs the release's download URL. The update dialog offers the
    /// install button without a URL only for installers that answer false.
    /// </summary>
    bool RequiresDownloadUrl { get; }

    /// <summary>
    /// Progress is reported from 0 to 1. Failures come back as a failed result with a
    /// user-facing message rather than as exceptions.
    /// </summary>
    Task<AppUpdateInstallResult> InstallAsync(
        string packageUrl,
        IProgress<double>? progress,
        CancellationToken cancellationToken = default);
}
