/*
 * Implements the member-management actions of the enterprise dialog: per-member password-reset
 * panels, searching for and inviting platform users, creating sub-users, creating an enterprise,
 * paging the member list, switching between the spaces and members views, and building status
 * chips. Every action that calls the server follows the same steps. It checks the shared _busy
 * flag, resolves a service through ServiceLocator, sets _busy, awaits the call, reports the
 * outcome through SetStatus using Describe, and clears _busy in finally. Member changes then
 * refresh the data through AfterMemberMutationAsync, while invitation actions reload the spaces
 * list. The invite and sub-user panels are mutually exclusive, because opening either one hides
 * the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using BelreLia.Controls;
using BelreLia.Abp.Localization;
using BelreLia.Hosting;
using Enterprise.Enterprises;
using Enterprise.Members;
using Volo.Abp;
using Volo.Abp.Http.Client;

namespace BelreLia.Views;

/// <summary>
/// 企业空间弹窗：企业列表、成员管理、邀请与子用户。
/// </summary>
public partial class EnterpriseDialog : UserControl, IOverlayPageEnter
{
    private void OnToggleResetPasswordClick(object? sender, RoutedEventArgs e)
    {
        // The member id travels in the button's Tag, so a sender that is not a Button tagged with
        // a Guid is ignored.
        if (sender is not Button { Tag: Guid memberId }) return;
        ToggleResetPanel(memberId);
    }

    /// <summary>
    /// A null show flips the current visibility, while true or false forces it. An id with no entry
    /// in _resetPanels does nothing.
    /// </summary>
    private void ToggleResetPanel(Guid memberId, bool? show = null)
    {
        if (!_resetPanels.TryGetValue(memberId, out var panel)) return;
        panel.IsVisible = show ?? !panel.IsVisible;
    }

    private async System.Threading.Tasks.Task ResetPasswordAsync(Guid memberId, string password)
    {
        // The _busy guard drops a click while another call is in flight; the request is not
        // queued.
        if (_busy) return;
        var svc = ServiceLocator.TryGetService<IEnterpriseMemberAppService>();
        // If the service cannot be resolved, the method returns silently without showing any
        // status.
        if (svc is null) return;
        _busy = true;
        try
        {
            await svc.ResetPasswordAsync(memberId, new ResetMemberPasswordDto { NewPassword = password });
            SetStatus(Loc.T("Msg:EntMemberPasswordReset"));
            // The panel closes only on success, so after a failure the typed password stays in
            // place for a retry. Unlike RunMemberActionAsync, no member reload follows.
            ToggleResetPanel(memberId, false);
        }
        catch (Exception ex)
        {
            SetStatus("重置密码失败：" + Describe(ex), error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// The caller supplies the server call as a delegate that receives the resolved service. The
    /// success text is shown before the reload starts.
    /// </summary>
    private async System.Threading.Tasks.Task RunMemberActionAsync(
        Guid memberId,
        Func<IEnterpriseMemberAppService, System.Threading.Tasks.Task> action,
        string success)
    {
        if (_busy) return;
        var svc = ServiceLocator.TryGetService<IEnterpriseMemberAppService>();
        if (svc is null) return;
        _busy = true;
        try
        {
            await action(svc);
            SetStatus(success);
            // The reload runs inside try while _busy is still set, so other actions stay blocked
            // until the refresh finishes.
            await AfterMemberMutationAsync();
        }
        catch (Exception ex)
        {
            SetStatus("操作失败：" + Describe(ex), error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    private async System.Threading.Tasks.Task AfterMemberMutationAsync()
    {
        var appSvc = ServiceLocator.TryGetService<IEnterpriseAppService>();
        if (appSvc is not null)
        {
            try
            {
                // The refreshed list replaces _enterprises. If the call throws, the previous list
                // is kept and the flow continues.
                var list = await appSvc.GetMyListAsync();
                _enterprises = list.Items.ToList();
            }
            catch
            {
                // 刷新当前企业详情是体验优化；主操作已完成。
            }
        }
        // The header entry is looked up by the store's CurrentEnterpriseId. If _store is null or
        // no enterprise matches, null is passed to ShowMemberHeader.
        ShowMemberHeader(_enterprises.FirstOrDefault(x => x.Id == _store?.CurrentEnterpriseId));
        await LoadMembersAsync();
    }

    private void OnToggleInviteClick(object? sender, RoutedEventArgs e)
    {
        var panel = this.FindControl<Border>("InvitePanel");
        if (panel is null) return;
        // Opening the invite panel closes the sub-user panel first, keeping at most one form
        // visible.
        HideSubUserPanel();
        panel.IsVisible = !panel.IsVisible;
        if (panel.IsVisible)
        {
            // On open, the previous selection, results, search text and hint are all cleared, so a
            // user picked in an earlier session cannot be invited by accident.
            _selectedInviteUser = null;
            this.FindControl<StackPanel>("InviteResultPanel")?.Children.Clear();
            var search = this.FindControl<TextBox>("InviteSearchBox");
            if (search is not null) search.Text = string.Empty;
            var hint = this.FindControl<TextBlock>("InviteSearchHint");
            if (hint is not null) hint.Text = string.Empty;
        }
    }

    private void HideInvitePanel()
    {
        var panel = this.FindControl<Border>("InvitePanel");
        if (panel is not null) panel.IsVisible = false;
    }

    private void OnCancelInviteClick(object? sender, RoutedEventArgs e)
    {
        HideInvitePanel();
        SetStatus(string.Empty);
    }

    private async void OnSearchUserClick(object? sender, RoutedEventArgs e)
    {
        // The keyword is trimmed. An empty or missing box shows a hint in the panel and makes no
        // server call.
        var keyword = this.FindControl<TextBox>("InviteSearchBox")?.Text?.Trim() ?? string.Empty;
        var hint = this.FindControl<TextBlock>("InviteSearchHint");
        if (keyword.Length == 0)
        {
            if (hint is not null) hint.Text = Loc.T("Msg:EntEnterUsernameOrEmailFirst");
            return;
        }
        var svc = ServiceLocator.TryGetService<IEnterpriseMemberAppService>();
        if (svc is null)
        {
            SetStatus(Loc.T("Msg:EntServerErrCannotSearchUser"), error: true);
            return;
        }
        try
        {
            // Searching does not check or set _busy, so it can overlap with other running actions.
            var result = await svc.SearchPlatformUsersAsync(new SearchPlatformUserInput { Filter = keyword });
            // Rebuilding the results also clears _selectedInviteUser, so a selection from an
            // earlier search cannot carry over.
            BuildInviteResults(result.Items);
            if (hint is not null)
            {
                hint.Text = result.Items.Count == 0
                    ? "没有匹配的用户（按用户名 / 邮箱精确匹配）。让对方先注册，或用「新建子用户」直接建号。"
                    : "点一行选中，再选角色发送邀请。";
            }
        }
        catch (Exception ex)
        {
            SetStatus("搜索失败：" + Describe(ex), error: true);
        }
    }

    private void BuildInviteResults(IReadOnlyList<PlatformUserDto> users)
    {
        // Each user becomes a full-width button whose Tag holds the DTO, and OnPickInviteUserClick
        // reads that Tag back.
        var panel = this.FindControl<StackPanel>("InviteResultPanel");
        if (panel is null) return;
        panel.Children.Clear();
        _selectedInviteUser = null;
        foreach (var u in users)
        {
            var btn = new Button
            {
                Classes = { "mud-btn-outlined" },
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 6),
                Tag = u,
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = u.UserName, Foreground = TextPrimary },
                        new TextBlock
                        {
                            Text = string.IsNullOrWhiteSpace(u.Email) ? Loc.T("Msg:EntNoEmail") : u.Email,
                            FontSize = 12,
                            Foreground = TextSecondary,
                        },
                    },
                },
            };
            btn.Click += OnPickInviteUserClick;
            panel.Children.Add(btn);
        }
    }

    private void OnPickInviteUserClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PlatformUserDto user }) return;
        // Only the hint text shows which user is selected; the buttons themselves are not
        // restyled.
        _selectedInviteUser = user;
        var hint = this.FindControl<TextBlock>("InviteSearchHint");
        if (hint is not null) hint.Text = $"已选择：{user.UserName}";
    }

    private async void OnSendInviteClick(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Sending requires a user picked from the search results. Typing a name alone is not
        // enough.
        if (_selectedInviteUser is null)
        {
            SetStatus(Loc.T("Msg:EntSearchAndSelectUserFirst"), error: true);
            return;
        }
        var svc = ServiceLocator.TryGetService<IEnterpriseMemberAppService>();
        if (svc is null) return;
        // The role falls back to "Member" if the combo is missing, has no selection, or holds an
        // item that is not a RoleOption.
        var role = (this.FindControl<ComboBox>("InviteRoleCombo")?.SelectedItem as RoleOption)?.Value ?? "Member";
        _busy = true;
        try
        {
            await svc.InviteAsync(new InviteMemberDto { UserId = _selectedInviteUser.Id, Role = role });
            SetStatus("已向 " + _selectedInviteUser.UserName + " 发出邀请，等待对方接受。");
            // The panel is hidden on success, but _selectedInviteUser keeps its value until the
            // panel is reopened or a new search runs.
            HideInvitePanel();
            await AfterMemberMutationAsync();
        }
        catch (Exception ex)
        {
            SetStatus("邀请失败：" + Describe(ex), error: true);
        }
        finally
        {
            _busy = false;
        }
    }

        private void OnToggleSubUserClick(object? sender, RoutedEventArgs e)
    {
        var panel = this.FindControl<Border>("SubUserPanel");
        if (panel is null) return;
        // This mirrors the invite toggle. Opening clears the three text fields but leaves the role
        // combo as it was.
        HideInvitePanel();
        panel.IsVisible = !panel.IsVisible;
        if (panel.IsVisible)
        {
            var userNameBox = this.FindControl<TextBox>("SubUserNameBox");
            if (userNameBox is not null) userNameBox.Text = string.Empty;
            var emailBox = this.FindControl<TextBox>("SubEmailBox");
            if (emailBox is not null) emailBox.Text = string.Empty;
            var passwordBox = this.FindControl<TextBox>("SubPasswordBox");
            if (passwordBox is not null) passwordBox.Text = string.Empty;
        }
    }

    private void HideSubUserPanel()
    {
        var panel = this.FindControl<Border>("SubUserPanel");
        if (panel is not null) panel.IsVisible = false;
    }

    private void OnCancelSubUserClick(object? sender, RoutedEventArgs e)
    {
        HideSubUserPanel();
        SetStatus(string.Empty);
    }

    private async void OnCreateSubUserClick(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var svc = ServiceLocator.TryGetService<IEnterpriseMemberAppService>();
        if (svc is null)
        {
            SetStatus(Loc.T("Msg:EntServerErrCannotRegister"), error: true);
            return;
        }
        // The user name and email are trimmed, but the password is taken as typed, so leading or
        // trailing spaces stay in it.
        var userName = this.FindControl<TextBox>("SubUserNameBox")?.Text?.Trim() ?? string.Empty;
        var email = this.FindControl<TextBox>("SubEmailBox")?.Text?.Trim();
        var password = this.FindControl<TextBox>("SubPasswordBox")?.Text ?? string.Empty;
        var role = (this.FindControl<ComboBox>("SubRoleCombo")?.SelectedItem as RoleOption)?.Value ?? "Member";
        // Validation runs only after the service is resolved, so a missing service is reported
        // first even when the fields are empty.
        if (userName.Length == 0 || password.Length == 0)
        {
            SetStatus(Loc.T("Msg:EntUsernameAndInitialPasswordRequired"), error: true);
            return;
        }
        _busy = true;
        try
        {
            await svc.CreateSubUserAsync(new CreateSubUserDto
            {
                UserName = userName,
                Email = string.IsNullOrWhiteSpace(email) ? null : email,
                Password = password,
                Role = role,
            });
            SetStatus("已创建子用户 " + userName + "。");
            HideSubUserPanel();
            await AfterMemberMutationAsync();
        }
        catch (Exception ex)
        {
            SetStatus("创建失败：" + Describe(ex), error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    private async void OnCreateEnterpriseClick(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // The name is validated before the service lookup. For example, "  " trims to an empty
        // string and stops here with the localized prompt.
        var name = this.FindControl<TextBox>("CreateNameBox")?.Text?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            SetStatus(Loc.T("Msg:EntEnterEnterpriseName"), error: true);
            return;
        }
        var svc = ServiceLocator.TryGetService<IEnterpriseAppService>();
        if (svc is null)
        {
            SetStatus(Loc.T("Msg:EntServerErrCannotCreateEnterprise"), error: true);
            return;
        }
        _busy = true;
        // created is captured outside try, so if LoadSpacesAsync throws after a successful create,
        // the error is shown and the new enterprise is still entered.
        EnterpriseDto? created = null;
        try
        {
            created = await svc.CreateAsync(new CreateEnterpriseDto { Name = name });
            var box = this.FindControl<TextBox>("CreateNameBox");
            if (box is not null) box.Text = string.Empty;
            await LoadSpacesAsync();
        }
        catch (Exception ex)
        {
            SetStatus("创建企业失败：" + Describe(ex), error: true);
        }
        finally
        {
            _busy = false;
        }
        // 创建后直接进入企业空间
        if (created is not null)
        {
            await EnterSpaceAsync(created.Id, created.Name);
            // The success text appears only if the store now points at the new enterprise.
            // Otherwise any status set by EnterSpaceAsync stays.
            if (_store?.CurrentEnterpriseId == created.Id)
            {
                SetStatus("已创建企业「" + created.Name + "」，已进入企业空间。");
            }
        }
    }

    /// <summary>
    /// This works like RunMemberActionAsync, but success reloads the spaces list instead of the
    /// member view.
    /// </summary>
    private async System.Threading.Tasks.Task RunInvitationActionAsync(
        Guid memberId,
        Func<IEnterpriseMemberAppService, System.Threading.Tasks.Task> action,
        string success)
    {
        if (_busy) return;
        var svc = ServiceLocator.TryGetService<IEnterpriseMemberAppService>();
        if (svc is null) return;
        _busy = true;
        try
        {
            await action(svc);
            SetStatus(success);
            await LoadSpacesAsync();
        }
        catch (Exception ex)
        {
            SetStatus("操作失败：" + Describe(ex), error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Refreshing does not check _busy, so it can run alongside a pending action.
    /// </summary>
    private async void OnRefreshMembersClick(object? sender, RoutedEventArgs e) => await LoadMembersAsync();

    private void OnBackToSpacesClick(object? sender, RoutedEventArgs e)
    {
        // 必须清空状态栏，避免上一次成功提示残留到企业列表。
        SetStatus(string.Empty);
        ShowView("SpacesView");
        // The spaces reload is started without awaiting, so the view switches at once and the list
        // fills in later.
        _ = LoadSpacesAsync();
    }

    private async void OnMemberPrevClick(object? sender, RoutedEventArgs e)
    {
        // Pages are zero-based, so page 0 has no previous page.
        if (_memberPage == 0) return;
        _memberPage--;
        await LoadMembersAsync();
    }

    private async void OnMemberNextClick(object? sender, RoutedEventArgs e)
    {
        // Stops when the next page would start at or beyond the total. For example, if PageSize
        // were 20 with 40 members, on page 1 the check gives (1+1)*20 = 40 >= 40, so the handler
        // returns. The page number changes before loading, so a failed load leaves it advanced.
        if ((_memberPage + 1) * PageSize >= _memberTotal) return;
        _memberPage++;
        await LoadMembersAsync();
    }

    private void ShowView(string name)
    {
        // Exactly one of the two known views is shown. A name matching neither hides both.
        foreach (var n in new[] { "SpacesView", "MembersView" })
        {
            var c = this.FindControl<Control>(n);
            if (c is not null) c.IsVisible = (n == name);
        }
    }

    private static Border BuildChip(string text, string colorClass)
    {
        // Chips always carry the base "eg-chip" class, and the caller's class adds the color.
        var chip = new Border { Classes = { "eg-chip" }, Child = new TextBlock { Text = text } };
        chip.Classes.Add(colorClass);
        return chip;
    }

    /// <summary>状态 → 带色徽章。</summary>
    private static Border BuildStatusChip(string status, string text)
    {
        var chip = new Border { Classes = { "eg-chip" }, Child = new TextBlock { Text = text } };
        chip.Classes.Add(StatusChipClass(status));
        return chip;
    }

    /// <summary>
    /// The match is exact and case-sensitive. Any other status, such as "active", gets the default
    /// chip class.
    /// </summary>
    private static string StatusChipClass(string status) => status switch
    {
        "Active" => "eg-chip-success",
        "Invited" => "eg-chip-info",
        "Disabled" => "eg-chip-warning",
        "Removed" => "eg-chip-dark",
        _ => "eg-chip-default",
    };

    private void SetStatus(string text, bool error = false)
    {
        var tb = this.FindControl<TextBlock>("StatusText");
        if (tb is null) return;
        tb.Text = text ?? string.Empty;
        // Red marks errors and green marks everything else. The color is set even when the text is
        // cleared to empty.
        tb.Foreground = new SolidColorBrush(Color.Parse(error ? "#C62828" : "#1B7F3B"));
    }

    /// <summary>
    /// For a remote call, the server's error message is preferred when the response carried one;
    /// otherwise the exception's own message is used.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        BusinessException business => business.Message,
        AbpRemoteCallException remote => remote.Error?.Message ?? remote.Message,
        _ => ex.Message,
    };
}
