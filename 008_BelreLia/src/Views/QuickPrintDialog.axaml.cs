/*
 * Drives a quick-print dialog: Initialize stores the view model and label id, shows the label and
 * current printer, then starts an unawaited reload of data source profiles. The reload fills the
 * combo box, preselects the profile remembered for this label, and toggles the empty guide, print
 * button and status line. Each selection change refreshes the resume-from-checkpoint panel. The
 * dialog closes through DialogHost: print sets Confirmed and the Selected* properties and
 * remembers the profile, the configure buttons set ConfigureKind, and cancel sets neither, so
 * callers read these properties after closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using BelreLia.Controls;
using BelreLia.Core.Integration;
using BelreLia.Core.Preferences;
using BelreLia.Core.Printing;
using BelreLia.ViewModels;
using Labeling.Integrations;

namespace BelreLia.Views;

/// <summary>
/// 「快捷打印」弹窗。选标签 → 选数据源档案（没有就给两个入口去配）→ 打印。
/// </summary>
public partial class QuickPrintDialog : UserControl
{
    MainViewModel? _vm;
    Guid _labelId;

    /// <summary>
    /// Stays false unless print went through; cancel and the configure buttons leave it false.
    /// </summary>
    public bool Confirmed { get; private set; }
    public Guid? SelectedProfileId { get; private set; }
    public string? SelectedProfileName { get; private set; }
    public string? SelectedProfileKind { get; private set; }

    /// <summary>是否接着上次打印位置继续打印；只有数据源支持分页时才有意义。</summary>
    public bool ResumeFromCheckpoint => ResumeBox.IsChecked != false;

    /// <summary>
    /// 用户在对话框里点了 配置数据库/配置外部接口（"database" 或 "api"），对话框随即关闭。
    /// </summary>
    public string? ConfigureKind { get; private set; }

    /// <summary>
    /// Kept index-aligned with ProfileCombo's items, so the combo's SelectedIndex indexes this list
    /// directly.
    /// </summary>
    readonly List<ExternalIntegrationLookupDto> _profiles = new();

    public QuickPrintDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Keyed by label id, so each label remembers its own data source profile.
    /// </summary>
    string PreferenceKey => $"quickprint.datasource.{_labelId}";

    public void Initialize(MainViewModel vm, Guid labelId, string labelName)
    {
        _vm = vm;
        _labelId = labelId;
        LabelNameText.Text = "标签：" + labelName;

        var printer = PrinterConfig.CurrentProfile;
        PrinterText.Text = printer == null
            ? "打印机：未配置（请先在「打印机设置」里添加一台）"
            : "打印机：" + printer.Name;

        // Initialize returns before profiles load; load failures are reported through SetStatus
        // inside the reload.
        _ = ReloadProfilesAsync();
    }

    async Task ReloadProfilesAsync(Guid? selectId = null)
    {
        // Before Initialize there is no view model, so a reload does nothing.
        if (_vm == null)
        {
            return;
        }

        List<ExternalIntegrationLookupDto> list;
        try
        {
            list = await _vm.LoadDataSourceProfilesAsync();
        }
        catch (Exception ex)
        {
            SetStatus("读取数据源档案失败：" + UserFacingError.Describe(ex), true);
            return;
        }

        _profiles.Clear();
        _profiles.AddRange(list);

        ProfileCombo.ItemsSource = _profiles
            .Select(p => p.Name + " · " + KindLabel(p.Kind))
            .ToList();

        // An explicit selectId takes precedence over the remembered preference.
        var rememberedId = selectId ?? ReadRememberedId();

        var index = rememberedId.HasValue
            ? _profiles.FindIndex(p => p.Id == rememberedId.Value)
            : -1;

        // Falls back to the first profile when nothing is remembered or the id is gone; e.g. a
        // missing id among 3 profiles gives FindIndex -1, then index 0.
        if (index < 0 && _profiles.Count > 0)
        {
            index = 0;
        }

        ProfileCombo.SelectedIndex = _profiles.Count == 0 ? -1 : index;
        EmptyGuide.IsVisible = _profiles.Count == 0;
        PrintBtn.IsEnabled = _profiles.Count > 0;

        if (_profiles.Count == 0)
        {
            SetStatus(string.Empty, false);
        }
        else if (rememberedId.HasValue && _profiles.All(p => p.Id != rememberedId.Value))
        {
            // Reached when the requested or remembered id matched no profile, even though the
            // first profile was auto-selected.
            SetStatus("上次使用的数据源档案已不存在，请重新选择。", true);
        }
        else
        {
            SetStatus("已保存档案会按标签记住，下次快捷打印自动选中。", false);
        }

        // Refreshes the resume panel for the index just selected from the new list.
        UpdateCheckpointUi();
    }

    void OnProfileSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateCheckpointUi();
    }

    void UpdateCheckpointUi()
    {
        var index = ProfileCombo.SelectedIndex;
        if (index < 0 || index >= _profiles.Count)
        {
            ResumePanel.IsVisible = false;
            return;
        }

        var profile = _profiles[index];
        // Checkpoints are looked up only for paging sources; otherwise saved is null and the panel
        // stays hidden.
        var saved = profile.SupportsPaging
            ? PrintCheckpointStore.Get(_labelId.ToString(), profile.Id)
            : null;

        ResumePanel.IsVisible = saved != null;
        ResumeText.Text = saved == null ? string.Empty : "上次已打印至：" + saved;
        // Resume defaults to checked after every selection change.
        ResumeBox.IsChecked = true;
    }

    Guid? ReadRememberedId()
    {
        var value = DesignerPreferenceStore.GetString(PreferenceKey, null);
        // A missing or malformed stored value yields null instead of throwing.
        return Guid.TryParse(value, out var id) ? id : null;
    }

    static string KindLabel(string? kind) =>
        ExternalIntegrationKinds.IsDatabase(kind) ? "数据库" : "接口";

    void OnReloadClick(object? sender, RoutedEventArgs e) => _ = ReloadProfilesAsync();

    void OnPrintClick(object? sender, RoutedEventArgs e)
    {
        var index = ProfileCombo.SelectedIndex;
        if (index < 0 || index >= _profiles.Count)
        {
            SetStatus("请先选择一个数据源档案。", true);
            return;
        }

        var profile = _profiles[index];

        SelectedProfileId = profile.Id;
        SelectedProfileName = profile.Name;
        // Normalized to the same "database"/"api" strings that ConfigureKind uses.
        SelectedProfileKind = ExternalIntegrationKinds.IsDatabase(profile.Kind) ? "database" : "api";
        // Written only on print, so cancelling never changes the next default selection.
        DesignerPreferenceStore.Set(PreferenceKey, profile.Id.ToString());

        Confirmed = true;
        DialogHost.CloseDialog(this);
    }

    void OnCancelClick(object? sender, RoutedEventArgs e) => DialogHost.CloseDialog(this);

    void OnConfigureDatabaseClick(object? sender, RoutedEventArgs e)
    {
        // Without a view model the configure button does nothing and the dialog stays open.
        if (_vm == null)
        {
            return;
        }

        ConfigureKind = "database";
        DialogHost.CloseDialog(this);
    }

    void OnConfigureApiClick(object? sender, RoutedEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        ConfigureKind = "api";
        DialogHost.CloseDialog(this);
    }

    void SetStatus(string text, bool isError)
    {
        StatusText.Text = text;
        // Errors render red; otherwise the ARGB value gives a semi-transparent black.
        StatusText.Foreground = new SolidColorBrush(Color.Parse(isError ? "#C62828" : "#8A000000"));
        StatusText.IsVisible = !string.IsNullOrWhiteSpace(text);
    }
}
