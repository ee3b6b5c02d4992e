using System;
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;

namespace Labeling.Integrations;

/// <summary>
/// Read model. It never carries the connection string, only HasConnectionString and a masked
/// preview.
/// </summary>
public class ExternalIntegrationDto : AuditedEntityDto<Guid>
{
    public string Name { get; set; } = default!;

    /// <summary>来源类型：api（HTTP）| database（直连 SQL 库）</summary>
    public string Kind { get; set; } = ExternalIntegrationKinds.Api;

    /// <summary>数据库类型（kind=database 时有效）</summary>
    public string? DbType { get; set; }

    /// <summary>数据库 SELECT（kind=database 时有效）。只回显语句，不回显连接串。</summary>
    public string? Sql { get; set; }

    /// <summary>
    /// 行唯一标识列名。
    /// 供「拉取新数据」按 id &gt; lastCursor 增量过滤。
    /// </summary>
    public string? KeyField { get; set; }

    /// <summary>API 翻页：游标参数名（与 NextCursorPath 成对出现）。</summary>
    public string? CursorParam { get; set; }

    /// <summary>API 翻页：响应体里"下一页游标"的路径，如 "$.paging.offset"。</summary>
    public string? NextCursorPath { get; set; }

    /// <summary>便捷属性：是否支持增量拉取（API 需 KeyField 与 CursorParam，Database 需 KeyField）。</summary>
    public bool SupportsPaging =>
        !ExternalIntegrationKinds.IsDatabase(Kind)
            ? !string.IsNullOrWhiteSpace(KeyField) && !string.IsNullOrWhiteSpace(CursorParam)
            : !string.IsNullOrWhiteSpace(KeyField);

    /// <summary>便捷属性：是否已保存连接串。</summary>
    public bool HasConnectionString { get; set; }

    /// <summary>便捷属性：连接串的脱敏预览，防泄漏。</summary>
    public string? ConnectionStringPreview { get; set; }

    /// <summary>
    /// These are non-null on read, though optional when creating.
    /// </summary>
    public string SystemType { get; set; } = default!;
    public string LabelCategory { get; set; } = default!;
    public string LabelName { get; set; } = default!;

    public string? BaseUrl { get; set; }
    public string? Path { get; set; }
    public string HttpMethod { get; set; } = "GET";
    public string? ContentType { get; set; }
    /// <summary>多行文本：每行一条 `Key: Value`。</summary>
    public string? HeadersText { get; set; }
    /// <summary>JSON body 模板，支持 {key} 占位。</summary>
    public string? RequestBodyTemplate { get; set; }
    public string? ParametersJson { get; set; }
    public string? DataPath { get; set; }
    public string? FieldMappings { get; set; }
    /// <summary>
    /// The default of 200 rows and 30 seconds matches QueryDatabaseInput.
    /// </summary>
    public int MaxRows { get; set; } = 200;
    public int TimeoutSeconds { get; set; } = 30;

    public DateTime? LastFetchedAt { get; set; }
    public string? LastErrorMessage { get; set; }
    public string? Remark { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// 完整请求路径的便捷属性（便于前端展示）。
    /// 实现：api 模式为 HttpMethod + BaseUrl + Path；database 模式为数据库类型。
    /// </summary>
    public string FullAddress
    {
        // Uses IsDatabase, so any unknown Kind renders as an HTTP address.
        get
        {
            if (!ExternalIntegrationKinds.IsDatabase(Kind))
            {
                // Null parts concatenate as empty, and no separator is added between BaseUrl and
                // Path. For example, "host:8080" and "/orders" give "GET host:8080/orders", and
                // with both null the result is just "GET".
                return (HttpMethod + " " + BaseUrl + Path).Trim();
            }

            // A null DbType shows as "database 数据库", and "mysql" shows as "mysql 数据库".
            return (DbType ?? "database") + " 数据库";
        }
    }
}

/// <summary>
/// Holds the fields for both kinds together. Only those for the chosen Kind apply.
/// </summary>
public class CreateExternalIntegrationDto
{
    [Required]
    [StringLength(ExternalIntegrationConsts.MaxNameLength)]
    public string Name { get; set; } = default!;

    /// <summary>
    /// `api` = 走 HTTP（默认）；`database` = 直连数据库（SELECT）。
    /// </summary>
    [StringLength(ExternalIntegrationConsts.MaxKindLength)]
    public string Kind { get; set; } = ExternalIntegrationKinds.Api;

    /// <summary>
    /// kind=database 时使用。sqlserver / mysql / postgresql / sqlite / oracle。
    /// </summary>
    [StringLength(ExternalIntegrationConsts.MaxDbTypeLength)]
    public string? DbType { get; set; }

