/*
 * Data shape for one release-list entry, bound to camelCase JSON names; every field is nullable,
 * so a missing key leaves its property null.
 */
using System.Text.Json.Serialization;

namespace BelreLia.Core.AppUpdate;

/// <summary>
/// 发布列表条目：平台、最新版本、最低版本、下载地址与发布说明。
/// </summary>
internal sealed class AppReleaseItemDto
{
    [JsonPropertyName("platform")] public string? Platform { get; set; }
    [JsonPropertyName("latestVersion")] public string? LatestVersion { get; set; }
    [JsonPropertyName("minVersion")] public string? MinVersion { get; set; }
    [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; set; }
    [JsonPropertyName("releaseNotes")] public string? ReleaseNotes { get; set; }

}
