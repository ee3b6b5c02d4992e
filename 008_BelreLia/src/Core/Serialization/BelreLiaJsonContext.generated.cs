#pragma warning disable
#nullable enable

namespace BelreLia.Core.Serialization
{
    using global::BelreLia.Core.AppUpdate;
    using global::BelreLia.Core.Persistence;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Source-generated JSON serialization context for BelreLia types.
    /// This eliminates reflection-based serialization for faster startup.
    /// </summary>
    [JsonSourceGenerationOptions(
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(global::BelreLia.Core.Persistence.DocumentFile))]
    [JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, long>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    [JsonSerializable(typeof(global::BelreLia.Core.AppUpdate.AppReleaseListDto))]
    internal partial class BelreLiaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    }
}
#nullable restore
#pragma warning restore
