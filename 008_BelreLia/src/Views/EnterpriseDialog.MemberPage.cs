/*
 * Loads one page of members of the current enterprise and fills the member list and its paging
 * controls, and routes the member and invitation buttons to shared action helpers. Paging state
 * lives in _memberPage, _memberTotal and _members, with PageSize setting both the server skip and
 * the page arithmetic. Each button handler reads the target id from the button's Tag and passes it
 * along with a service call and a success message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Hosting;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Enterprise.Members;

namespace BelreLia.Views;

public partial class EnterpriseDialog : UserControl, IOverlayPageEnter
{
    /// <summary>
    /// A role pairs its stored Value with a Display text; ToString returns Display, so a control
    /// that shows the option as text shows the Display text.
    /// </summary>
    private sealed class RoleOption
    {
        public RoleOption(string value, string display)
        {
            Value = value;
            Display = display;
        }
        public string Value { get; }
        public string Display { get; }
        public override string ToString() => Display;
    }

    private async Task RefreshSelectedDataAsync()
    {
        // A missing store and a store with no current enterprise both lead back to the spaces
        // view.
        var currentId = _store?.CurrentEnterpriseId;
        if (currentId is null)
        {
            ShowView("SpacesView");
            return;
        }

        var membersService = ServiceLocator.TryGetService<IEnterpriseMemberAppService>();
        if (membersService is null)
        {
            SetStatus(Loc.T("Msg:EntServerErrMemberManagementUnavailable"), true);
            return;
        }

        // On a failed load the method returns before the list and paging controls are rebuilt, so
        // they keep their previous contents.
        try
        {
            var page = await membersService.GetListAsync(new GetEnterpriseMemberListInput
            {
                SkipCount = _memberPage * PageSize,
                MaxResultCount = PageSize
            });
            _memberTotal = page.TotalCount;
            // Owners sort first, then invited members, then by user name; this order applies only
            // within the fetched page.
            _members = page.Items.OrderBy(member => member.Role == "Owner" ? 0 : 1)
                .ThenBy(member => member.Status == "Invited" ? 0 : 1)
                .ThenBy(member => member.UserName)
                .ToList();
        }
        catch (Exception ex)
        {
            SetStatus(Loc.T("Msg:EntLoadMembersFailed").Replace("{0}", Describe(ex)), true);
            return;
        }

        BuildMemberList(_members);
        var memberPageText = this.FindControl<TextBlock>("MemberPageText");
        if (memberPageText is not null)
        {
            // Math.Max keeps at least one page, so a total of 0 shows page 1 of 1. With a PageSize
            // of 20 and 45 members, the page count is Ceiling(2.25) = 3.
            var pages = Math.Max(1, (int)Math.Ceiling(_memberTotal / (double)PageSize));
            memberPageText.Text = $"第 {_memberPage + 1} / {pages} 页｜共 {_memberTotal} 名成员";
        }

        var memberPrevButton = this.FindControl<Button>("MemberPrevButton");
        if (memberPrevButton is not null)
        {
            memberPrevButton.IsEnabled = _memberPage > 0;
        }

        var memberNextButton = this.FindControl<Button>("MemberNextButton");
        if (memberNextButton is not null)
        {
            // With a PageSize of 20 and 45 members, Next stays enabled on page index 1 (40 < 45)
            // and is disabled on index 2 (60 is not < 45).
            memberNextButton.IsEnabled = (_memberPage + 1) * PageSize < _memberTotal;
        }

        var emptyText = this.FindControl<TextBlock>("MemberEmptyText");
        if (emptyText is not null)
        {
            emptyText.IsVisible = _members.Count == 0;
        }
    }

    private async void OnAcceptInviteClick(object? sender, RoutedEventArgs e)
    {
        // Buttons whose Tag is not a Guid are ignored.
        if (sender is Button { Tag: Guid id })
        {
            await RunInvitationActionAsync(id, s => s.AcceptInviteAsync(id), "已加入企业。");
        }
    }

    private async void OnDeclineInviteClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Guid id })
        {
            await RunInvitationActionAsync(id, s => s.DeclineInviteAsync(id), "已拒绝该邀请。");
        }
    }

    private async void OnDisable(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Guid id })
        {
            await RunMemberActionAsync(id, s => s.DisableAsync(id), "已禁用该成员。");
        }
    }

    private async void OnEnable(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Guid id })
        {
            await RunMemberActionAsync(id, s => s.EnableAsync(id), "已启用该成员。");
        }
    }

    private async void OnRemove(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Guid id })
        {
            await RunMemberActionAsync(id, s => s.RemoveAsync(id), "已移除该成员。");
        }
    }

    private async void OnCancelInvite(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Guid id })
        {
            await RunMemberActionAsync(id, s => s.CancelInviteAsync(id), "已撤销邀请。");
        }
    }

    private async void OnEnterSpaceClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // A missing Guid Tag passes null, and a missing string CommandParameter passes an
            // empty string.
            var btn = button.Tag is Guid selectedId ? selectedId : (Guid?)null;
            await EnterSpaceAsync(btn, button.CommandParameter as string ?? string.Empty);
        }
    }
}
