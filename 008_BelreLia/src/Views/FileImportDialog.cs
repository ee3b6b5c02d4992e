using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using BelreLia.Core.Integration;
using BelreLia.ViewModels;

namespace BelreLia.Views;

/// <summary>
/// 从文件导入数据：选一个 CSV / TXT / JSON / Excel 文件，导入为当前数据源；结果写在 VariableStatus。
/// </summary>
public class FileImportDialog
{
    private readonly MainViewModel _vm;

    public FileImportDialog(MainViewModel vm) => _vm = vm;

    /// <summary>Returns once the file is imported or the pick is cancelled.</summary>
    public async Task ShowAsync(TopLevel? host)
    {
        if (host is null) return;
        var picked = await StorageFilePicker.PickSingleAsync(host, new FilePickRequest(
            "从文件导入", new[] { "*.csv", "*.txt", "*.json", "*.xlsx" }));
        if (picked is null) return;
        var bytes = await PlatformFilePicker.ReadAsync(picked);
        if (bytes is null) { _vm.VariableStatus = "读取文件失败：" + picked.Name; return; }
        var name = Path.GetFileNameWithoutExtension(picked.Name);
        if (Path.GetExtension(picked.Name).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            _vm.ImportVariablesFromXlsx(name, bytes);
        else
            // A leading BOM is trimmed so the first field name comes out clean.
            _vm.ImportVariablesFromText(name, Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
    }
}
