/*
 * Resolves the label document and template services from the service locator each time they are
 * read. It exposes separate availability flags and turns exceptions into user-facing text.
 */
using BelreLia.Hosting;
using Labeling.Documents;
using Labeling.Templates;

namespace BelreLia.Core.Integration;

/// <summary>
/// 标签库接入：文档存取与模板库解析自 <c>ServiceLocator</c>。
/// </summary>
public static class LabelLibraryIntegration
{
    /// <summary>解析自 <c>ServiceLocator</c>；未注册时为 null。</summary>
    public static ILabelDocumentAppService? Labels => ServiceLocator.TryGetService<ILabelDocumentAppService>();

    /// <summary>解析自 <c>ServiceLocator</c>；未注册时为 null。</summary>
    public static ILabelTemplateAppService? Templates => ServiceLocator.TryGetService<ILabelTemplateAppService>();

    /// <summary>
    /// This flag checks only the document service; the template library has its own flag.
    /// </summary>
    public static bool IsAvailable => Labels != null;

    public static bool IsTemplateLibraryAvailable => Templates != null;

    public static string Describe(Exception ex) => UserFacingError.Describe(ex);
}
