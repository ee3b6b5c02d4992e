/*
 * Exports the data panel's variable set as a file in the chosen format, named after the active
 * data source. It first tries a registered output sharer; if that service is missing, unsupported,
 * declines or throws, it falls back to a save-file picker from the popup host. Outcomes are
 * reported through the view model's status text.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using BelreLia.Controls;
using BelreLia.Services.Sharing;
using BelreLia.ViewModels;

namespace BelreLia.Views;

public partial class DataPanelView : UserControl, IEscapeHost
{
    /// <summary>
    /// Only "xlsx", "csv" and "txt" are matched explicitly; any other value, including null,
    /// produces JSON.
    /// </summary>
    private async Task ExportAsync(string format)
    {
        if (Vm != null)
        {
            byte[]? data;
            string ext;
            string mime;
            string kind;
            // This name is used both for the file name and for the share title; a localized
            // fallback applies when no data source is active.
            var dsName = Vm.DataSourceService.ActiveDataSource?.Name ?? global::BelreLia.Abp.Localization.Loc.T("Msg:DataTable");
            switch (format)
            {
                case "xlsx":
                    data = Vm.ExportVariableSetXlsx();
                    ext = "xlsx";
                    mime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    kind = global::BelreLia.Abp.Localization.Loc.T("Msg:DataExcelFile");
                    break;
                case "csv":
                    data = Vm.ExportVariableSetCsv();
                    ext = "csv";
                    mime = "text/csv";
                    kind = global::BelreLia.Abp.Localization.Loc.T("Msg:DataCsvFile");
                    break;
                case "txt":
                    data = Vm.ExportVariableSetTxt();
                    ext = "txt";
                    mime = "text/plain";
                    kind = "TXT 文件";
                    break;
                default:
                    var j = Vm.ExportVariableSetJson();
                    // JSON comes back as text, so it is encoded to UTF-8 bytes; a null result
                    // stays null and skips the export.
                    data = j != null ? System.Text.Encoding.UTF8.GetBytes(j) : null;
                    ext = "json";
                    mime = "application/json";
                    kind = global::BelreLia.Abp.Localization.Loc.T("Msg:DataJsonFile");
                    break;
            }
            // When the exporter returns null, the method ends without changing the status.
            if (data != null)
            {
                // For example, if the sanitized name is "Sales" and the format is csv, the file
                // name is "Sales.csv".
                var fileName = SanitizeFileName(dsName) + "." + ext;
                var sharer = Hosting.ServiceLocator.TryGetService<IOutputSharer>();
                if (sharer != null && sharer.IsSupported)
                {
                    try
                    {
                        bool handled = await sharer.ShareAsync(fileName, mime, data, "数据表 · " + dsName);
                        // A false result, or an exception swallowed by the empty catch, falls
                        // through to the picker path below.
                        if (handled)
                        {
                            Vm.VariableStatus = "已导出：" + fileName;
                            return;
                        }
                    }
                    catch { }
                }
                try
                {
                    // A missing host throws into the catch below, so the failure is reported in
                    // the status text.
                    var host = PopupHost ?? throw new InvalidOperationException("当前宿主不支持文件选择");
                    var storage = host.StorageProvider;
                    var file = await storage.SaveFilePickerAsync(
                        new FilePickerSaveOptions
                        {
                            Title = "导出数据表（" + kind + "）",
                            SuggestedFileName = fileName,
                            DefaultExtension = ext,
                            FileTypeChoices = new[]
                            {
                                new FilePickerFileType(kind) { Patterns = new[] { "*." + ext } }
                            }
                        });
                    // A null file means the picker closed without a choice, so the status is left
                    // unchanged.
                    if (file != null)
                    {
                        await using (var stream = await file.OpenWriteAsync())
                            await stream.WriteAsync(data);
                        // The status shows the local path for file-system items and the item name
                        // otherwise.
                        Vm.VariableStatus = "已导出：" + (file.Path.IsFile ? file.Path.LocalPath : file.Name);
                    }
                }
                catch (Exception ex)
                {
                    Vm.VariableStatus = "导出失败：" + Core.Integration.PrintingIntegration.Describe(ex);
                }
            }
        }
    }
}
