namespace BelreLia.Core.AppUpdate;

/// <summary>
/// 本机客户端的平台标识与当前版本，更新检查据此挑选发布条目。
/// </summary>
public interface IAppVersionProvider
{
    /// <summary>
    /// Compared, ignoring case, with the platform field of each release entry, e.g. "windows".
    /// </summary>
    string Platform { get; }

    /// <summary>
    /// Dotted version such as "1.4.2"; it is also shown to the user in the update dialog.
    /// </summary>
    string CurrentVersion { get; }
}
