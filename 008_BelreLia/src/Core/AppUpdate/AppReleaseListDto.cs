/*
 * Holds a release-list response whose entries may arrive at top level or nested under result.
 */
using System.Text.Json.Serialization;

namespace BelreLia.Core.AppUpdate;

/// <summary>
/// 发布列表响应，解析时兼容 items 直接返回和包装在 result.items 里两种形态。
/// </summary>
internal sealed class AppReleaseListDto
{
    [JsonPropertyName("items")] public List<AppReleaseItemDto>? Items { get; set; }
    [JsonPropertyName("result")] public AppReleaseListDto? Result { get; set; }

    /// <summary>
    /// Top-level items win over nested ones, and when neither level has items the result is an
    /// empty list rather than null.
    /// </summary>
    public List<AppReleaseItemDto> ResolveItems() => Items ?? Result?.Items ?? [];
}
