/*
 * Acts as the app's root content and switches it between the login page, the designer
 * (`_mainView`) and the template library. Every switch goes through `SetPage`, which plays an
 * entry animation and locks portrait orientation only for the designer. The constructor wires the
 * view events and starts `SyncUrlOnStartupAsync` in the background. After a login, that method
 * tries a launch ticket, then launch arguments, then a label id from the back guard, then a local
 * draft, then the last session, and finally a blank designer. Each time the designer is entered or
 * left, the back guard is told, along with the label id.
 */
using BelreLia.Controls;
using BelreLia.Hosting;
using BelreLia.Services.Hosting;
using BelreLia.Services.Platform;
using BelreLia.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using BelreLia.Core.Integration;
using Labeling.DesignerTickets;
using Labeling.Documents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BelreLia.Views;

/// <summary>
/// 内容壳：在「登录页 ⇄ 设计器 ⇄ 模板库」间切换。
/// </summary>
public sealed class AppShell : ContentControl
{
    /// <summary>
    /// All three pages are created once and reused, so state in each view survives switches between
    /// pages.
    /// </summary>
    private readonly MainView _mainView;
    private readonly LoginView _loginView = new();
    private readonly TemplateLibraryView _templatesView = new();

    /// <summary>窗口加载时的标签/设计器恢复任务（不阻塞 UI）。</summary>
    internal Task StartupTask { get; private set; } = Task.CompletedTask;

    public AppShell(bool isLoggedIn)
    {
        MudTipAlignment.Attach(this);
        _mainView = new MainView { DataContext = new MainViewModel() };
        // Opening a label from the template library and opening one from the designer both go
        // through `OpenInDesigner` with `adoptExistingUrl` false.
        _templatesView.Templates.OpenRequested += OnCloudLabelOpened;
        _templatesView.Templates.CloseRequested += ReturnFromTemplates;
        // Going back to the library only shows an overlay over the designer; the page itself does
        // not change.
        _mainView.BackToLibraryRequested += () => _mainView.ShowMyLabelsOverlay();
        _mainView.OpenFromLibraryRequested += dto => OpenInDesigner(dto, false);
        _mainView.TemplateLibraryRequested += ShowTemplates;
        SetPage(isLoggedIn ? _mainView : _loginView);
        // The task is stored, not awaited, so the constructor returns before any label has been
        // restored.
        StartupTask = SyncUrlOnStartupAsync(isLoggedIn);
    }

    /// <summary>登录状态变化时切换页面（login / home 任一入口跳过来都走这里）。</summary>
    public void SwitchTo(bool isLoggedIn)
    {
        // On logout the entry URL is synced and `DesignerSessionStore.Clear` is called before the
        // login page is shown.
        if (!isLoggedIn)
        {
            ServiceLocator.TryGetService<IDesignerBackGuard>()?.SyncEntryUrl();
            Core.Persistence.DesignerSessionStore.Clear();
            SetPage(_loginView);
            return;
        }
        // A repeated logged-in notice while already on the designer or the templates does nothing,
        // so current editing is not reset.
        if (Content == _mainView || Content == _templatesView) return;
        SetPage(_mainView);
        // 刚登录：用本机草稿 / 最近编辑恢复设计器；都没有才显示空白
        _mainView.NewBlankDocument();
        StartupTask = SyncUrlOnStartupAsync(true);
    }

    private void ShowTemplates()
    {
        // The guard is told the designer is being left; `ReturnFromTemplates` re-enters it with
        // the label id the designer currently holds.
        ServiceLocator.TryGetService<IDesignerBackGuard>()?.LeaveDesigner();
        SetPage(_templatesView);
    }

    private void ReturnFromTemplates()
    {
        SetPage(_mainView);
        ServiceLocator.TryGetService<IDesignerBackGuard>()
            ?.EnterDesigner(_mainView.CurrentCloudLabelId, OnBrowserBackRequested, false);
    }

    private void OnCloudLabelOpened(Labeling.Documents.LabelDocumentWithContentDto dto)
    {
        OpenInDesigner(dto, false);
    }

    private void OpenInDesigner(LabelDocumentWithContentDto dto, bool adoptExistingUrl)
    {
        // The label is loaded before the page is shown, and the guard gets the id of the label
        // just opened.
        _mainView.LoadCloudLabel(dto);
        SetPage(_mainView);
        ServiceLocator.TryGetService<IDesignerBackGuard>()
            ?.EnterDesigner(dto.Id, OnBrowserBackRequested, adoptExistingUrl);
    }

