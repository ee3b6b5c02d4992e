/*
 * Chosen by AppUpdateChecker: Required only when the current version is below the newest entry's
 * readable minimum.
 */
namespace BelreLia.Core.AppUpdate;

/// <summary>
/// 更新级别：可选更新可以稍后再说；必要更新（当前版本低于最低版本）不可关闭。
/// </summary>
public enum AppUpdateSeverity
{
    Optional,
    Required,
}
