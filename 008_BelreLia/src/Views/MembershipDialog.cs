/*
 * Shows the membership and recharge center. When attached to the visual tree it loads the user's
 * wallet and then the active membership plans through services from the service locator. The
 * wallet fills the header, both payment-channel selectors, the recharge preset buttons and the
 * custom-amount limits. The plans become one tab per level plus a final points-purchase tab.
 * Selecting a level filters `_allPlans` into `_visiblePlans` and re-renders, while the points tab
 * slides `CreditsArea` over `PlansArea`; `_currentLevel` and `_contentSwitchToken` carry state
 * between these switches. The wallet must load first, because the member level it sets chooses the
 * default tab.
 */
using Avalonia.Collections;
using BelreLia.Controls;
using BelreLia.Hosting;
using BelreLia.Models;
using BelreLia.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Membership.Membership;
using Payment;
using Payment.Recharge;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BelreLia.Abp.Localization;
using Volo.Abp.Application.Dtos;

namespace BelreLia.Views;

/// <summary>
/// 会员中心：顶部套餐列表，选中后展开支付面板。
/// </summary>
public partial class MembershipDialog : UserControl, IOverlayPageBack
{
    /// <summary>会员中心维持大屏可读性，作为覆盖层时保持「非全屏」紧凑宽度。</summary>
    public const double CompactMaxWidth = 640;
    /// <summary>
    /// Every loaded plan in sort order; `_visiblePlans` holds the subset for the selected level
    /// tab.
    /// </summary>
    private readonly ObservableCollection<MembershipPlanCard> _allPlans = [];
    private readonly ObservableCollection<MembershipPlanCard> _visiblePlans = [];
    /// <summary>
    /// Name of the selected level tab, or null before any level is chosen; `TryGoBack` uses it to
    /// return from the points tab.
    /// </summary>
    private string? _currentLevel;
    private MembershipPlanCard? _selectedPlan;
    private string? _memberLevelName;
    private readonly string _userName;
    private MyWalletDto? _wallet;
    private PaymentSessionDto? _session;
    private RechargeOrderDto? _order;
    private DispatcherTimer? _pollTimer;
    private bool _busy;
    /// <summary>
    /// Incremented by every `SetCreditsMode` call, so a slide-in that finishes after a newer switch
    /// can tell it is stale.
    /// </summary>
    private int _contentSwitchToken;
    private const int SlideDurationMs = 240;
    private const double SlideOffset = 120;
    private const double LevelSlideOffset = 48;
    private MembershipBenefitMatrixDto? _benefitMatrix;
    private readonly List<(Button Button, MembershipPlanCard Plan)> _planCardButtons = [];
    /// <summary>
    /// Level tab buttons in column order; their string `Content` is the level name used for
    /// matching and indexing.
    /// </summary>
    private readonly List<Button> _levelTabButtons = [];
    private Button? _creditsTabButton;

    /// <summary>
    /// With an empty user name, the header shows the generic account label.
    /// </summary>
    public MembershipDialog() : this(string.Empty)
    {
    }

    public MembershipDialog(string userName = "")
    {
        _userName = userName;
        InitializeComponent();
        // The `mobile` style class is added only on Android and iOS.
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
        {
            Classes.Add("mobile");
        }
        // Loading runs on every attach. `LoadAsync` clears the plan list and the builders clear
        // their panels, so re-attaching rebuilds the content without duplicating it.
        AttachedToVisualTree += (_, _) =>
        {
            _ = LoadAsync();
        };
        DetachedFromVisualTree += (_, _) => StopPolling();
    }

    /// <summary>
    /// Wallet and plans load in sequence. A missing recharge service or a wallet failure stops
    /// before any plans load, so no tabs appear. A missing membership service returns silently,
    /// leaving only the wallet data.
    /// </summary>
    private async Task LoadAsync()
    {
        var rechargeAppService = ServiceLocator.TryGetService<IRechargeAppService>();
        if (rechargeAppService == null)
        {
            SetStatus(Loc.T("Msg:EntServerErrRenewTopupUnavailable"), true);
            return;
        }
        try
        {
            _wallet = await rechargeAppService.GetMyWalletAsync();
            ShowWallet(_wallet);
        }
        catch (Exception ex)
        {
            SetStatus($"加载钱包失败：{Describe(ex)}", true);
            return;
        }

        var membershipAppService = ServiceLocator.TryGetService<IMembershipPlanAppService>();
        if (membershipAppService == null)
        {
            return;
        }
        try
        {
            // Requests active plans only, capped at 50 results.
            var plans = await membershipAppService.GetListAsync(new GetMembershipPlanListInput
            {
                OnlyActive = true,
                MaxResultCount = 50
            });
            _allPlans.Clear();
            // Sorted by `Sort`, with ties broken by ascending price. `BuildLevelTabs` keeps this
            // order for the tabs, taking levels by first appearance.
            foreach (var plan in plans.Items.OrderBy(x => x.Sort).ThenBy(x => x.PriceYuan))
            {
                _allPlans.Add(new MembershipPlanCard(plan));
            }
            // 默认只显示当前会员等级的套餐
            BuildLevelTabs();
            // The benefit matrix loads after the tabs are built, so the first `SelectLevel` skips
            // it while `_benefitMatrix` is still null.
            await LoadBenefitMatrixAsync(membershipAppService);
        }
        catch (Exception ex)
        {
            SetStatus($"加载会员套餐失败：{Describe(ex)}", true);
        }
    }