    private async Task SyncUrlOnStartupAsync(bool isLoggedIn)
    {
        var guard = ServiceLocator.TryGetService<IDesignerBackGuard>();
        if (!isLoggedIn)
        {
            guard?.SyncEntryUrl();
            return;
        }
        // 自动打印要用偏好里的打印机配置：先等偏好加载完。
        if (_mainView.DataContext is MainViewModel vm) await vm.DesignerPreferencesLoad;

        // The order sets priority. A ticket or launch intent returns true once handled, even if it
        // fell back to a blank designer, so no later step runs.
        if (await TryOpenFromTicketAsync(guard)) return;
        if (await TryOpenFromLaunchArgsAsync(guard)) return;

        var labelId = guard?.GetStartupLabelId();
        var labels = labelId.HasValue ? LabelLibraryIntegration.Labels : null;
        // If the label integration is unavailable, this branch is skipped and the draft and
        // last-session path is used instead.
        if (labelId.HasValue && labels is not null)
        {
            // 本机草稿优先（无网也能继续编辑）
            if (TryRestoreFromDraft(guard, labelId.Value)) return;
            try
            {
                // `adoptExistingUrl` is true because the startup URL already names this label.
                OpenInDesigner(await labels.GetWithContentAsync(labelId.Value), true);
            }
            catch
            {
                // Any load failure ends startup on a blank designer; the draft without an id and
                // the last session are not tried.
                EnterBlankDesigner(guard);
            }
            return;
        }

        // 本窗口没有具体标签 → 看本机草稿（无网也能恢复上次编辑）、最近编辑过的标签、再退到空白
        Console.WriteLine("[dbg] draft=" + (Core.Persistence.DesignerSessionStore.TryLoadDraft() is null ? "null" : "ok"));
        if (TryRestoreFromDraft(guard)) return;
        if (await TryRestoreLastSessionAsync(guard)) return;
        EnterBlankDesigner(guard);
    }

    private void EnterBlankDesigner(IDesignerBackGuard? guard)
    {
        if (Content != _mainView) SetPage(_mainView);
        guard?.EnterDesigner(_mainView.CurrentCloudLabelId, OnBrowserBackRequested, false);
    }

    /// <summary>用本机保存的设计器状态恢复（含本地新建、未上传的标签）。返回是否已恢复。</summary>
    private bool TryRestoreFromDraft(IDesignerBackGuard? guard, System.Guid? requireLabelId = null)
    {
        var draft = Core.Persistence.DesignerSessionStore.TryLoadDraft();
        if (draft is null) return false;
        // With a required id, a draft for another label is rejected. For example, if the URL asks
        // for label A and the draft holds B, this returns false and the cloud copy of A is loaded.
        if (requireLabelId is { } want && draft.LabelId != want) return false;
        if (!_mainView.RestoreDraft(draft)) return false;
        SetPage(_mainView);
        // A draft with an empty id is passed to the guard as having no label id.
        var docId = draft.LabelId == System.Guid.Empty ? (System.Guid?)null : draft.LabelId;
        ServiceLocator.TryGetService<IDesignerBackGuard>()?.EnterDesigner(docId, OnBrowserBackRequested,
            requireLabelId is { } r && docId is { } d && r == d);
        Console.WriteLine($"[AppShell] 已用本机草稿恢复设计器：{draft.LabelName ?? "未命名"}（{draft.Json.Length} 字符）");
        return true;
    }

    private async Task<bool> TryRestoreLastSessionAsync(IDesignerBackGuard? guard)
    {
        // Only the stored label id is used; the content is fetched again, and a failure returns
        // false so a blank designer follows.
        var session = Core.Persistence.DesignerSessionStore.TryLoad();
        if (session is null) return false;
        var labels = LabelLibraryIntegration.Labels;
        if (labels is null) return false;
        try
        {
            OpenInDesigner(await labels.GetWithContentAsync(session.LabelId), false);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[AppShell] 恢复上次编辑的标签失败：" + ex.Message);
            return false;
        }
    }

    private async Task<bool> TryOpenFromTicketAsync(IDesignerBackGuard? guard)
    {
        var ticket = DesignerLaunchArgs.Ticket;
        if (string.IsNullOrWhiteSpace(ticket))
            ticket = guard?.GetStartupTicket();
        if (string.IsNullOrWhiteSpace(ticket)) return false;
        // The ticket is cleared before redeeming, so a later startup sync (for example, after
        // `SwitchTo`) will not redeem it again.
        DesignerLaunchArgs.Ticket = null;

        var tickets = DesignerTicketIntegration.Tickets;
        // Without the ticket service, startup still counts as handled and ends on a blank
        // designer.
        if (tickets is null)
        {
            EnterBlankDesigner(guard);
            return true;
        }

        try
        {
            var content = await tickets.RedeemAsync(new RedeemDesignerTicketInput { Ticket = ticket! });
            var label = await ResolveLaunchLabelAsync(content.LabelId, content.LabelCategory, content.LabelName);
            if (label is null)
            {
                EnterBlankDesigner(guard);
                return true;
            }
            OpenInDesigner(label, adoptExistingUrl: false);
            // Launch data is applied after the label is opened, and auto-print runs last;
            // preferences were already awaited by the caller.
            _mainView.ApplyLaunchData(content.Data, content.CustomerName);
            if (IsPrintLaunch(content.Mode, content.AutoPrint))
                await _mainView.AutoPrintAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine(Abp.Localization.Loc.T("Msg:MiscRedeemLaunchTicketFailed") + ex.Message);
            EnterBlankDesigner(guard);
        }

        return true;
    }