    /// <summary>
    /// 数据库连接串（kind=database 时使用）。
    /// 示例：
    ///   SQL Server：Server=localhost;Database=Orders;User Id=sa;Password=***;Encrypt=True
    ///   MySQL：Server=127.0.0.1;Database=warehouse;Uid=root;Pwd=***
    ///   PostgreSQL：Host=db;Database=erp;Username=postgres;Password=***
    /// 非 database 类型时忽略。
    /// </summary>
    [StringLength(ExternalIntegrationConsts.MaxConnectionStringLength)]
    public string? ConnectionString { get; set; }

    /// <summary>
    /// 只读 SELECT 语句（仅 database）。参数以 {name} 占位（不区分大小写），由服务端绑定防注入。
    /// </summary>
    [StringLength(ExternalIntegrationConsts.MaxSqlLength)]
    public string? Sql { get; set; }

    /// <summary>
    /// 行唯一标识列名。供"拉取新数据"按 <c>唯一标识 &gt; lastCursor</c> 过滤。
    /// </summary>
    [StringLength(ExternalIntegrationConsts.MaxKeyFieldLength)]
    public string? KeyField { get; set; }

    /// <summary>
    /// API 翻页用的书签参数名。如 offset / cursor / after_id。
    /// </summary>
    [StringLength(ExternalIntegrationConsts.MaxCursorParamLength)]
    public string? CursorParam { get; set; }

    /// <summary>
    /// 响应里的下一页书签路径。
    /// 例：$.paging.offset 或 $.next.cursor.after
    /// </summary>
    [StringLength(ExternalIntegrationConsts.MaxNextCursorPathLength)]
    public string? NextCursorPath { get; set; }

    /// <summary>
    /// Optional here, but the read model exposes these as non-null strings.
    /// </summary>
    [StringLength(ExternalIntegrationConsts.MaxSystemTypeLength)]
    public string? SystemType { get; set; }

    [StringLength(128)]
    public string? LabelCategory { get; set; }

    [StringLength(ExternalIntegrationConsts.MaxLabelNameLength)]
    public string? LabelName { get; set; }

    /// <summary>
    /// StringLength accepts an empty string, so the "" default passes validation, for example for
    /// database-kind records.
    /// </summary>
    [StringLength(ExternalIntegrationConsts.MaxUrlLength)]
    public string BaseUrl { get; set; } = "";

    [StringLength(1024)]
    public string Path { get; set; } = "/";

    /// <summary>
    /// Any string up to 16 characters passes here. It defaults to GET.
    /// </summary>
    [StringLength(ExternalIntegrationConsts.MaxHttpMethodLength)]
    public string HttpMethod { get; set; } = "GET";

    /// <summary>
    /// <c>json</c>（默认，body 里的占位会自动序列化：string 加引号 / number 裸值 / bool true|false / null null）
    /// | <c>form</c>（application/x-www-form-urlencoded，值按原样取）
    /// | 任意 MIME（渲染直通）。
    /// </summary>
    [StringLength(ExternalIntegrationConsts.MaxContentTypeLength)]
    public string? ContentType { get; set; }

    /// <summary>
    /// Holds one "Key: Value" pair per line, up to 2048 characters in total.
    /// </summary>
    [StringLength(ExternalIntegrationConsts.MaxHeadersLength)]
    public string? HeadersText { get; set; }

    [StringLength(ExternalIntegrationConsts.MaxBodyTemplateLength)]
    public string? RequestBodyTemplate { get; set; }

    [StringLength(ExternalIntegrationConsts.MaxParametersJsonLength)]
    public string? ParametersJson { get; set; }

    [StringLength(ExternalIntegrationConsts.MaxDataPathLength)]
    public string? DataPath { get; set; }

    [StringLength(ExternalIntegrationConsts.MaxFieldMappingsLength)]
    public string? FieldMappings { get; set; }

    /// <summary>
    /// Caps rows at 1-1000. QueryDatabaseInput.Limit carries no such attribute.
    /// </summary>
    [Range(1, 1000)]
    public int MaxRows { get; set; } = 200;

    /// <summary>
    /// Timeout is 1 to 600 seconds.
    /// </summary>
    [Range(1, 600)]
    public int TimeoutSeconds { get; set; } = 30;

    [StringLength(ExternalIntegrationConsts.MaxRemarkLength)]
    public string? Remark { get; set; }

    /// <summary>
    /// New integrations start active unless the caller disables them.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// 更新外接配置时使用——继承 Create，所有字段都可再设。
/// </summary>
public class UpdateExternalIntegrationDto : CreateExternalIntegrationDto;
