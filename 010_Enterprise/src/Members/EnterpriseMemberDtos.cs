/*
 * Request and response shapes for enterprise membership: listing members, creating sub-users with
 * their own login, changing roles, resetting passwords, searching platform users, and sending and
 * answering invitations. Display name properties are computed from Role and Status on each read
 * and are not stored.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Enterprise.Members;

/// <summary>
/// status=Invited 表示登录账号还没有接受邀请，席位已占用。
/// </summary>
public class EnterpriseMemberDto : EntityDto<Guid>
{
    public Guid EnterpriseId { get; set; }
    public Guid UserId { get; set; }

    public string UserName { get; set; } = string.Empty;

    public string? Email { get; set; }

    public string Role { get; set; } = string.Empty;

    public string RoleDisplayName => EnterpriseRoles.GetDisplayName(Role);

    public string Status { get; set; } = string.Empty;

    public string StatusDisplayName => EnterpriseMemberStatuses.GetDisplayName(Status);

    public Guid? InvitedByUserId { get; set; }

    public DateTime? JoinedAt { get; set; }

    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Paging and sorting come from the base request, while Role and Status each narrow the list to one
/// value.
/// </summary>
public class GetEnterpriseMemberListInput : PagedAndSortedResultRequestDto
{
    /// <summary>按登录用户名 / 邮箱过滤。</summary>
    public string? Filter { get; set; }

    public string? Role { get; set; }

    public string? Status { get; set; }
}

/// <summary>
/// Creates a new login account inside the enterprise, unlike InviteMemberDto, which points at an
/// account that already exists.
/// </summary>
public class CreateSubUserDto
{
    public string UserName { get; set; } = string.Empty;

    public string? Email { get; set; }

    public string Password { get; set; } = string.Empty;

    /// <summary>角色默认 Member。</summary>
    public string Role { get; set; } = EnterpriseRoles.Member;
}

public class SetMemberRoleDto
{
    public string Role { get; set; } = string.Empty;
}

public class ResetMemberPasswordDto
{
    public string NewPassword { get; set; } = string.Empty;
}

/// <summary>
/// 用户查找返回的平台用户。
/// </summary>
public class PlatformUserDto : EntityDto<Guid>
{
    public string UserName { get; set; } = string.Empty;

    public string? Email { get; set; }

    public string? DisplayName { get; set; }
}

public class SearchPlatformUserInput
{
    public string Filter { get; set; } = string.Empty;

    /// <summary>
    /// Caps how many users a search returns; it is 10 when the client sends no value.
    /// </summary>
    public int MaxResultCount { get; set; } = 10;
}

public class InviteMemberDto
{
    /// <summary>
    /// Id of an existing platform user, such as one returned by the platform user search.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>被邀请成员的角色，默认 Member。</summary>
    public string Role { get; set; } = EnterpriseRoles.Member;
}

/// <summary>
/// A pending invitation as the invited user sees it, carrying the membership record id with the
/// enterprise and inviter details.
/// </summary>
public class MyInvitationDto
{
    public Guid MemberId { get; set; }

    public Guid EnterpriseId { get; set; }

    public string EnterpriseName { get; set; } = string.Empty;

    public string Role { get; set; } = string.Empty;

    public string RoleDisplayName => EnterpriseRoles.GetDisplayName(Role);

    public Guid? InvitedByUserId { get; set; }

    /// <summary>
    /// Only a name for showing; InvitedByUserId is the value that identifies the inviter.
    /// </summary>
    public string? InvitedByUserName { get; set; }

    public DateTime? InvitedAt { get; set; }
}