    private void ShowWallet(MyWalletDto wallet)
    {
        // Stored before `BuildLevelTabs` runs, so that method can open the tab matching the user's
        // current level.
        _memberLevelName = wallet.MemberLevelDisplayName;
        // 顶部：账号 + 会员 + 积分
        var user = this.FindControl<TextBlock>("UserNameText");
        if (user != null)
        {
            user.Text = string.IsNullOrWhiteSpace(_userName) ? "当前账号" : _userName;
        }
        var member = this.FindControl<TextBlock>("MemberText");
        if (member != null)
        {
            // Shows the level name followed by the expiry date (yyyy-MM-dd) in full-width
            // parentheses, or just the name when there is no expiry time.
            member.Text = wallet.MemberExpireTime is { } exp
                ? $"{wallet.MemberLevelDisplayName}（{exp:yyyy-MM-dd} 到期）"
                : wallet.MemberLevelDisplayName;
        }
        var points = this.FindControl<TextBlock>("PointsText");
        if (points != null)
        {
            points.Text = $"{wallet.Balance:N0} 积分";
        }
        var expireText = this.FindControl<TextBlock>("PointsExpireText");
        if (expireText != null)
        {
            // The points-expiry hint is shown only for a positive balance; with a zero balance its
            // text is left unchanged.
            expireText.IsVisible = wallet.Balance > 0;
            if (wallet.Balance > 0)
            {
                expireText.Text = wallet.NextExpireTime is { } ne
                    ? string.Format(Loc.T("Member:PointsExpireAt"), wallet.NextExpirePoints.ToString("N0"), ne.ToString("yyyy-MM-dd"))
                    : Loc.T("Member:PointsNoExpire");
            }
        }
        var rateText = this.FindControl<TextBlock>("RateText");
        if (rateText != null)
        {
            // The rate is clamped to at least 1, so a `PointsPerYuan` of 0 displays "1 元 = 1 积分".
            rateText.Text = $"1 元 = {Math.Max(1, wallet.PointsPerYuan)} 积分，支付成功后立即到账。";
        }

        BuildChannels(wallet);
        BuildPresets(wallet);
        ApplyAmountLimits(wallet);
    }

