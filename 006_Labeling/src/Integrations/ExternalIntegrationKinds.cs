/*
 * Defines the two source kinds and maps any input string onto exactly one of them.
 */
using System;

namespace Labeling.Integrations;

/// <summary>外接配置来源类型（与 <see cref="ExternalIntegrationDto.Kind" /> 配套）。</summary>
public static class ExternalIntegrationKinds
{
    /// <summary>HTTP 接口（默认）</summary>
    public const string Api = "api";

    /// <summary>数据库直连</summary>
    public const string Database = "database";

    /// <summary>
    /// Trims before comparing and ignores case, so " Database " is true; null yields false.
    /// </summary>
    public static bool IsDatabase(string? kind) =>
        string.Equals(kind?.Trim(), Database, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Anything not recognised as database, including null, empty or misspelled values, becomes
    /// api.
    /// </summary>
    public static string Normalize(string? kind) => IsDatabase(kind) ? Database : Api;
}
