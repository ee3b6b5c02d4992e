using Volo.Abp.DynamicProxy;
using Volo.Abp.Reflection;

namespace Labeling.Integrations;

/// <summary>
/// 外部数据对接模块的领域常量（共享给 Application.Contracts 和 EF Core）。
/// </summary>
public static class ExternalIntegrationConsts
{
    /// <summary>
    /// 对接名称最大长度。
    /// </summary>
    public const int MaxNameLength = 128;

    /// <summary>
    /// 对接类型最大长度。
    /// </summary>
    public const int MaxSystemTypeLength = 64;

    /// <summary>
    /// 标签分类名称最大长度。
    /// </summary>
    public const int MaxLabelNameLength = 128;

    /// <summary>
    /// 接口地址最大长度。
    /// </summary>
    public const int MaxUrlLength = 1024;

    /// <summary>
    /// HTTP 请求方法最大长度。
    /// </summary>
    public const int MaxHttpMethodLength = 16;

    /// <summary>
    /// 请求内容类型最大长度。
    /// </summary>
    public const int MaxContentTypeLength = 128;

    /// <summary>
    /// 扩展请求头 JSON 最大长度。
    /// </summary>
    public const int MaxHeadersLength = 2048;

    /// <summary>
    /// POST 请求体模板最大长度。
    /// </summary>
    public const int MaxBodyTemplateLength = 8192;

    /// <summary>
    /// 接口参数 JSON 最大长度。
    /// </summary>
    public const int MaxParametersJsonLength = 2048;

    /// <summary>
    /// 数据列表节点路径最大长度。
    /// </summary>
    public const int MaxDataPathLength = 256;

    /// <summary>
    /// 字段映射 JSON 最大长度。
    /// </summary>
    public const int MaxFieldMappingsLength = 4096;

    /// <summary>
    /// 备注最大长度。
    /// </summary>
    public const int MaxRemarkLength = 512;

    /// <summary>
    /// 上次错误信息最大长度。
    /// </summary>
    public const int MaxLastErrorMessageLength = 1024;

    /// <summary>
    /// 来源形态（Http/Sql）最大长度。
    /// </summary>
    public const int MaxKindLength = 16;

    /// <summary>
    /// 数据库类型（SqlServer/MySql）最大长度。
    /// </summary>
    public const int MaxDbTypeLength = 16;

    /// <summary>
    /// 数据库连接字符串最大长度。
    /// </summary>
    public const int MaxConnectionStringLength = 2048;

    /// <summary>
    /// 数据库凭据密文最大长度（EF 存储列容量）。
    /// </summary>
    public const int MaxConnectionStringCipherLength = 8192;

    /// <summary>
    /// SQL 文本最大长度（只允许受控 SELECT，仍给大文本上限避免 DoS）。
    /// </summary>
    public const int MaxSqlLength = 20000;

    /// <summary>
    /// 扁平查询默认最大行数。
    /// </summary>
    public const int DefaultMaxRows = 200;

    /// <summary>
    /// 扁平查询硬上限（防止一次取出海量行）。
    /// </summary>
    public const int MaxMaxRows = 1000;

    /// <summary>
    /// 主键字段名最大长度。
    /// </summary>
    public const int MaxKeyFieldLength = 128;

    /// <summary>
    /// 游标参数名最大长度。
    /// </summary>
    public const int MaxCursorParamLength = 64;

    /// <summary>
    /// NextCursor 点表达式路径最大长度。
    /// </summary>
    public const int MaxNextCursorPathLength = 256;
}
