/*
 * Gates an export or developer-package action on document validation: a passing result lets it
 * continue with a status note, while errors are summarized into a confirm dialog whose answer
 * decides whether the caller proceeds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using BelreLia.Controls;
using BelreLia.Core.Validation;
using BelreLia.ViewModels;

namespace BelreLia.Views;

/// <summary>
/// 导出 / 开包前的验证确认流程：通过主窗口 VM 跑验证，
/// 发现「错误」时弹出确认框（展示前几条问题，其余提示到「工具 → 验证文档」查看），由用户决定
/// 是修完再来、还是继续这次导出 / 开包。
/// </summary>
internal static class OutputWorkflow
{
    /// <summary>
    /// 验证这次导出 / 开包是否可以继续。
    /// <para>
    /// 验证通过（含仅有警告）→ 返回 <c>true</c>（警告数量写进状态栏）；
    /// 有错误 → 弹确认框，用户选「仍导出」返回 <c>true</c> / 取消返回 <c>false</c>。
    /// </para>
    /// </summary>
    /// <param name="anchor">弹对话框用的可视元素。</param>
    /// <param name="vm">主窗口 VM（跑验证、写状态栏）。</param>
    /// <param name="action">动作描述，用于弹框文案："导出" / "开发者包"。</param>
    public static async Task<bool> ConfirmValidationAsync(global::Avalonia.Visual? anchor, MainViewModel? vm, string action)
    {
        // Without a view model there is nothing to validate, so the action proceeds unchecked.
        if (vm == null)
            return true;

        var result = vm.RunValidation();
        if (result.IsValid)
        {
            vm.StatusText = result.WarningCount > 0
                ? $"验证通过（{result.WarningCount} 个警告），继续{action}"
                : $"验证通过，继续{action}";
            return true;
        }

        var errors = result.Issues.Where(i => i.Severity == ValidationSeverity.Error).ToList();
        var top = string.Join("\n", errors.Take(5).Select(i => $"• {i.Message}"));
        // For example, with 8 errors five are listed above and this line points to the remaining
        // 3.
        var more = errors.Count > 5 ? $"\n• …其余 {errors.Count - 5} 条见「工具 → 验证文档」" : string.Empty;
        var body = $"发现 {result.ErrorCount} 个错误、{result.WarningCount} 个警告：\n\n{top}{more}\n\n是否仍要{action}？";

        var host = DialogHost.Resolve(anchor);
        // If no dialog host can be found the user cannot be asked, so the action proceeds despite
        // the errors.
        if (host == null)
            return true;

        var dialog = new ConfirmDialogControl(action + "前验证未通过", body, "仍要" + action, null);
        var choice = await dialog.ShowAsync(host);
        // Only the SaveAndDelete result continues; any other result is treated as a cancel.
        if (choice == Models.ConfirmResult.SaveAndDelete)
        {
            // （解引用是安全的：首行已确保 vm != null。）
            vm.StatusText = "验证未通过：" + result.Summary + "，仍继续" + action;
            return true;
        }

        vm.StatusText = "验证未通过：" + result.Summary + "，已取消" + action;
        return false;
    }
}