    private void BuildChannels(MyWalletDto wallet)
    {
        // Blank channel codes are dropped. If nothing remains, a single `Mock` option is used so
        // each combo still has an item.
        var options = wallet.AvailableChannels
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => new PaymentChannelOption(c, PaymentChannels.GetDisplayName(c)))
            .ToList();
        if (options.Count == 0)
        {
            options.Add(new PaymentChannelOption("Mock", PaymentChannels.GetDisplayName("Mock")));
        }
        foreach (var name in new[] { "ChannelCombo", "CreditsChannelCombo" })
        {
            var combo = this.FindControl<ComboBox>(name);
            if (combo != null)
            {
                // Each combo gets its own list of new option objects, so the two selectors never
                // share item instances. The first channel is preselected.
                combo.ItemsSource = options.Select(o => new PaymentChannelOption(o.Code, o.Name)).ToList();
                combo.SelectedIndex = 0;
            }
        }
    }

    private void BuildPresets(MyWalletDto wallet)
    {
        var panel = this.FindControl<WrapPanel>("PresetPanel");
        if (panel == null) return;
        panel.Children.Clear();
        // Uses the wallet's presets, or the default presets when the wallet has none.
        var presets = wallet.RechargePresets.Count > 0 ? wallet.RechargePresets : PaymentConsts.DefaultRechargePresets.ToList();
        // Duplicates are removed and amounts sorted ascending, e.g. [50, 10, 50] gives buttons ¥10
        // and ¥50. The `0.##` format turns 9.90 into ¥9.9, and `Tag` keeps the numeric amount for
        // the click handler.
        foreach (var amount in presets.Distinct().OrderBy(x => x))
        {
            var button = new Button
            {
                Content = $"¥{amount:0.##}",
                Tag = amount
            };
            button.Classes.Add("preset");
            button.Click += OnBuyPresetClick;
            panel.Children.Add(button);
        }
    }

    private void ApplyAmountLimits(MyWalletDto wallet)
    {
        var custom = this.FindControl<NumericUpDown>("CustomAmount");
        if (custom == null) return;
        // A non-positive wallet limit falls back to 1 yuan for the minimum and 100000 yuan for the
        // maximum.
        custom.Minimum = wallet.MinRechargeYuan > 0 ? wallet.MinRechargeYuan : 1;
        custom.Maximum = wallet.MaxRechargeYuan > 0 ? wallet.MaxRechargeYuan : 100000;
        // Only a missing value or one below 1 is replaced with the minimum.
        if (custom.Value == null || custom.Value < 1)
        {
            custom.Value = custom.Minimum;
        }
        var row = this.FindControl<WrapPanel>("CustomRow");
        if (row != null)
        {
            row.IsVisible = wallet.AllowCustomAmount;
        }
    }

    /// <summary>
    /// Builds the tab strip in one star-sized grid column per distinct level, then adds the points
    /// tab in the last column. For example, plans with levels A, A, B give A in column 0, B in
    /// column 1 and the points tab in column 2.
    /// </summary>
    private void BuildLevelTabs()
    {
        var host = this.FindControl<Grid>("LevelTabsHost");
        if (host == null) return;
        host.Children.Clear();
        host.ColumnDefinitions.Clear();
        _levelTabButtons.Clear();

        var levels = _allPlans.Select(p => p.LevelName).Distinct().ToList();
        for (var i = 0; i < levels.Count; i++)
        {
            host.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var level = levels[i];
            var button = new Button { Content = level };
            button.Classes.Add("level-tab");
            // `level` is a fresh local on each iteration, so each button's handler selects its own
            // level.
            button.Click += (_, _) => SelectLevel(level);
            Grid.SetColumn(button, i);
            host.Children.Add(button);
            _levelTabButtons.Add(button);
        }

        host.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        _creditsTabButton = new Button { Content = Loc.T("Member:BuyPoints") };
        _creditsTabButton.Classes.Add("level-tab");
        _creditsTabButton.Click += (_, _) => SelectCreditsTab();
        Grid.SetColumn(_creditsTabButton, levels.Count);
        host.Children.Add(_creditsTabButton);

        // 默认落在当前会员等级的标签；没有则取第一个
        var defaultLevel = levels.FirstOrDefault(l => l == _memberLevelName) ?? levels.FirstOrDefault();
        if (defaultLevel != null)
        {
            SelectLevel(defaultLevel, animate: false);
        }
        else
        {
            RenderPlanCards();
        }
    }

    /// <summary>
    /// Marks the matching tab active, leaves points mode and refilters plans, selecting the level's
    /// first plan or null if there is none. Moving to a tab left of the previous one slides in from
    /// the left: previous index 2 and new index 0 give direction -1. A first selection, with
    /// previous index -1, gives 1.
    /// </summary>
    private void SelectLevel(string level, bool animate = true)
    {
        var previousIndex = IndexOfLevelTab(_currentLevel);
        var newIndex = IndexOfLevelTab(level);
        var direction = previousIndex >= 0 && newIndex >= 0 && newIndex < previousIndex ? -1 : 1;
        // Read before `SetCreditsMode(false)` hides the area. When leaving the points tab, its
        // slide-out already animates, so the level animation is skipped.
        var wasCreditsMode = this.FindControl<StackPanel>("CreditsArea") is { IsVisible: true };

        _currentLevel = level;
        for (var i = 0; i < _levelTabButtons.Count; i++)
        {
            var active = string.Equals(_levelTabButtons[i].Content as string, level, StringComparison.Ordinal);
            _levelTabButtons[i].Classes.Set("active", active);
        }
        _creditsTabButton?.Classes.Set("active", false);
        SetCreditsMode(false);
        _visiblePlans.Clear();
        foreach (var plan in _allPlans.Where(p => p.LevelName == level))
        {
            _visiblePlans.Add(plan);
        }
        _selectedPlan = _visiblePlans.FirstOrDefault();
        RenderPlanCards();
        if (_benefitMatrix is not null)
            RenderBenefitMatrix(_benefitMatrix);

        if (animate && !wasCreditsMode)
        {
            AnimateLevelChange(direction);
        }
    }

    /// <summary>
    /// Matches tab captions by ordinal string comparison; returns -1 for null or an unknown level.
    /// </summary>
    private int IndexOfLevelTab(string? level)
    {
        if (level == null) return -1;
        for (var i = 0; i < _levelTabButtons.Count; i++)
        {
            if (string.Equals(_levelTabButtons[i].Content as string, level, StringComparison.Ordinal))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Runs as `async void`, so the catch-all keeps animation exceptions from reaching the
    /// dispatcher.
    /// </summary>
    private async void AnimateLevelChange(double direction)
    {
        try
        {
            var tasks = new List<Task>(2);
            var cards = this.FindControl<Grid>("PlanCardsHost");
            if (cards != null && cards.IsVisible)
            {
                // Cards start `LevelSlideOffset` pixels to the side, e.g. -48 for direction -1,
                // and slide back into place.
                tasks.Add(SlideFadeInAsync(cards, LevelSlideOffset * direction));
            }
            var compare = this.FindControl<Border>("BenefitMatrixCard");
            if (compare != null && compare.IsVisible)
            {
                tasks.Add(FadeInAsync(compare, 0.35));
            }
            if (tasks.Count > 0)
            {
                await Task.WhenAll(tasks);
            }
        }
        catch
        {
            // 动效失败可忽略，卡片保持可见
        }
    }

    private void SelectCreditsTab()
    {
        foreach (var button in _levelTabButtons)
        {
            button.Classes.Set("active", false);
        }
        _creditsTabButton?.Classes.Set("active", true);
        SetCreditsMode(credits: true);
    }

    /// <summary>连同底下的对比表一起替换，避免两块内容卡顿/闪烁。</summary>
    private async void SetCreditsMode(bool credits)
    {
        // Returns without switching if either area is not in the template.
        var plans = this.FindControl<StackPanel>("PlansArea");
        var creditsArea = this.FindControl<StackPanel>("CreditsArea");
        if (plans == null || creditsArea == null) return;
        // The token is taken before the early returns, so even a no-op call invalidates a slide-in
        // still in progress.
        var token = ++_contentSwitchToken;
        if (credits)
        {
            if (creditsArea.IsVisible) return;
            // Both areas stay visible while the points area slides in over the plans. Plans are
            // hidden only if no newer switch happened during the await.
            plans.IsVisible = true;
            creditsArea.IsVisible = true;
            await SlideInAsync(creditsArea);
            if (token != _contentSwitchToken) return;
            plans.IsVisible = false;
        }
        else
        {
            if (!creditsArea.IsVisible) return;
            plans.IsVisible = true;
            // Plans are shown first, so they are already underneath while the points area slides
            // out and is hidden.
            await SlideOutAsync(creditsArea);
        }
    }

    /// <summary>返回自身按钮：支付面板 → 积分商城 → 会员套餐 → 关闭；true 表示已消费。</summary>
    public bool TryGoBack()
    {
        var payPanel = this.FindControl<ScrollViewer>("PayPanel");
        if (payPanel is { IsVisible: true })
        {
            ReturnToBrowse();
            return true;
        }
        var credits = this.FindControl<StackPanel>("CreditsArea");
        if (credits is { IsVisible: true })
        {
            var level = _currentLevel ?? (_levelTabButtons.FirstOrDefault()?.Content as string);
            if (level != null)
            {
                SelectLevel(level);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Opacity is reset to 1 before the call, which then receives the offset-to-0 slide, 0.35-to-1
    /// opacity and the 240 ms duration.
    /// </summary>
    private static async Task SlideInAsync(Control page, double offset = SlideOffset)
    {
        page.Opacity = 1;
        await UiMotion.RunAsync(page, offset, 0, 0.35, 1, SlideDurationMs);
    }

    private static async Task SlideOutAsync(Control page, double offset = SlideOffset)
    {
        // After hiding, opacity and any `TranslateTransform` X offset are reset so the next
        // slide-in starts from a clean state.
        await UiMotion.RunAsync(page, 0, offset, 1, 0, SlideDurationMs);
        page.IsVisible = false;
        page.Opacity = 1;
        if (page.RenderTransform is TranslateTransform t) t.X = 0;
    }

    /// <summary>
    /// Same motion call as `SlideInAsync`, but with a caller-chosen start offset and a 0.2 starting
    /// opacity.
    /// </summary>
    private static Task SlideFadeInAsync(Control page, double fromX)
        => UiMotion.RunAsync(page, fromX, 0, 0.2, 1, SlideDurationMs);
}
