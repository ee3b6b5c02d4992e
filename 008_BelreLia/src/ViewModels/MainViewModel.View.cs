/*
 * Turns designer edits to page setup and to element order into undoable commands run through
 * UndoStack, clamping page metrics before any command sees them.
 */
using BelreLia.Commands;
using BelreLia.Models;

namespace BelreLia.ViewModels;

/// <summary>
/// 设计器视图调用的页面设置与图层顺序提交（均可撤销）。
/// </summary>
public partial class MainViewModel
{
    /// <summary>
    /// 应用页面设置：名称只改这一页；尺寸、圆角与网格在 ApplyToAllPages 时改当前标签的所有页。
    /// 数值限制在 MinPageMm–MaxPageMm、MaxCornerRadiusMm、MaxGridMm 之内。
    /// </summary>
    public void ApplyPageSetup(PageTemplate template, PageSetupRequest setup)
    {
        var width = Math.Clamp(setup.WidthMm, MinPageMm, MaxPageMm);
        var height = Math.Clamp(setup.HeightMm, MinPageMm, MaxPageMm);
        var corner = Math.Clamp(setup.CornerRadiusMm, 0, MaxCornerRadiusMm);
        var grid = Math.Clamp(setup.GridSpacingMm, 0, MaxGridMm);
        // When there is no active document or it does not contain the template, only the template
        // is changed, even with ApplyToAllPages set.
        var targets = setup.ApplyToAllPages && ActiveDocument is { } doc && doc.PageTemplates.Contains(template)
            ? doc.PageTemplates.ToList()
            : new List<PageTemplate> { template };
        // One command per page, each touching only its own page, so together they undo as one step.
        var commands = targets.Select(t => (IUndoableCommand)new PageSetupCommand(new[] { t }, t,
            new PageSetupState(
                ReferenceEquals(t, template) && !string.IsNullOrWhiteSpace(setup.Name) ? setup.Name.Trim() : t.Name,
                width, height, corner, grid))).ToArray();
        UndoStack.Execute(new CompositeCommand(commands));
        RaisePageMetricsChanged();
        // Incremented rather than set, so each applied setup yields a new value even when the
        // settings repeat.
        FitRequest++;
    }

    /// <summary>元素列表拖动排序结束：列表已是新顺序，这里只把 before → 当前顺序记入撤销栈。</summary>
    public void CommitElementReorder(List<ElementBase> before)
    {
        var after = Elements.ToList();
        // A drag that ends where it began records no undo step.
        if (before.SequenceEqual(after)) return;
        UndoStack.Execute(new ReorderElementsCommand(Elements, before, after));
    }
}
