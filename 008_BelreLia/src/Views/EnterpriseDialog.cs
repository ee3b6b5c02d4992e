/*
 * Builds the member-management part of the enterprise dialog: cards for invitations sent to the
 * current user, a member list with a wide and a compact layout per member, and handlers that
 * change a member's role or status through IEnterpriseMemberAppService. EnterSpaceAsync switches
 * between the personal space and an enterprise, or only reloads the view when the target is
 * already current. LoadMembersAsync then refreshes the enterprise context, the invitations and the
 * header before it loads the member data. BuildMemberList rebuilds every row while _buildingRows
 * is set, and each manageable row registers a hidden reset-password panel in _resetPanels. The
 * mutating handlers share the _busy flag, report through SetStatus and reload the members when a
 * call fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Services.Enterprise;
using Microsoft.Extensions.DependencyInjection;
using Enterprise;
using Enterprise.Enterprises;
using Enterprise.Members;

namespace BelreLia.Views;

public partial class EnterpriseDialog : UserControl, IOverlayPageEnter
{
    /// <summary>
    /// Builds one card for an invitation addressed to the current user. The invitation's MemberId
    /// goes into the Tag of both buttons, so the shared accept and decline handlers can tell which
    /// invitation was clicked.
    /// </summary>
    private Border BuildInvitationRow(MyInvitationDto invitation)
    {
        var infoStack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        infoStack.Children.Add(new TextBlock
        {
            Text = invitation.EnterpriseName,
            FontWeight = FontWeight.Medium,
            Foreground = TextPrimary,
        });
        // Holds the role chip. It is added below the inviter line, after that line has been added.
        var metaWrap = new WrapPanel();
        metaWrap.Children.Add(BuildChip(invitation.RoleDisplayName, "eg-chip-info"));
        // A blank inviter name shows as unknown. The invite time, when set, is shown in local
        // time either way, e.g. "2024-03-05 14:30".
        var invitedAtText = Loc.T("Enterprise:Inviter") + " " +
            (string.IsNullOrWhiteSpace(invitation.InvitedByUserName) ? Loc.T("Enterprise:UnknownInviter") : invitation.InvitedByUserName) +
            (invitation.InvitedAt.HasValue ? $" · {invitation.InvitedAt.Value.ToLocalTime():yyyy-MM-dd HH:mm}" : string.Empty);
        infoStack.Children.Add(new TextBlock
        {
            Text = invitedAtText,
            FontSize = 12,
            Foreground = TextSecondary,
        });
        infoStack.Children.Add(metaWrap);

        // The accept and decline buttons carry the same MemberId tag and differ only in their
        // handler and style class.
        var acceptButton = new Button { Content = Loc.T("Msg:EntAccept"), Classes = { "mud-btn-filled" }, Tag = invitation.MemberId };
        acceptButton.Click += OnAcceptInviteClick;
        var declineButton = new Button { Content = Loc.T("Msg:EntDecline"), Classes = { "mud-btn-text" }, Margin = new Thickness(8, 0, 0, 0), Tag = invitation.MemberId };
        declineButton.Click += OnDeclineInviteClick;
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(acceptButton);
        actions.Children.Add(declineButton);

        var bodyStack = new StackPanel { Spacing = 0 };
        bodyStack.Children.Add(infoStack);
        bodyStack.Children.Add(actions);

        return new Border
        {
            Background = new SolidColorBrush(Color.Parse("#F7F5FF")),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = bodyStack,
        };
    }

    /// <summary>
    /// A null id means the personal space, and a value means an enterprise. The whole call is
    /// ignored while another operation holds _busy.
    /// </summary>
    private async Task EnterSpaceAsync(Guid? id, string name)
    {
        if (_busy)
        {
            return;
        }
        // When the target is already current, nothing is switched and only the matching view is
        // reloaded. Two null ids count as equal, so asking for the personal space while in it just
        // reloads the spaces list.
        if (_store?.CurrentEnterpriseId == id)
        {
            if (!id.HasValue)
            {
                ShowView("SpacesView");
                await LoadSpacesAsync();
            }
            else
            {
                ShowMembers();
                await LoadMembersAsync();
            }
            return;
        }

        // The unsaved-changes check is an optional callback, and a missing one counts as no
        // changes. When it reports changes, the switch is refused with an error status and the
        // store is left untouched.
        var hasUnsaved = _hasUnsavedChanges?.Invoke() ?? false;
        if (hasUnsaved)
        {
            SetStatus(Loc.T("Msg:EntUnsavedChangesBeforeSwitchSpace"), true);
            return;
        }

        // The store is switched before the status is set and before the view for the new space is
        // loaded.
        _store?.Switch(id, name);
        if (!id.HasValue)
        {
            SetStatus(Loc.T("Msg:EntBackToPersonalSpace"), false);
            ShowView("SpacesView");
            await LoadSpacesAsync();
        }
        else
        {
            // Clears any earlier status, such as a previous unsaved-changes warning, once an
            // enterprise has been entered.
            SetStatus(string.Empty, false);
            ShowMembers();
            await LoadMembersAsync();
        }
    }

    /// <summary>
    /// Opens the members view with the invite and sub-user panels closed, so neither stays open
    /// from a previous visit.
    /// </summary>
    private void ShowMembers()
    {
        ShowView("MembersView");
        HideInvitePanel();
        HideSubUserPanel();
    }

    /// <summary>
    /// Refreshes the enterprise context, then shows the current space, the invitations and the
    /// header in that order. An exception in any of these steps skips the rest, shows the error and
    /// leaves the member list as it was.
    /// </summary>
    private async Task LoadMembersAsync()
    {
        Enterprise.Enterprises.MyEnterpriseDto? current;
        try
        {
            current = await EnterpriseContextBootstrap.RefreshAsync();
            ShowCurrentSpace();
            await LoadInvitationsAsync();
            ShowMemberHeader(current);
        }
        catch (Exception ex)
        {
            SetStatus(Loc.T("Msg:EntLoadMembersFailed").Replace("{0}", Describe(ex)), true);
            return;
        }

        // With no current enterprise, the list is emptied and no member data is requested.
        if (current is null)
        {
            BuildMemberList(Array.Empty<EnterpriseMemberDto>());
            return;
        }

        await RefreshSelectedDataAsync();
    }

    /// <summary>
    /// Management rights come from the user's role in the current enterprise. A null enterprise
    /// passes an empty role string to CanManageMembers.
    /// </summary>
    private void ShowMemberHeader(MyEnterpriseDto? current)
    {
        var manageable = EnterpriseRoles.CanManageMembers(current?.MyRole ?? string.Empty);
        if (this.FindControl<TextBlock>("MemberEnterpriseName") is { } enterpriseName)
        {
            // Falls back from the refreshed enterprise name to the store's name and then to a
            // generic label.
            enterpriseName.Text = current?.Name ?? _store?.CurrentEnterpriseName ?? Loc.T("Ent:Enterprise");
        }
        if (this.FindControl<TextBlock>("MemberRoleText") is { } roleText)
        {
            roleText.Text = current?.MyRoleDisplayName ?? Loc.T("Enterprise:NoEnterprise");
        }
        if (this.FindControl<TextBlock>("MemberSeatText") is { } seatText)
        {
            seatText.Text = current is null ? Loc.T("Enterprise:NoEnterprise") : SeatTextWithPending(current);
        }
        if (this.FindControl<Button>("InviteButton") is { } inviteButton)
        {
            // Non-managers get the invite and sub-user buttons disabled, with a tooltip that
            // explains why. Managers get the tooltip removed.
            inviteButton.IsEnabled = manageable;
            AttachButtonTooltip(inviteButton, manageable ? null : Loc.T("Msg:EntOnlyAdminCanInviteOrManageMembers"));
        }
        if (this.FindControl<Button>("SubUserButton") is { } subUserButton)
        {
            subUserButton.IsEnabled = manageable;
            AttachButtonTooltip(subUserButton, manageable ? null : Loc.T("Msg:EntOnlyAdminCanInviteOrManageMembers"));
        }
        if (this.FindControl<TextBlock>("MemberHintText") is { } hint)
        {
            // Managers get an empty hidden hint. Others get a read-only message, and when a role
            // name is known it replaces {0}. The null-forgiving access is reached only when the
            // display name is not blank, which implies current is not null.
            hint.Text = manageable
                ? string.Empty
                : string.IsNullOrWhiteSpace(current?.MyRoleDisplayName)
                    ? Loc.T("Msg:EntMemberHintReadonly")
                    : Loc.T("Msg:EntMemberHintReadonlyWithRole").Replace("{0}", current.MyRoleDisplayName!);
            hint.IsVisible = !manageable;
        }
    }

    /// <summary>
    /// A disabled button shows no tooltip by default, so the reason is shown with ShowOnDisabled.
    /// A null tip removes it.
    /// </summary>
    private static void AttachButtonTooltip(Button button, string? tip)
    {
        // A disabled button shows no tooltip by default, so ShowOnDisabled is turned on only when
        // there is a tip to show.
        ToolTip.SetTip(button, tip);
        ToolTip.SetShowOnDisabled(button, tip is not null);
    }

    /// <summary>
    /// Does nothing when the list panel is not found. _buildingRows stays set while rows are built,
    /// so that setting a combo box's SelectedItem does not fire a role change.
    /// </summary>
    internal void BuildMemberList(IReadOnlyList<EnterpriseMemberDto> members)
    {
        if (this.FindControl<StackPanel>("MemberListPanel") is not { } panel)
        {
            return;
        }

        _buildingRows = true;
        try
        {
            // _resetPanels is cleared together with the panel's children because each new
            // manageable row registers its reset panel again.
            _resetPanels.Clear();
            panel.Children.Clear();
            foreach (var member in members)
            {
                panel.Children.Add(BuildMemberRow(member));
            }
        }
        finally
        {
            // Reset in finally so that a failing row cannot leave role changes suppressed.
            _buildingRows = false;
        }
    }

    /// <summary>
    /// Looks up the member's own enterprise in _enterprises. When it is not found, the role is
    /// empty and the row is not manageable.
    /// </summary>
    private Border BuildMemberRow(EnterpriseMemberDto member)
    {
        var current = _enterprises.FirstOrDefault(x => x.Id == member.EnterpriseId);
        // Owners are never manageable from a row, even for a user who may manage members.
        var manageable = EnterpriseRoles.CanManageMembers(current?.MyRole ?? string.Empty) && member.Role != "Owner";

        // The columns hold the name, the email, the role (130 wide), the status (96 wide) and the
        // actions (300 wide).
        var wideGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.2*,*,130,96,300"),
            Classes = { "eg-row-wide" },
        };
        wideGrid.Children.Add(Cell(member.UserName, 0, TextPrimary));
        wideGrid.Children.Add(Cell(member.Email ?? "—", 1, TextSecondary));
        wideGrid.Children.Add(RoleCell(member, manageable, 2));
        wideGrid.Children.Add(StatusCell(member, 3));
        wideGrid.Children.Add(MemberActionCell(member, manageable, 4));

        var compactStack = new StackPanel
        {
            Classes = { "eg-row-compact" },
            Spacing = 5,
            Margin = new Thickness(16, 10),
        };
        // The status chip is docked right and added first, so the name text that follows fills the
        // remaining width.
        var nameRow = new DockPanel();
        var statusChip = BuildStatusChip(member.Status, member.StatusDisplayName);
        DockPanel.SetDock(statusChip, Dock.Right);
        nameRow.Children.Add(statusChip);
        nameRow.Children.Add(new TextBlock
        {
            Text = member.UserName,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Medium,
            Foreground = TextPrimary,
        });
        compactStack.Children.Add(nameRow);
        compactStack.Children.Add(CompactLine(member.Email ?? "—", TextSecondary));
        var compactMeta = new WrapPanel();
        compactMeta.Children.Add(BuildChip(member.RoleDisplayName, "eg-chip-info"));
        compactStack.Children.Add(compactMeta);
        // The compact layout leaves out the actions entirely for non-manageable rows, while the
        // wide layout shows a dash in that column.
        if (manageable)
        {
            compactStack.Children.Add(MemberActionCell(member, manageable, 0, wrap: true));
        }

        // Both layouts live in one Panel, told apart only by their eg-row-wide and eg-row-compact
        // classes.
        var rowContainer = new Panel();
        rowContainer.Children.Add(wideGrid);
        rowContainer.Children.Add(compactStack);

        var bodyStack = new StackPanel();
        bodyStack.Children.Add(rowContainer);
        // Only manageable rows get a reset-password panel, so _resetPanels holds entries only for
        // them.
        if (manageable)
        {
            bodyStack.Children.Add(BuildResetPasswordPanel(member));
        }

        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#E0E0E0")),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = bodyStack,
        };
    }

    private static TextBlock Cell(string text, int column, IBrush foreground)
    {
        var tb = new TextBlock
        {
            Text = text,
            Margin = new Thickness(16),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = foreground,
        };
        Grid.SetColumn(tb, column);
        return tb;
    }

    private static TextBlock CompactLine(string text, IBrush foreground)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = foreground,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
    }

    /// <summary>
    /// Manageable rows get a role combo box whose selection is matched on RoleOption.Value. A role
    /// that is not in AssignableRoles leaves the combo box empty. The member id goes into Tag for
    /// OnMemberRoleChanged.
    /// </summary>
    private Control RoleCell(EnterpriseMemberDto member, bool manageable, int column)
    {
        if (manageable)
        {
            var combo = new ComboBox
            {
                Classes = { "mud-input-outlined" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(16, 8),
                ItemsSource = AssignableRoles,
                SelectedItem = AssignableRoles.FirstOrDefault(r => r.Value == member.Role),
                Tag = member.Id,
            };
            combo.SelectionChanged += OnMemberRoleChanged;
            Grid.SetColumn(combo, column);
            return combo;
        }

        // Other rows show the role's display name as a plain chip.
        var chip = BuildChip(member.RoleDisplayName, "eg-chip-info");
        chip.Margin = new Thickness(16, 0, 16, 0);
        Grid.SetColumn(chip, column);
        return chip;
    }

    private static Control StatusCell(EnterpriseMemberDto member, int column)
    {
        var chip = BuildStatusChip(member.Status, member.StatusDisplayName);
        chip.Margin = new Thickness(16, 0, 16, 0);
        Grid.SetColumn(chip, column);
        return chip;
    }

    /// <summary>
    /// Builds the action buttons for a member's status. Active gives Disable and Disabled gives
    /// Enable. Invited gives Revoke, and any status other than Removed gives Remove. Reset password
    /// is always added. For example, an Invited member gets Revoke and Reset password, and a
    /// Removed member gets only Reset password.
    /// </summary>
    private Control MemberActionCell(EnterpriseMemberDto member, bool manageable, int column, bool wrap = false)
    {
        if (!manageable)
        {
            var text = new TextBlock
            {
                Text = "—",
                Margin = new Thickness(16, 0),
                Foreground = TextMuted,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(text, column);
            return text;
        }

        var actions = new WrapPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
        };

        if (member.Status == "Active")
        {
            actions.Children.Add(ActionButton(Loc.T("Enterprise:MemberActionDisable"), member.Id, OnDisableMemberClick));
        }
        else if (member.Status == "Disabled")
        {
            actions.Children.Add(ActionButton(Loc.T("Enterprise:MemberActionEnable"), member.Id, OnEnableMemberClick));
        }

        if (member.Status == "Invited")
        {
            actions.Children.Add(ActionButton(Loc.T("Msg:EntRevokeInvite"), member.Id, OnRevokeInviteClick));
        }
        else if (member.Status != "Removed")
        {
            actions.Children.Add(ActionButton(Loc.T("Enterprise:MemberActionRemove"), member.Id, OnRemoveMemberClick));
        }

        actions.Children.Add(ActionButton(Loc.T("Enterprise:MemberActionResetPassword"), member.Id, OnToggleResetPasswordClick));

        // In wrap mode, used by the compact layout, the panel is returned without a grid column.
        if (wrap)
        {
            actions.Margin = new Thickness(0, 4, 0, 0);
            return actions;
        }

        actions.Margin = new Thickness(16, 0);
        Grid.SetColumn(actions, column);
        return actions;
    }

    /// <summary>
    /// Every action button stores the member id in Tag, which the click handlers read back through
    /// the pattern Button { Tag: Guid id }.
    /// </summary>
    private static Button ActionButton(string text, Guid memberId, EventHandler<Avalonia.Interactivity.RoutedEventArgs> handler, string cssClass = "mud-btn-text")
    {
        var button = new Button { Content = text, Classes = { cssClass }, Tag = memberId };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// The panel starts hidden and is stored in _resetPanels under the member id, so that
    /// ToggleResetPanel can find it later.
    /// </summary>
    private Control BuildResetPasswordPanel(EnterpriseMemberDto member)
    {
        var box = new TextBox
        {
            Width = 180,
            Classes = { "mud-input-outlined" },
            PlaceholderText = Loc.T("Msg:EntNewPassword"),
        };
        var confirm = new Button { Content = Loc.T("Labels:Ok"), Classes = { "mud-btn-filled" } };
        confirm.Click += async (_, _) =>
        {
            // The password is trimmed. An empty or all-space entry shows an error status and sends
            // nothing.
            var password = box.Text?.Trim() ?? string.Empty;
            if (password.Length == 0)
            {
                SetStatus(Loc.T("Msg:EntNewPasswordEmpty"), true);
                return;
            }
            await ResetPasswordAsync(member.Id, password);
        };
        var cancel = new Button
        {
            Content = Loc.T("Ext:CancelButton"),
            Margin = new Thickness(8, 0, 0, 0),
            Classes = { "mud-btn-text" },
        };
        // Cancel only hides the panel. Whatever was typed stays in the box.
        cancel.Click += (_, _) => ToggleResetPanel(member.Id, show: false);

        var actions = new WrapPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        actions.Children.Add(new TextBlock
        {
            Text = Loc.T("Msg:EntNewPasswordFor").Replace("{0}", member.UserName),
            FontSize = 12,
            Margin = new Thickness(16, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = TextSecondary,
        });
        actions.Children.Add(box);
        actions.Children.Add(confirm);
        actions.Children.Add(cancel);

        var panel = new Border
        {
            IsVisible = false,
            Background = new SolidColorBrush(Color.Parse("#F5F5F7")),
            Padding = new Thickness(0, 8),
            Child = actions,
        };
        _resetPanels[member.Id] = panel;
        return panel;
    }

    /// <summary>
    /// Ignored while rows are being built or another operation is running, and when the sender
    /// carries no Guid tag or no RoleOption. Returns silently when the member service cannot be
    /// resolved.
    /// </summary>
    private async void OnMemberRoleChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_buildingRows || _busy)
        {
            return;
        }
        if ((sender as ComboBox)?.Tag is not Guid id || (sender as ComboBox)?.SelectedItem is not RoleOption option)
        {
            return;
        }
        var member = BelreLia.Hosting.ServiceLocator.TryGetService<IEnterpriseMemberAppService>();
        if (member is null)
        {
            return;
        }
        _busy = true;
        try
        {
            await member.SetRoleAsync(id, new SetMemberRoleDto { Role = option.Value });
            // Reports success with a literal message that includes the chosen option's display
            // name.
            SetStatus("已把角色改为「" + option.Display + "」。", false);
            await AfterMemberMutationAsync();
        }
        catch (Exception ex)
        {
            // On failure the error is shown and the members are reloaded.
            SetStatus("修改角色失败：" + Describe(ex), true);
            await LoadMembersAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Disables the member whose id is in the button's Tag. The busy guard, service lookup, status
    /// report and reload on failure follow the same pattern as the other member handlers.
    /// </summary>
    private async void OnDisableMemberClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Guid id } || _busy)
        {
            return;
        }
        var svc = BelreLia.Hosting.ServiceLocator.TryGetService<IEnterpriseMemberAppService>();
        if (svc is null)
        {
            return;
        }
        _busy = true;
        try
        {
            await svc.DisableAsync(id);
            SetStatus(Loc.T("Msg:EntMemberDisabled"), false);
            await AfterMemberMutationAsync();
        }
        catch (Exception ex)
        {
            SetStatus(Loc.T("Msg:EntOpFailed").Replace("{0}", Describe(ex)), true);
            await LoadMembersAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Enables a disabled member using the same guard, status and reload steps as the disable
    /// handler.
    /// </summary>
    private async void OnEnableMemberClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Guid id } || _busy)
        {
            return;
        }
        var svc = BelreLia.Hosting.ServiceLocator.TryGetService<IEnterpriseMemberAppService>();
        if (svc is null)
        {
            return;
        }
        _busy = true;
        try
        {
            await svc.EnableAsync(id);
            SetStatus(Loc.T("Msg:EntMemberEnabled"), false);
            await AfterMemberMutationAsync();
        }
        catch (Exception ex)
        {
            SetStatus(Loc.T("Msg:EntOpFailed").Replace("{0}", Describe(ex)), true);
            await LoadMembersAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Removes the tagged member from the enterprise. On success the follow-up is the same as for
    /// the other member changes.
    /// </summary>
    private async void OnRemoveMemberClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Guid id } || _busy)
        {
            return;
        }
        var svc = BelreLia.Hosting.ServiceLocator.TryGetService<IEnterpriseMemberAppService>();
        if (svc is null)
        {
            return;
        }
        _busy = true;
        try
        {
            await svc.RemoveAsync(id);
            SetStatus(Loc.T("Msg:EntMemberRemoved"), false);
            await AfterMemberMutationAsync();
        }
        catch (Exception ex)
        {
            SetStatus(Loc.T("Msg:EntOpFailed").Replace("{0}", Describe(ex)), true);
            await LoadMembersAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Cancels a pending invitation for the tagged member id through CancelInviteAsync.
    /// </summary>
    private async void OnRevokeInviteClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Guid id } || _busy)
        {
            return;
        }
        var svc = BelreLia.Hosting.ServiceLocator.TryGetService<IEnterpriseMemberAppService>();
        if (svc is null)
        {
            return;
        }
        _busy = true;
        try
        {
            await svc.CancelInviteAsync(id);
            SetStatus(Loc.T("Msg:EntInviteRevoked"), false);
            await AfterMemberMutationAsync();
        }
        catch (Exception ex)
        {
            SetStatus(Loc.T("Msg:EntOpFailed").Replace("{0}", Describe(ex)), true);
            await LoadMembersAsync();
        }
        finally
        {
            _busy = false;
        }
    }
}
