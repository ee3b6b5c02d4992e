/*
 * Holds the bindable state of the main view model: where card data comes from (inline JSON, an
 * HTTP request or a database query), validation and dirty flags, canvas display options, and
 * export and print choices. The CommunityToolkit source generator implements each
 * [ObservableProperty] partial property and raises change notifications, so bound views update
 * when a value is set. No logic runs here. The values are plain state with their defaults.
 */
using System.Text.Json;
using Avalonia.Threading;
using BelreLia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Volo.Abp.DependencyInjection;

namespace BelreLia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// This flag and the external-API flag below are separate booleans, and both start false.
    /// </summary>
    [ObservableProperty]
    public partial bool IsCardDataDatabaseMode { get; set; }

    [ObservableProperty]
    public partial bool IsCardDataExternalApiMode { get; set; }

    /// <summary>
    /// This is a raw string literal. The whitespace before the closing quotes is stripped from
    /// every line, so the sample JSON starts at column zero.
    /// </summary>
    [ObservableProperty]
    public partial string CardDataJson { get; set; } = """
    {
      "品名": "示例·快递标签",
      "单号": "SF8888888888",
      "发件人": "上海市浦东新区张江路 100 号",
      "收件人": "北京市朝阳区建国路 88 号",
      "备注": "轻拿轻放"
    }
    """;

    [ObservableProperty]
    public partial string CardDataJsonHint { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string VariableFilter { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string VariableStatus { get; set; } = string.Empty;

    /// <summary>
    /// This is the external request's parameters as JSON text. The defaults ask for page 1 with 10
    /// items.
    /// </summary>
    [ObservableProperty]
    public partial string VariableParameters { get; set; } = """
    {
      "pageNumber": 1,
      "pageSize": 10
    }
    """;

    [ObservableProperty]
    public partial string VariableRequestUrl { get; set; } = string.Empty;

    /// <summary>
    /// The method is stored as free text, so any method name can be typed in.
    /// </summary>
    [ObservableProperty]
    public partial string VariableRequestMethod { get; set; } = "POST";

    /// <summary>
    /// One "Key: Value" line per header. The JSON content type matches the JSON text held in
    /// VariableParameters.
    /// </summary>
    [ObservableProperty]
    public partial string VariableRequestHeaders { get; set; } = "Content-Type: application/json";

    /// <summary>
    /// The default path is the single segment "items".
    /// </summary>
    [ObservableProperty]
    public partial string VariableDataPath { get; set; } = "items";

    [ObservableProperty]
    public partial string DbQueryTypeName { get; set; } = "SQL Server";

    [ObservableProperty]
    public partial string DbQueryConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// T-SQL syntax (square-bracketed names, WITH(NOLOCK), ISNULL) ties this default to the
    /// "SQL Server" type above. The @-named parameter must be given a value when the query runs.
    /// </summary>
    [ObservableProperty]
    public partial string DbQuerySql { get; set; } = """
    SELECT T.BarCode,T4.GoodsTitle As ScodeName,T2.Name As ZcodeName,QuantityCurr As Quantity,T.ProductionDate,t3.*
    FROM [QualemexTaskDB].[dbo].[tb_PackageRecord] As T
    LEFT JOIN tb_TraceCode As T3 WITH(NOLOCK) ON T3.Zcode=T.content
    LEFT JOIN tb_Batch As T2 WITH(NOLOCK) ON T2.Code=T.BatchCode
    LEFT JOIN tb_Goods As T4 WITH(NOLOCK) ON T4.Code=T3.ScodeCode
    WHERE T.TenantId='00000000-0000-0000-0000-000000000000' AND T.RecordType=1 AND T.Status=2
      And ISNULL(T.IsGuaranteeContainer,0)<>1 AND T.BarCode =@薄肉片可罐装分垛码
    order by T.ProductionDate desc
    """;

    [ObservableProperty]
    public partial string DbQueryName { get; set; } = "QualemexTaskDB";

    /// <summary>
    /// The limit is kept as text, not a number, so it can hold whatever is typed into a bound text
    /// box.
    /// </summary>
    [ObservableProperty]
    public partial string DbQueryLimit { get; set; } = "1000";

    [ObservableProperty]
    public partial string DbQueryStatus { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ValidationSummary { get; set; } = string.Empty;

    /// <summary>
    /// IsValid starts true while ValidationSummary starts empty, so a fresh model reports no
    /// errors.
    /// </summary>
    [ObservableProperty]
    public partial bool IsValid { get; set; } = true;

    [ObservableProperty]
    public partial bool IsDirty { get; set; }



    /// <summary>
    /// The generated setter only notifies when the new value differs from the old one. Assigning
    /// the same number twice raises a single change.
    /// </summary>
    [ObservableProperty]
    public partial int FitRequest { get; set; }

    /// <summary>
    /// Immersive preview: hide the app bar and the side panes, leaving only
    /// the bare design.
    /// </summary>
    [ObservableProperty]
    public partial bool IsPreviewMode { get; set; }

    [ObservableProperty]
    public partial bool IsRulerVisible { get; set; }

    [ObservableProperty]
    public partial bool IsSnapEnabled { get; set; }

    /// <summary>
    /// The canvas content size in pixels starts at zero until it is set.
    /// </summary>
    [ObservableProperty]
    public partial double CanvasContentWidthPx { get; set; }

    [ObservableProperty]
    public partial double CanvasContentHeightPx { get; set; }

    /// <summary>
    /// The export and paper indices start at 0, which is the first entry of whatever list they
    /// index.
    /// </summary>
    [ObservableProperty]
    public partial int LastExportFormatIndex { get; set; }

    [ObservableProperty]
    public partial int LastExportDpiIndex { get; set; }

    [ObservableProperty]
    public partial bool LastExportDpiIsPrinter { get; set; }

    [ObservableProperty]
    public partial int PrintPaperIndex { get; set; }

    [ObservableProperty]
    public partial bool PrintAutoArrange { get; set; }

    /// <summary>
    /// PrintRows and PrintColumns default to 1, unlike the other integers here, which start at 0.
    /// This gives a one-by-one grid.
    /// </summary>
    [ObservableProperty]
    public partial int PrintRows { get; set; } = 1;

    [ObservableProperty]
    public partial int PrintColumns { get; set; } = 1;
}
