/*
 * Lists the saved data-source profiles of one kind in a combo box, and hands a chosen profile to
 * the caller's ApplyProfile callback after fetching it through MainViewModel. Saving, save-as and
 * deleting all go through the view model. Initialize must run first: until then _vm is null and
 * every action quietly does nothing. The id of the loaded profile lives in _selectedId; it is set
 * by loading and saving, sent with each save, and cleared by deleting. Every save or delete
 * reloads the list, reselecting the saved profile if there is one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BelreLia.Core.Integration;
using BelreLia.Models;
using BelreLia.ViewModels;
using Labeling.Integrations;

namespace BelreLia.Controls;

/// <summary>
/// 数据源绑定条的「档案持久化」：在绑定模式（云端 / 开放平台 / 数据库）下面加一行 [已保存档案 ▼][档案名称][保存][另存][删除]。
/// 设计：调用方各自构造一个保存请求（BuildSaveInput）和一个应用档案到 UI 的回调（ApplyProfile），
/// 这条行就只负责「列出档案 + 选中即应用 + 保存/另存/删除」这三件事，不依赖具体绑定形状。
/// 连接信息（密钥 / 连接串）不会被后端回传明文 —— 界面只会显示「已保存 X」，需要改时直接重新输入后保存即可。
/// </summary>
public partial class DataSourceProfileBar : UserControl
{
    /// <summary>
    /// Null until Initialize runs; every load, save and delete path returns early while it is null.
    /// </summary>
    private MainViewModel? _vm;
    /// <summary>
    /// Id of the profile last loaded or saved. SaveAsync passes it to the view model along with the
    /// save-as flag, and only a successful delete sets it back to null.
    /// </summary>
    private Guid? _selectedId;
    /// <summary>
    /// Set while the combo is being refilled, so the SelectionChanged events raised by Clear and by
    /// setting SelectedItem do not start a second load; ReloadAsync loads its pick itself.
    /// </summary>
    private bool _suppressSelection;
    private readonly System.Collections.ObjectModel.ObservableCollection<ProfileOption> _options = new();
    /// <summary>
    /// Replaced in Initialize by the normalized kind, which decides which profiles the list shows.
    /// </summary>
    private string _kind = "api";

    /// <summary>当前选中档案的 Id（没有档案时为 null）。</summary>
    public Guid? SelectedProfileId => _selectedId;

    /// <summary>当前「档案名称」框里的文字（没选档案时就是要新建的名字）。</summary>
    public string ProfileName
    {
        get => NameBox.Text ?? string.Empty;
        set => NameBox.Text = value;
    }

    /// <summary>由调用方提供：把当前绑定模式下的内容组装成保存请求（kind 一定要填对）。</summary>
    public Func<CreateExternalIntegrationDto>? BuildSaveInput { get; set; }

    /// <summary>由调用方提供：把读取到的档案回填到自己的 UI（含模式切换）。</summary>
    public Action<ExternalIntegrationDto>? ApplyProfile { get; set; }

    public DataSourceProfileBar()
    {
        InitializeComponent();
        ProfileCombo.ItemsSource = _options;
    }

    /// <summary>绑定到一个 MainViewModel + 一种模式；可顺便指定要选中的档案 Id。</summary>
    public void Initialize(MainViewModel vm, string kind, Guid? boundProfileId = null)
    {
        _vm = vm;
        _kind = ExternalIntegrationKinds.Normalize(kind);
        // Not awaited; ReloadAsync catches its own errors and shows them in the status line.
        _ = ReloadAsync(boundProfileId);
    }

    /// <summary>保存(必要时新建)当前档案 —— 「保存并拉取」时在真正拉取之前调一次。</summary>
    public async Task<bool> SaveCurrentAsync() => await SaveAsync(saveAs: false, silent: true);

    public void SetStatus(string? text, bool isError = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            StatusText.IsVisible = false;
            return;
        }
        StatusText.Text = text;
        StatusText.Foreground = Avalonia.Media.Brush.Parse(isError ? "#C62828" : "#8A000000");
        StatusText.IsVisible = true;
    }

    private async Task ReloadAsync(Guid? selectId = null)
    {
        if (_vm is null) return;
        try
        {
            var list = await _vm.LoadDataSourceProfilesAsync(_kind);
            _suppressSelection = true;
            _options.Clear();
            foreach (var p in list)
                _options.Add(new ProfileOption(p.Id, p.Name));
            // When selectId is null or not found, the selection is cleared. After a delete, for
            // example, ReloadAsync() is called with no id and the combo ends up empty.
            var pick = selectId.HasValue ? _options.FirstOrDefault(o => o.Id == selectId.Value) : null;
            ProfileCombo.SelectedItem = pick;
            _suppressSelection = false;
            // Runs only after the flag is reset, so the picked profile is loaded once, by this
            // call alone.
            if (pick is not null)
                await LoadProfileAsync(pick.Id);
        }
        catch (Exception ex) { SetStatus("加载档案失败：" + PrintingIntegration.Describe(ex), isError: true); }
    }

    private async void OnProfileChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelection) return;
        if (ProfileCombo.SelectedItem is not ProfileOption selected) return;
        await LoadProfileAsync(selected.Id);
    }

    /// <summary>把某个档案读出来并交给调用方回灌 UI。</summary>
    private async Task LoadProfileAsync(Guid id)
    {
        if (_vm is null) return;
        try
        {
            var profile = await _vm.GetDataSourceProfileAsync(id);
            // A null result leaves the selection, name box and caller UI as they were.
            if (profile is null) return;
            _selectedId = profile.Id;
            DeleteBtn.IsVisible = true;
            NameBox.Text = profile.Name;
            ApplyProfile?.Invoke(profile);
            // 连接形状的档案：只显示「是否已保存」，不回传明文
            if (ExternalIntegrationKinds.IsDatabase(profile.Kind) && profile.HasConnectionString)
                SetStatus($"已保存连接串：{profile.ConnectionStringPreview ?? "******"}（拉取时由后端使用，不会回传明文）");
            else
                SetStatus(null);
        }
        catch (Exception ex) { SetStatus("读取档案失败：" + PrintingIntegration.Describe(ex), isError: true); }
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e) => await SaveAsync(saveAs: false, silent: false);
    private async void OnSaveAsClick(object? sender, RoutedEventArgs e) => await SaveAsync(saveAs: true, silent: false);

    /// <summary>silent=true 时档案名称为空不提示（保存并拉取前的保存）。</summary>
    private async Task<bool> SaveAsync(bool saveAs, bool silent)
    {
        if (_vm is null || BuildSaveInput is null) return false;
        var input = BuildSaveInput();
        // The check uses the name inside the caller-built request, not the text in NameBox.
        if (string.IsNullOrWhiteSpace(input.Name))
        {
            if (!silent) SetStatus("请先填写档案名称。", isError: true);
            return false;
        }
        try
        {
            var saved = await _vm.SaveDataSourceProfileAsync(_selectedId, input, saveAs);
            // The view model returns null when the backend is not connected; the status line is
            // updated even when silent is true.
            if (saved is null) { SetStatus("后端未连接，无法保存档案。", isError: true); return false; }
            _selectedId = saved.Id;
            // Reloading with the saved id reselects it, and LoadProfileAsync then pushes the
            // stored profile back into the caller's UI.
            await ReloadAsync(selectId: saved.Id);
            SetStatus(saveAs ? $"已另存为「{saved.Name}」。" : $"已保存档案「{saved.Name}」。");
            return true;
        }
        catch (Exception ex) { SetStatus("保存失败：" + PrintingIntegration.Describe(ex), isError: true); return false; }
    }

    private async void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        // Delete does nothing unless a profile has been loaded or saved.
        if (_vm is null || _selectedId is not { } id) return;
        var name = string.IsNullOrWhiteSpace(ProfileName) ? "该档案" : $"「{ProfileName}」";
        var confirm = new BelreLia.Controls.ConfirmDialogControl("删除数据源档案", $"确定删除{name}？已绑定它的标签下次打印将无法自动取数。", "删除", null);
        // Only Cancel stops the delete; any other result continues.
        if (await confirm.ShowAsync(TopLevel.GetTopLevel(this)) == ConfirmResult.Cancel) return;
        try
        {
            await _vm.DeleteDataSourceProfileAsync(id);
            _selectedId = null;
            DeleteBtn.IsVisible = false;
            await ReloadAsync();
            SetStatus("已删除该档案。");
        }
        catch (Exception ex) { SetStatus("删除失败：" + PrintingIntegration.Describe(ex), isError: true); }
    }

    /// <summary>
    /// ToString returns Label, which is the text the combo box shows for each entry.
    /// </summary>
    private sealed record ProfileOption(Guid Id, string Label)
    {
        public override string ToString() => Label;
    }
}
