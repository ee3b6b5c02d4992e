using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Core.DataSource;
using BelreLia.Core.Integration;
using BelreLia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace BelreLia.Views;

public partial class DataPanelView : UserControl, IEscapeHost
{
    // ---- Shared open/save file helpers

    private static async Task ImportTextPickedAsync(MainViewModel vm, PickedFile picked)
    {
        var bytes = await PlatformFilePicker.ReadAsync(picked);
        if (bytes is null) { vm.VariableStatus = Loc.T("Msg:DataJsonImportReadFailed"); return; }
        // Decoding keeps a leading BOM as U+FEFF, so it is trimmed here; otherwise the first
        // header or value would start with it.
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        // On failure the importer's own status message is kept and prefixed, not replaced.
        if (!vm.ImportVariablesFromText(Path.GetFileNameWithoutExtension(picked.Name), text))
            vm.VariableStatus = "导入失败：" + vm.VariableStatus;
    }

    // ---- 数据源卡片 right-click menu: 导出所选表格为 Excel / CSV / TXT / Json ------
    private async void OnExportVariableSetXlsx(object? sender, RoutedEventArgs e) => await ExportVariableSetAsync("xlsx");
    private async void OnExportVariableSetCsv (object? sender, RoutedEventArgs e) => await ExportVariableSetAsync("csv");
    private async void OnExportVariableSetTxt (object? sender, RoutedEventArgs e) => await ExportVariableSetAsync("txt");
    private async void OnExportVariableSetJson(object? sender, RoutedEventArgs e) => await ExportVariableSetAsync("json");

    /// <summary>Exports the selected variable table as an
    /// Excel workbook / CSV / plain text / JSON file.</summary>
    private async Task ExportVariableSetAsync(string format)
    {
        // Nothing is exported, and no dialog is shown, when there are no tables or the selected
        // table has no rows.
        if (VariableSetExporter.VariableSets.Count == 0) return;
        var current = VariableSetExporter.CurrentSet();
        if (current.Items.Count == 0) return;

        string? chosenFile;
        try
        {
            chosenFile = await PlatformFilePicker.SaveExportFileAsync(
                defaultExt: format,
                types: new[] { (VariableSetExporter.Labels[format], new[] { "*." + format }) },
                suggestedFileName: SanitizeFileName(current.Name) + "." + format);
        }
        catch { return; }
        // A cancelled dialog gives null or empty, and the export stops quietly.
        if (string.IsNullOrEmpty(chosenFile)) return;

        try
        {
            // CSV alone gets a UTF-8 preamble so spreadsheet apps read it as UTF-8. JSON and plain
            // text are written without one. Any format other than xlsx, csv or json is written as
            // plain text.
            var data = format switch
            {
                "xlsx" => VariableSetExporter.BuildXlsx(current),
                "csv"  => Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(VariableSetExporter.BuildCsv(current))).ToArray(),
                _      => Encoding.UTF8.GetBytes(format == "json" ? VariableSetExporter.BuildJson(current) : VariableSetExporter.BuildPlainText(current)),
            };
            await File.WriteAllBytesAsync(chosenFile, data);
        }
        catch { }
    }

    /// <summary>Strips characters that are illegal in a file name so the name
    /// can be used as a suggested file name.</summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Trim().Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
        // A name that is empty or only whitespace falls back to a default. The set of invalid
        // characters depends on the platform.
        return cleaned.Length > 0 ? cleaned : "数据表";
    }

    // ---- CSV "导入" ----------------------------------------------------

    private static async Task ImportCsvPickedAsync(MainViewModel vm, PickedFile picked)
    {
        var bytes = await PlatformFilePicker.ReadAsync(picked);
        if (bytes is null) { vm.VariableStatus = Loc.T("Msg:DataCsvImportReadFailed"); return; }
        // Same BOM trim as the text import, so the first CSV column name comes out clean.
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        var name = Path.GetFileNameWithoutExtension(picked.Name);
        var def = vm.DataSourceService.LoadFromCsv(name, text);
        if (def is null) { vm.VariableStatus = Loc.T("Msg:DataCsvImportEmptyTable"); return; }
        // The source is applied before bindings and the panel are refreshed, so both read the new
        // fields.
        vm.ApplyFetchedDataSource(def);
        vm.RefreshBindings();
        vm.RefreshVariablesPanel();
        vm.VariableStatus = $"已导入 {def.Name}：{def.Fields.Count} 个字段、{def.TotalRecords} 条记录。";
    }

    /// <summary>Reads an Excel workbook and imports it as a variable table.</summary>
    private static async Task ImportExcelPickedAsync(MainViewModel vm, PickedFile picked)
    {
        var bytes = await PlatformFilePicker.ReadAsync(picked);
        if (bytes is null) { vm.VariableStatus = Loc.T("Msg:DataExcelImportReadFailed"); return; }
        // Math.Min keeps files shorter than 8 bytes from overrunning the buffer.
        Console.WriteLine($"[ExcelImport] file={picked.Name} bytes={bytes.Length} head={Convert.ToBase64String(bytes, 0, Math.Min(8, bytes.Length))}");
        vm.ImportVariablesFromXlsx(Path.GetFileNameWithoutExtension(picked.Name), bytes);
    }

    /// <summary>Resolves the VariableItem bound to the right-clicked menu item.</summary>
    private static VariableItem? ItemOf(object? sender) =>
        (sender as Control)?.DataContext as VariableItem;

    // ---- 数据源 right-click 删除一行 ----------------------------------------

    private void OnVariableMenuRemove(object? sender, RoutedEventArgs e)
    {
        // The item is resolved only when a view model exists, so Vm is non-null below.
        var item = Vm is null ? null : ItemOf(sender);
        if (item is null) return;
        ActivateCardSource();
        Vm!.RemoveVariableCommand.Execute(item);
    }

    private void ActivateCardSource()
    {
        var about = Vm?.ActiveCardDataSource;
        if (about is not null) Vm!.ActiveCardDataSource = about;
    }

    // ---- External API panel (overlay) ---------------------------------------

    private void OnOpenExternalApiDialog(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // The other card modes are cleared first, so the JSON page does not stay open under the
        // API page.
        Vm.IsCardDataJsonMode = false;
        Vm.IsCardDataDatabaseMode = false;
        Vm.IsCardDataExternalApiMode = true;
    }

    private void OnCloseExternalApiPage(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null) Vm.IsCardDataExternalApiMode = false;
    }

    private void OnOpenDatabaseQueryDialog(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        Vm.IsCardDataJsonMode = false;
        Vm.IsCardDataDatabaseMode = true;
    }

    private void OnCloseDatabasePage(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null) Vm.IsCardDataDatabaseMode = false;
    }
}