    private async Task<bool> TryOpenFromLaunchArgsAsync(IDesignerBackGuard? guard)
    {
        if (!DesignerLaunchArgs.HasLaunchIntent) return false;

        var labelId = DesignerLaunchArgs.LabelId;
        var category = DesignerLaunchArgs.LabelCategory;
        var name = DesignerLaunchArgs.LabelName;
        // All values are copied out, and `Data` into a new dictionary, because `Clear` runs next.
        var data = new Dictionary<string, string>(DesignerLaunchArgs.Data);
        var mode = DesignerLaunchArgs.Mode;
        var autoPrint = DesignerLaunchArgs.AutoPrint;
        DesignerLaunchArgs.Clear();

        try
        {
            var label = await ResolveLaunchLabelAsync(labelId, category, name);
            if (label is null)
            {
                EnterBlankDesigner(guard);
                return true;
            }
            OpenInDesigner(label, adoptExistingUrl: false);
            _mainView.ApplyLaunchData(data);
            if (IsPrintLaunch(mode, autoPrint))
                await _mainView.AutoPrintAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine(Abp.Localization.Loc.T("Msg:MiscOpenStartupLabelFailed") + ex.Message);
            EnterBlankDesigner(guard);
        }

        return true;
    }

    private static async Task<LabelDocumentWithContentDto?> ResolveLaunchLabelAsync(
        System.Guid? labelId,
        string? category,
        string? name)
    {
        var labels = Core.Integration.LabelLibraryIntegration.Labels;
        if (labels is null) return null;

        // A non-empty id wins; `Guid.Empty` is treated as no id.
        if (labelId is { } id && id != System.Guid.Empty)
            return await labels.GetWithContentAsync(id);

        // The search keyword is the category if one is present, otherwise the name. An exact
        // case-insensitive, trimmed match on the category is tried first, then on the name. For
        // example, a category of " Shipping " searches "Shipping" and matches an item named
        // "shipping". Only the first 200 results are checked.
        var keyword = string.IsNullOrWhiteSpace(category) ? name : category;
        if (string.IsNullOrWhiteSpace(keyword)) return null;

        var list = await labels.GetListAsync(new GetLabelDocumentListInput
        {
            Keyword = keyword.Trim(),
            MaxResultCount = 200,
        });
        var match = list.Items.FirstOrDefault(x =>
            string.Equals(x.Name.Trim(), category?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? list.Items.FirstOrDefault(x =>
                string.Equals(x.Name.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase));
        return match is null ? null : await labels.GetWithContentAsync(match.Id);
    }

    /// <summary>
    /// A launch prints if `autoPrint` is set or the mode is "print", ignoring case and spaces; "
    /// Print " counts.
    /// </summary>
    private static bool IsPrintLaunch(string? mode, bool autoPrint)
        => autoPrint || string.Equals(mode?.Trim(), "print", StringComparison.OrdinalIgnoreCase);

    private void OnBrowserBackRequested()
    {
        _mainView.ShowMyLabelsOverlay();
    }

    private void SetPage(Control page)
    {
        // The animation runs only on an actual page change, but orientation is applied on every
        // call.
        if (Content != page)
        {
            PrepareEnterAnimation(page);
            Content = page;
        }
        ApplyOrientationFor(page);
    }

    private static void PrepareEnterAnimation(Control page)
    {
        // An existing `TranslateTransform` is reused; any other render transform is replaced.
        if (page.RenderTransform is not TranslateTransform t)
        {
            t = new TranslateTransform();
            page.RenderTransform = t;
        }
        // These start values equal the start arguments given to `UiMotion.RunAsync`, so the page
        // is already at its start state before the animation begins.
        t.X = 120;
        page.Opacity = 0.35;

        // An unloaded page waits for `Loaded`, and the handler removes itself so the animation
        // runs once per entry.
        if (page.IsLoaded)
            UiMotion.RunAsync(page, 120, 0, 0.35, 1, 260);
        else
            page.Loaded += OnLoaded;

        void OnLoaded(object? sender, RoutedEventArgs e)
        {
            page.Loaded -= OnLoaded;
            UiMotion.RunAsync(page, 120, 0, 0.35, 1, 260);
        }
    }

    // 设计器页锁定竖屏；其它页面解除方向锁定
    private void ApplyOrientationFor(Control page)
    {
        var orientation = ServiceLocator.TryGetService<IScreenOrientation>();
        // Without an orientation service, pages switch with no change to orientation.
        if (orientation is null) return;
        if (page == _mainView) orientation.LockPortrait();
        else orientation.Unlock();
    }
}
