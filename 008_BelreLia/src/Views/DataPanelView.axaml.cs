/*
 * Code-behind for the data panel, which routes menu clicks, pointer and focus events and Escape
 * presses to commands and properties on a MainViewModel taken from the DataContext. Import
 * handlers pick a file, read its bytes and hand them to the view model, which then refreshes the
 * table and sets VariableStatus. The database and API pages are swapped in through the view
 * model's card mode flags, and each opening builds a new inline dialog body. Edits of tables,
 * fields and record cells begin, commit or cancel through view-model commands keyed by the row's
 * DataContext.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Core.DataSource;
using BelreLia.Core.Integration;
using Labeling.Integrations;
using BelreLia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace BelreLia.Views;

public partial class DataPanelView : UserControl, IEscapeHost
{
    public DataPanelView()
    {
        InitializeComponent();
        // Each time the DataContext becomes a MainViewModel, the handler is attached, so result
        // tables follow LastFetchedDataSource changes.
        DataContextChanged += (_, _) => { if (Vm is { } vm) vm.PropertyChanged += OnVmPropertyChanged; };
    }

    /// <summary>
    /// The result tables of the database and API pages show the source last fetched or imported.
    /// Posted, so they show it as applied (a design-time fetch keeps one sample row).
    /// </summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of LastFetchedDataSource with a non-null value goes further; any other
        // property name, or a null source, returns at once.
        if (e.PropertyName != nameof(MainViewModel.LastFetchedDataSource) || Vm?.LastFetchedDataSource is not { } ds) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            DatabaseResults.ShowResult(ds);
            ExternalApiResults.ShowResult(ds);
        });
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    /// <summary>Null while the view is not hosted by a visible top level.</summary>
    private TopLevel? PopupHost => DialogHost.Resolve(this);

    // ---- Shared open/save file helpers

    private static async Task ImportTextPickedAsync(MainViewModel vm, PickedFile picked)
    {
        // ReadAsync yields null when the file can't be read, and the import then stops with a
        // status message.
        var bytes = await PlatformFilePicker.ReadAsync(picked);
        if (bytes is null) { vm.VariableStatus = Loc.T("Msg:DataJsonImportReadFailed"); return; }
        // Encoding.UTF8.GetString keeps a leading byte order mark as U+FEFF, so it is trimmed to
        // keep the parser from seeing it as the first character.
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        // On failure the view model has already written a reason to VariableStatus, and this
        // prefixes it with a failure label.
        if (!vm.ImportVariablesFromText(Path.GetFileNameWithoutExtension(picked.Name), text))
            vm.VariableStatus = "导入失败：" + vm.VariableStatus;
    }

    // ---- 数据源卡片 right-click menu: 导出所选表格为 Excel / CSV / TXT / Json ------
    private async void OnExportVariableSetXlsx(object? sender, RoutedEventArgs e) => await ExportAsync("xlsx");
    /// <summary>
    /// Each export entry passes only a format key to ExportAsync, one of "xlsx", "csv", "txt" or
    /// "json".
    /// </summary>
    private async void OnExportVariableSetCsv (object? sender, RoutedEventArgs e) => await ExportAsync("csv");
    private async void OnExportVariableSetTxt (object? sender, RoutedEventArgs e) => await ExportAsync("txt");
    private async void OnExportVariableSetJson(object? sender, RoutedEventArgs e) => await ExportAsync("json");

    /// <summary>Strips characters that are illegal in a file name so the name
    /// can be used as a suggested file name.</summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // The name is trimmed first and each invalid character becomes '_', so "a/b" gives "a_b".
        var cleaned = new string(name.Trim().Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
        // A name that is empty or all whitespace falls back to a fixed default table name.
        return cleaned.Length > 0 ? cleaned : "数据表";
    }

    // ---- CSV "导入" ----------------------------------------------------

    private static async Task ImportCsvPickedAsync(MainViewModel vm, PickedFile picked)
    {
        var bytes = await PlatformFilePicker.ReadAsync(picked);
        if (bytes is null) { vm.VariableStatus = Loc.T("Msg:DataCsvImportReadFailed"); return; }
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        var name = Path.GetFileNameWithoutExtension(picked.Name);
        // A null definition means the CSV gave no table, and nothing is applied.
        var def = vm.DataSourceService.LoadFromCsv(name, text);
        if (def is null) { vm.VariableStatus = Loc.T("Msg:DataCsvImportEmptyTable"); return; }
        // The parsed table is applied first, then bindings and the variables panel are refreshed
        // so they read the new source.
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
        // Logs the file name, its size and at most the first 8 bytes as Base64; Math.Min keeps
        // files shorter than 8 bytes from overrunning the array.
        Console.WriteLine($"[ExcelImport] file={picked.Name} bytes={bytes.Length} head={Convert.ToBase64String(bytes, 0, Math.Min(8, bytes.Length))}");
        vm.ImportVariablesFromXlsx(Path.GetFileNameWithoutExtension(picked.Name), bytes);
    }

    /// <summary>Resolves the VariableItem bound to the right-clicked menu item.</summary>
    private static VariableItem? ItemOf(object? sender) =>
        (sender as Control)?.DataContext as VariableItem;

    // ---- 数据源 right-click 删除一行 ----------------------------------------

    private void OnVariableMenuRemove(object? sender, RoutedEventArgs e)
    {
        // ItemOf is reached only when Vm is non-null, which lets the later Vm! access rely on that
        // check.
        var item = Vm is null ? null : ItemOf(sender);
        if (item is null) return;
        ActivateCardSource();
        Vm!.RemoveVariableCommand.Execute(item);
    }

    private void ActivateCardSource()
    {
        // The current active card source is written back to the property when one is set; when it
        // is null, nothing changes.
        var about = Vm?.ActiveCardDataSource;
        if (about is not null) Vm!.ActiveCardDataSource = about;
    }

    // ---- External API panel (overlay) ---------------------------------------

    private void OnOpenExternalApiDialog(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // The three card modes are set so the JSON and database views are off and the API page is
        // on.
        Vm.IsCardDataJsonMode = false;
        Vm.IsCardDataDatabaseMode = false;
        Vm.IsCardDataExternalApiMode = true;
        // A fresh page each opening, so its profile bar acts on nothing it does not show as chosen.
        ExternalApiPage.Children[1] = ExternalApiPageBody = new ExternalApiDialog { Inline = true };
        // The profile bar is bound to the view model and filtered to API integrations.
        ExternalApiPageBody.Profiles.Initialize(Vm, ExternalIntegrationKinds.Api);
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
        // The body at index 1 is replaced as on the API page, and its profiles are limited to
        // database integrations.
        DatabasePage.Children[1] = DatabasePageBody = new DatabaseQueryDialog { Inline = true };
        DatabasePageBody.Profiles.Initialize(Vm, ExternalIntegrationKinds.Database);
    }

    private void OnCloseDatabasePage(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null) Vm.IsCardDataDatabaseMode = false;
    }

    /// <summary>Escape cancels an open table or field rename, or a record cell edit, instead of closing the host.</summary>
    public bool HandlesEscape()
    {
        // Returning false lets the host handle Escape when no view model is set or nothing is
        // being edited.
        if (Vm is not { } vm) return false;
        // Checks run in a fixed order, table rename, then field edit, then record cell, and only
        // the first open edit found is cancelled.
        if (vm.CardDataSources.FirstOrDefault(s => s.IsEditing) is { } source)
        {
            vm.CancelSourceEditCommand.Execute(source);
            return true;
        }
        if (vm.VariableColumns.FirstOrDefault(f => f.IsEditing) is { } field)
        {
            vm.CancelFieldEditCommand.Execute(field);
            return true;
        }
        if (vm.VariableRows.SelectMany(r => r.Cells).FirstOrDefault(c => c.IsEditing) is { } cell)
        {
            vm.CancelRecordCellEditCommand.Execute(cell);
            return true;
        }
        return false;
    }

    // ---- 数据源卡片 right-click menu: 导入 / 导出 / 外部接口 / 数据库查询 ---------

    private ContextMenu CreateCardMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(MenuEntry("导入 CSV…", OnImportCsvClick));
        menu.Items.Add(MenuEntry("导入 Excel…", OnImportExcelClick));
        menu.Items.Add(MenuEntry("导入 JSON / 文本…", OnImportTextClick));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("导出为 Excel", OnExportVariableSetXlsx));
        menu.Items.Add(MenuEntry("导出为 CSV", OnExportVariableSetCsv));
        menu.Items.Add(MenuEntry("导出为 TXT", OnExportVariableSetTxt));
        menu.Items.Add(MenuEntry("导出为 JSON", OnExportVariableSetJson));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("外部接口…", OnOpenExternalApiDialog));
        menu.Items.Add(MenuEntry("数据库查询…", OnOpenDatabaseQueryDialog));
        return menu;
    }

    /// <summary>
    /// Each entry wires one click handler; the menu keeps no other state.
    /// </summary>
    private static MenuItem MenuEntry(string header, EventHandler<RoutedEventArgs> onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += onClick;
        return item;
    }

    private async void OnImportCsvClick(object? sender, RoutedEventArgs e)
        => await PickAndImportAsync("导入 CSV", new[] { "*.csv" }, ImportCsvPickedAsync);

    private async void OnImportExcelClick(object? sender, RoutedEventArgs e)
        => await PickAndImportAsync("导入 Excel", new[] { "*.xlsx" }, ImportExcelPickedAsync);

    private async void OnImportTextClick(object? sender, RoutedEventArgs e)
        => await PickAndImportAsync("导入 JSON / 文本", new[] { "*.json", "*.txt" }, ImportTextPickedAsync);

    /// <summary>A cancelled pick imports nothing.</summary>
    private async Task PickAndImportAsync(string title, string[] patterns, Func<MainViewModel, PickedFile, Task> import)
    {
        if (Vm is not { } vm) return;
        // PickSingleAsync returns null when the dialog is cancelled, so no import runs.
        var picked = await StorageFilePicker.PickSingleAsync(this, new FilePickRequest(title, patterns));
        if (picked is not null)
            await import(vm, picked);
    }

    // ---- 数据源列表：源行 / 字段行的操作 ---------------------------------------

    private static DataSourceDefinition? SourceOf(object? sender) =>
        (sender as Control)?.DataContext as DataSourceDefinition;

    /// <summary>
    /// The template matches any object and builds each source row with CreateSourceTemplate; the
    /// true argument lets built controls be recycled.
    /// </summary>
    private IDataTemplate BuildSourceBranchRowTemplate() =>
        new FuncDataTemplate<object>((_, _) => CreateSourceTemplate(), true);

    /// <summary>BuildFieldRow takes the view that receives the row events from its root object provider.</summary>
    private Control CreateKVRow() => (Control)FieldRowTemplate.BuildFieldRow(new RootObjectProvider(this));

    private sealed class RootObjectProvider : IServiceProvider, IRootObjectProvider
    {
        public RootObjectProvider(object root) => RootObject = root;

        public object RootObject { get; }

        public object IntermediateRootObject => RootObject;

        /// <summary>
        /// Answers any service type this instance implements, such as IRootObjectProvider or
        /// IServiceProvider, and null for others, e.g. typeof(string).
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }

    private void OnToggleCardDataView(object? sender, RoutedEventArgs e)
    {
        // Flips only the JSON view flag; the database and API flags stay as they are.
        if (Vm is not null) Vm.IsCardDataJsonMode = !Vm.IsCardDataJsonMode;
    }

    private void OnSourceDetailToggle(object? sender, RoutedEventArgs e)
    {
        if (SourceOf(sender) is { } source) Vm?.ToggleDataSourceDetailCommand.Execute(source);
    }

    private void OnSourceRowClick(object? sender, PointerPressedEventArgs e)
    {
        if (SourceOf(sender) is { } source) Vm?.BeginSourceEditCommand.Execute(source);
    }

    private void OnSourceDraftLostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (SourceOf(sender) is { } source) Vm?.CommitSourceEditCommand.Execute(source);
    }

    private void OnSourceCommitEdit(object? sender, RoutedEventArgs e)
    {
        if (SourceOf(sender) is { } source) Vm?.CommitSourceEditCommand.Execute(source);
    }

    private void OnSourceAddField(object? sender, RoutedEventArgs e)
    {
        // A new field is added to whatever table is active; the row that was clicked is not
        // consulted.
        Vm?.AddVariableCommand.Execute(null);
    }

    /// <summary>Removing works on the active table, so the row's table is made active first.</summary>
    private void OnSourceRemove(object? sender, RoutedEventArgs e)
    {
        if (Vm is null || SourceOf(sender) is not { } source) return;
        // The clicked table is selected first because RemoveVariableSetCommand takes no argument
        // and acts on the selection.
        Vm.SelectedVariableSource = source;
        Vm.RemoveVariableSetCommand.Execute(null);
    }

    private void OnFieldRowClick(object? sender, PointerPressedEventArgs e)
    {
        if (ItemOf(sender) is { } item) Vm?.BeginFieldEditCommand.Execute(item);
    }

    /// <summary>Moving between the name and value boxes of the same field keeps the edit open.</summary>
    private void OnFieldDraftLostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        // If focus moves to a control whose DataContext is the same VariableItem, e.g. from its
        // name box to its value box, the edit stays open.
        if (e.NewFocusedElement is Control { DataContext: var next } && ReferenceEquals(next, item)) return;
        // Any other focus target, including null, commits the field edit.
        Vm?.CommitFieldEditCommand.Execute(item);
    }

    private void OnFieldCommitEdit(object? sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) Vm?.CommitFieldEditCommand.Execute(item);
    }

    // ---- 记录表：选中 / 删除一行、编辑一格 -------------------------------------

    private static RecordRowItem? RowOf(object? sender) => (sender as Control)?.DataContext as RecordRowItem;

    private static RecordCellItem? CellOf(object? sender) => (sender as Control)?.DataContext as RecordCellItem;

    private void OnRecordRowClick(object? sender, PointerPressedEventArgs e)
    {
        // A press on a record row selects it through the command; Vm being null does nothing.
        if (RowOf(sender) is { } row) Vm?.SelectRecordCommand.Execute(row);
    }

    private void OnRecordRemove(object? sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) Vm?.RemoveRecordAtCommand.Execute(row);
    }

    private void OnRecordCellDoubleTapped(object? sender)
    {
        // A double tap on a cell starts its edit; commit comes from OnRecordCellCommit and cancel
        // from HandlesEscape.
        if (CellOf(sender) is { } cell) Vm?.BeginRecordCellEditCommand.Execute(cell);
    }

    private void OnRecordCellCommit(object? sender, RoutedEventArgs e)
    {
        // The cell's bound RecordCellItem is handed to the commit command; a sender with another
        // DataContext is ignored.
        if (CellOf(sender) is { } cell) Vm?.CommitRecordCellEditCommand.Execute(cell);
    }
}
