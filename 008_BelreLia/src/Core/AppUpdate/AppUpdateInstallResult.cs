namespace BelreLia.Core.AppUpdate;

/// <summary>
/// 安装结果：成功，或带给用户看的失败原因。
/// </summary>
public sealed class AppUpdateInstallResult
{
    private AppUpdateInstallResult(bool ok, string? error)
    {
        Ok = ok;
        Error = error;
    }

    public bool Ok { get; }

    /// <summary>
    /// Null on success.
    /// </summary>
    public string? Error { get; }

    public static AppUpdateInstallResult Success() => new(true, null);

    public static AppUpdateInstallResult Fail(string error) => new(false, error);
}
