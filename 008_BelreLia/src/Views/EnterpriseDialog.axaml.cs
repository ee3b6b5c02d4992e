/*
 * Runs an overlay page that lists the user's personal space and the enterprises they belong to.
 * Loading starts only once, either when the entry animation reports completion or 1.5 s after the
 * control joins the visual tree. LoadAsync then resolves the enterprise context store, shows the
 * spaces view, and checks the wallet level to decide whether the create card is visible. After
 * that it fetches the enterprise list, renders the current-space strip and the space rows, and
 * finally loads pending invitations. The row builders read the shared _store and _enterprises
 * fields, and a failed fetch reports through SetStatus and skips every later step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Services.Enterprise;
using Enterprise.Enterprises;
using Enterprise.Members;
using Payment.Recharge;
using BelreLia.Hosting;

namespace BelreLia.Views;

/// <summary>
/// 企业管理界面：
///
/// 三段切换通过显隐控件实现：统一用 <see cref="ShowView"/> 切换。
/// - 空间列表（我的空间）：个人空间 + 我加入的企业空间；
/// - 企业页：空间条 + 企业成员；
/// - 新建企业：仅大会员二级（3）可进。
/// </summary>
public partial class EnterpriseDialog : UserControl, IOverlayPageEnter
{
    private const int PageSize = 20;
    public const double CompactMaxWidth = 640;
    public const double OverlayMaxWidth = 900;
    public const double OverlayMaxHeight = 720;

    private readonly Func<bool>? _hasUnsavedChanges;
    /// <summary>
    /// Stays null until LoadAsync resolves it; while it is null, every row compares against a null
    /// current id, so only the personal row counts as current.
    /// </summary>
    private IEnterpriseContextStore? _store;
    private bool _buildingRows;
    private int _memberPage;
    private long _memberTotal;
    /// <summary>
    /// Holds the last list fetched successfully; a failed reload leaves it untouched, and
    /// ShowCurrentSpace matches against it.
    /// </summary>
    private List<MyEnterpriseDto> _enterprises = [];
    private List<EnterpriseMemberDto> _members = [];
    private PlatformUserDto? _selectedInviteUser;
    private bool _busy;
    /// <summary>
    /// Shared one-shot guard between the animation callback and the delayed fallback, so LoadAsync
    /// runs at most once per instance.
    /// </summary>
    private bool _enterLoadStarted;
    private readonly Dictionary<Guid, Border> _resetPanels = [];

    public EnterpriseDialog() : this(null)
    {
    }

    public EnterpriseDialog(Func<bool>? hasUnsavedChanges)
    {
        _hasUnsavedChanges = hasUnsavedChanges;
        InitializeComponent();

        if (this.FindControl<ComboBox>("InviteRoleCombo") is { } inviteRoles)
        {
            inviteRoles.ItemsSource = AssignableRoles;
            inviteRoles.SelectedIndex = 1; // 默认 member
        }
        if (this.FindControl<ComboBox>("SubRoleCombo") is { } subRoles)
        {
            subRoles.ItemsSource = AssignableRoles;
            subRoles.SelectedIndex = 1;
        }

        // The compact state follows the root's own width against CompactMaxWidth: a width of 600
        // switches compact on, while 640 or more switches it off.
        if (this.FindControl<DockPanel>("EgRoot") is { } root)
            root.SizeChanged += (_, e) => SetCompact(e.NewSize.Width < CompactMaxWidth);

        // 若动效事件未到，AttachedToVisualTree 后 1.5s 兜底执行主线（仅触发一次）。
        AttachedToVisualTree += (_, _) => _ = FallbackLoadAsync();
    }

    /// <summary>动效首帧 1.5s 仍未就位时兜底执行（动效事件一旦已到即跳过）。</summary>
    private async System.Threading.Tasks.Task FallbackLoadAsync()
    {
        // This early exit only skips the wait when loading has already begun; the check in
        // OnEnterAnimationCompleted still catches an animation that finishes during the 1.5 s
        // delay.
        if (_enterLoadStarted)
            return;
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(1.5));
        OnEnterAnimationCompleted();
    }

    /// <summary>入场动效完成回调（仅加载一次）。</summary>
    public void OnEnterAnimationCompleted()
    {
        if (_enterLoadStarted)
            return;
        _enterLoadStarted = true;
        _ = LoadAsync();
    }

    private void SetCompact(bool compact)
    {
        if (this.FindControl<DockPanel>("EgRoot") is not { } root)
            return;
        // Returning when the state is unchanged avoids touching Classes on every SizeChanged event
        // that stays on the same side of the threshold.
        if (root.Classes.Contains("compact") == compact)
            return;
        root.Classes.Set("compact", compact);
    }

    // ──────────────────────────────────────────── 加载 ─────

    private async System.Threading.Tasks.Task LoadAsync()
    {
        _store = ServiceLocator.TryGetService<IEnterpriseContextStore>();
        ShowView("SpacesView");
        // These two loads are awaited in sequence, so the create-card visibility is settled before
        // the space list request is sent.
        await LoadCreatePermissionAsync();
        await LoadSpacesAsync();
    }

    /// <summary>新建企业入口仅大会员二级（3）可见（纯显隐）。</summary>
    private async System.Threading.Tasks.Task LoadCreatePermissionAsync()
    {
        // Without a recharge service, or when the wallet call throws, the create card keeps
        // whatever visibility the markup gave it.
        if (ServiceLocator.TryGetService<IRechargeAppService>() is not { } recharge)
            return;
        try
        {
            var w = await recharge.GetMyWalletAsync();
            // The member level is compared as an integer, so level 2 hides the card and level 3 or
            // any higher level shows it.
            ApplyCreatePermission((int)w.MemberLevel >= 3);
        }
        catch
        {
            // 读取失败时：新建卡保持原状
        }
    }

    internal void ApplyCreatePermission(bool canCreate)
    {
        if (this.FindControl<Border>("CreateEnterpriseCard") is { } createCard)
            createCard.IsVisible = canCreate;
    }

    private async System.Threading.Tasks.Task LoadSpacesAsync()
    {
        if (ServiceLocator.TryGetService<IEnterpriseAppService>() is not { } service)
        {
            SetStatus(Loc.T("Msg:EntServerErrEnterpriseUnavailable"), error: true);
            return;
        }
        try
        {
            var result = await service.GetMyListAsync();
            // Only a successful call replaces the cached list; on an exception the method returns
            // before rebuilding rows or loading invitations.
            _enterprises = result.Items.ToList();
        }
        catch (Exception ex)
        {
            SetStatus("加载企业列表失败：" + Describe(ex), error: true);
            return;
        }
        ShowCurrentSpace();
        BuildSpaceList(_enterprises);
        // Invitations are requested only after the enterprise list has loaded and rendered.
        await LoadInvitationsAsync();
    }

    /// <summary>加载「待处理的邀请」。</summary>
    private async System.Threading.Tasks.Task LoadInvitationsAsync()
    {
        if (ServiceLocator.TryGetService<IEnterpriseMemberAppService>() is not { } service)
            return;
        List<MyInvitationDto> invitations;
        try
        {
            var result = await service.GetMyInvitationsAsync();
            invitations = result.Items.ToList();
        }
        catch (Exception ex)
        {
            SetStatus("加载邀请失败：" + Describe(ex), error: true);
            return;
        }
        BuildInvitationList(invitations);
    }

    // ──────────────────────────────────────────── 空间条 ─────

    /// <summary>当前空间条：从 store 快照 + 列表中匹配项渲染。</summary>
    private void ShowCurrentSpace()
    {
        var currentId = _store?.CurrentEnterpriseId;
        // When the store points at an enterprise missing from the fetched list, current stays
        // null: the name falls back to the store's cached name, but the role and seat chips hide
        // and the personal-space hint is shown.
        var current = currentId.HasValue ? _enterprises.FirstOrDefault(x => x.Id == currentId) : null;

        if (this.FindControl<TextBlock>("CurrentSpaceText") is { } name)
        {
            var text = current?.Name;
            if (string.IsNullOrWhiteSpace(text))
            {
                var storeName = _store?.CurrentEnterpriseName;
                // An empty or whitespace name in both the list entry and the store falls back to
                // the localized personal-space label.
                text = string.IsNullOrWhiteSpace(storeName) ? Loc.T("Ent:PersonalSpace") : storeName;
            }
            name.Text = text;
        }

        var inEnterprise = current is not null;
        if (this.FindControl<Border>("CurrentRoleChip") is { } roleChip)
            roleChip.IsVisible = inEnterprise;
        if (this.FindControl<Border>("CurrentSeatChip") is { } seatChip)
            seatChip.IsVisible = inEnterprise;
        if (current is not null)
        {
            if (this.FindControl<TextBlock>("CurrentRoleText") is { } role)
                role.Text = current.MyRoleDisplayName;
            if (this.FindControl<TextBlock>("CurrentSeatText") is { } seat)
                seat.Text = SeatTextWithPending(current);
        }

        if (this.FindControl<TextBlock>("CurrentSpaceHint") is { } hint)
        {
            hint.Text = inEnterprise
                ? "企业空间里的标签归属企业，团队成员按角色可见 / 可编辑。"
                : "个人空间里的标签只属于你自己。加入企业后，在企业空间里设计与打印的标签归属企业。";
        }
    }

    /// <summary>构建空间行（我的空间列表）。</summary>
    internal void BuildSpaceList(IReadOnlyList<MyEnterpriseDto> enterprises)
    {
        if (this.FindControl<StackPanel>("SpaceListPanel") is not { } panel)
            return;
        panel.Children.Clear();

        // 行1：个人空间（永远可用，无需权限）
        panel.Children.Add(BuildSpaceRow(null));

        foreach (var enterprise in enterprises)
            panel.Children.Add(BuildSpaceRow(enterprise));

        // The empty text reflects only the enterprise count, so it shows alongside the personal
        // row when the user belongs to no enterprise.
        if (this.FindControl<TextBlock>("SpaceEmptyText") is { } empty)
            empty.IsVisible = enterprises.Count == 0;
    }

    /// <summary>构建单行空间。左侧名称 + 右侧各列，窄宽时折叠。</summary>
    private Border BuildSpaceRow(MyEnterpriseDto? enterprise)
    {
        // For the personal row, enterprise?.Id is null, so that row is current exactly when the
        // store's current id is null or the store itself is missing.
        var isCurrent = _store?.CurrentEnterpriseId == enterprise?.Id;
        // The wide layout uses a stretching name column followed by fixed columns for role (120),
        // seats (110), pending invites (96) and the action (168).
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,120,110,96,168") };
        row.Classes.Add("eg-row-wide");
        row.Children.Add(Cell(enterprise?.Name ?? Loc.T("Msg:EntPersonalSpaceMine"), 0, TextPrimary));
        row.Children.Add(Cell(enterprise?.MyRoleDisplayName ?? "—", 1, TextPrimary));
        row.Children.Add(Cell(enterprise is null ? "—" : SeatText(enterprise), 2, TextPrimary));
        row.Children.Add(Cell(enterprise is null ? "—" : enterprise.PendingInviteCount.ToString(), 3, TextSecondary));
        row.Children.Add(SpaceActionCell(enterprise, isCurrent, 4));

        // 折叠态：chip 行
        var compact = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(14, 12) };
        compact.Classes.Add("eg-row-compact");

        var chips = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        chips.Children.Add(new TextBlock
        {
            Text = enterprise?.Name ?? Loc.T("Msg:EntPersonalSpaceMine"),
            FontWeight = FontWeight.Medium,
            Foreground = TextPrimary,
            Margin = new Avalonia.Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        chips.Children.Add(BuildChip(enterprise is null ? Loc.T("Msg:EntPersonal") : enterprise.MyRoleDisplayName, enterprise is null ? "eg-chip-default" : "eg-chip-info"));
        if (enterprise is not null)
        {
            chips.Children.Add(BuildChip(SeatText(enterprise), "eg-chip-default"));
            // The pending-invite chip is added only when the count is positive, unlike the wide
            // layout, which always prints the number.
            if (enterprise.PendingInviteCount > 0)
                chips.Children.Add(BuildChip($"待接受 {enterprise.PendingInviteCount}", "eg-chip-warning"));
        }

        var actions = SpaceActionCell(enterprise, isCurrent, wrap: true);
        actions.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chips, 0);
        Grid.SetColumn(actions, 1);
        compact.Children.Add(chips);
        compact.Children.Add(actions);

        var panel = new Panel();
        panel.Children.Add(row);
        panel.Children.Add(compact);

        return new Border { Classes = { "eg-space-row" }, Child = panel };
    }

    private Control SpaceActionCell(MyEnterpriseDto? enterprise, bool isCurrent, int column = 0, bool wrap = false)
    {
        Control action;
        if (isCurrent)
        {
            var chip = BuildChip("当前", "eg-chip-success");
            chip.HorizontalAlignment = HorizontalAlignment.Left;
            action = chip;
        }
        else
        {
            var button = new Button { Content = Loc.T("Msg:EntEnter") };
            button.Classes.Add("mud-btn-outlined");
            // The button carries the target enterprise's Id in Tag (null for the personal space)
            // and its name in CommandParameter (empty for personal) for OnEnterSpaceClick.
            button.Tag = enterprise?.Id;
            button.CommandParameter = enterprise?.Name ?? string.Empty;
            button.Click += OnEnterSpaceClick;
            action = button;
        }

        // The compact layout takes the bare control and places it in column 1 itself; the wide
        // layout gets it wrapped in a margined host already assigned to the requested column.
        if (wrap)
            return action;
        var host = new StackPanel { Margin = new Avalonia.Thickness(16, 0), VerticalAlignment = VerticalAlignment.Center };
        host.Children.Add(action);
        Grid.SetColumn(host, column);
        return host;
    }

    private static string SeatText(MyEnterpriseDto enterprise)
        => enterprise.SeatLimit is { } limit ? $"{enterprise.ActiveSeatCount}/{limit}" : $"{enterprise.ActiveSeatCount}/不限";

    internal static string SeatTextWithPending(MyEnterpriseDto enterprise)
    {
        // With 2 pending invites and the seats above, the result is "5/10（待接受 2）"; a zero or
        // negative count falls back to the plain seat text.
        if (enterprise.PendingInviteCount <= 0)
            return SeatText(enterprise);
        return $"{SeatText(enterprise)}（待接受 {enterprise.PendingInviteCount}）";
    }

    // ──────────────────────────────────────────── 我收到的邀请 ─────

    private void BuildInvitationList(IReadOnlyList<MyInvitationDto> invitations)
    {
        if (this.FindControl<StackPanel>("InvitationPanel") is not { } panel)
            return;
        // The panel is cleared even when the list is empty, so rows from an earlier load never
        // linger inside the hidden card.
        panel.Children.Clear();

        if (this.FindControl<Border>("InvitationsCard") is { } card)
            card.IsVisible = invitations.Count > 0;
        if (this.FindControl<TextBlock>("InvitationsTitle") is { } title)
            title.Text = $"我收到的邀请（{invitations.Count}）";

        foreach (var invitation in invitations)
        {
            panel.Children.Add(BuildInvitationRow(invitation));
        }
    }
}
