/*
 * Carries a direct SQL query request and its normalized result. The input names a database type, a
 * connection string and a parameterized SELECT, plus an optional key column, cursor, row cap and
 * timeout. The result returns each row as a column-to-string dictionary, together with the column
 * names and the driver used. DatabaseTypes holds the lowercase type names.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Labeling.Integrations;

/// <summary>
/// 直连数据库查询入参。ConnectionString 由调用方提供（设计器弹窗输入），
/// 或来自配置文档 <see cref="CreateExternalIntegrationDto.ConnectionString" />。
/// </summary>
public class QueryDatabaseInput
{
    /// <summary>sqlserver / mysql / postgresql / sqlite / oracle</summary>
    [Required]
    public string DbType { get; set; } = default!;

    /// <summary>连接串。</summary>
    [Required]
    [StringLength(ExternalIntegrationConsts.MaxConnectionStringLength)]
    public string ConnectionString { get; set; } = default!;

    /// <summary>只读 SELECT 语句。参数以 {name} 占位（不区分大小写），由服务端绑定防注入。</summary>
    [Required]
    [StringLength(ExternalIntegrationConsts.MaxSqlLength)]
    public string Sql { get; set; } = default!;

    /// <summary>行唯一标识列名。供「拉取新数据」按 id &gt; lastCursor 增量过滤。</summary>
    [StringLength(ExternalIntegrationConsts.MaxKeyFieldLength)]
    public string? KeyField { get; set; }

    /// <summary>上次拉取到的最后一条记录的唯一标识值（可选，空 = 从头）。</summary>
    public string? Cursor { get; set; }

    /// <summary>最多返回的行数，默认 200。</summary>
    public int Limit { get; set; } = ExternalIntegrationConsts.DefaultMaxRows;

    /// <summary>超时秒数，默认 30。</summary>
    public int TimeoutSeconds { get; set; } = 30;
}

/// <summary>数据库查询结果——规范化后的记录（值统一字符串）。</summary>
public class DatabaseQueryResultDto
{
    /// <summary>
    /// Computed from Records on every read, so it always matches the list; an empty Records gives
    /// 0.
    /// </summary>
    public int Count => Records.Count;

    /// <summary>全部记录，每行一个 字段名 → 字符串值 字典。</summary>
    public List<Dictionary<string, string>> Records { get; set; } = [];

    /// <summary>记录中出现过的全部列名（便于前端表格渲染）。</summary>
    public List<string> Fields { get; set; } = [];

    /// <summary>实际走的驱动，便于调试。</summary>
    public string? Provider { get; set; }
}

/// <summary>支持的数据库类型常量（小写，全平台统一）。</summary>
public static class DatabaseTypes
{
    /// <summary>
    /// All five names are lowercase single words with no separators.
    /// </summary>
    public const string SqlServer = "sqlserver";
    public const string MySql = "mysql";
    public const string PostgreSql = "postgresql";
    public const string Sqlite = "sqlite";
    public const string Oracle = "oracle";
    /// <summary>
    /// Holds the five constants in declaration order. Being readonly fixes the array reference, but
    /// any caller can still overwrite its elements.
    /// </summary>
    public static readonly string[] Known = [SqlServer, MySql, PostgreSql, Sqlite, Oracle];
}
