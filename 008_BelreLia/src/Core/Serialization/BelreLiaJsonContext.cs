using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelreLia.Core.AppUpdate;
using BelreLia.Core.Persistence;

namespace BelreLia.Core.Serialization;

/// <summary>
/// System.Text.Json 源生成上下文.用于业务序列化场景下的类型枚举.
/// 
/// 设计意图:业务代码通过 BelreLiaJsonContext.Default 获取
/// 编译期生成的 JsonTypeInfo,避免运行时反射序列化.
/// 
/// 选项默认:ignore null + 缩进输出.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = true)]
[JsonSerializable(typeof(DocumentFile))]
[JsonSerializable(typeof(Dictionary<string, long>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(AppReleaseListDto))]
internal partial class BelreLiaJsonContext : JsonSerializerContext
{
}
