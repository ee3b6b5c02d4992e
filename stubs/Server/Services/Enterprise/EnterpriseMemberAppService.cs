// Stand-in for the backend's enterprise members (010_Enterprise): within the enterprise of
// X-Enterprise-Id (the caller an Active member), the member list, sub-users, roles, enable/disable,
// removal, password reset, platform-user search and invitations; and, without the header, the
// caller's own invitations to accept or decline. Owners and admins manage; the owner can't be managed.
using BelreLia.StandIn.Server.Rpc;
using Enterprise;
using Enterprise.Members;
using Volo.Abp;
using Volo.Abp.Application.Dtos;

namespace BelreLia.StandIn.Server.Services.Enterprise;

public sealed class EnterpriseMemberAppService(CurrentCall call, EnterpriseSpaces spaces) : IEnterpriseMemberAppService
{
    public const int MinPasswordLength = 6;
    public const int MaxUserNameLength = 64;

    /// <summary>
    /// Members other than Removed. Filter: part of the user name or email; Role, Status: exact.
    /// Order: the owner, pending invitations, then by user name.
    /// </summary>
    public Task<PagedResultDto<EnterpriseMemberDto>> GetListAsync(GetEnterpriseMemberListInput input)
    {
        lock (spaces.Gate)
        {
            var (space, _) = spaces.RequireScope(call.Caller);
            var query = spaces.Members
                .Where(m => m.EnterpriseId == space.Id && m.Status != EnterpriseMemberStatuses.Removed)
                .Select(ToDto);
            if (!string.IsNullOrWhiteSpace(input.Filter))
            {
                var filter = input.Filter.Trim();
                query = query.Where(m => m.UserName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                         || (m.Email?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            if (!string.IsNullOrWhiteSpace(input.Role))
            {
                query = query.Where(m => m.Role == input.Role);
            }

            if (!string.IsNullOrWhiteSpace(input.Status))
            {
                query = query.Where(m => m.Status == input.Status);
            }

            var matches = query
                .OrderBy(m => m.Role == EnterpriseRoles.Owner ? 0 : m.Status == EnterpriseMemberStatuses.Invited ? 1 : 2)
                .ThenBy(m => m.UserName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            int take = input.MaxResultCount <= 0 ? 10 : Math.Min(input.MaxResultCount, 1000);
            var page = matches.Skip(Math.Max(0, input.SkipCount)).Take(take).ToList();
            return Task.FromResult(new PagedResultDto<EnterpriseMemberDto>(matches.Count, page));
        }
    }

    /// <summary>A new platform user (name unique, password kept) who is an Active member at once.</summary>
    public Task<EnterpriseMemberDto> CreateSubUserAsync(CreateSubUserDto input)
    {
        var userName = input.UserName?.Trim();
        if (string.IsNullOrEmpty(userName) || userName.Length > MaxUserNameLength || userName.Any(char.IsWhiteSpace))
        {
            throw RemoteError.Invalid($"The user name must have 1 to {MaxUserNameLength} characters and no spaces.", nameof(input.UserName));
        }

        CheckPassword(input.Password, nameof(input.Password));
        lock (spaces.Gate)
        {
            var (space, me) = RequireManager();
            var role = AssignableRole(input.Role);
            if (spaces.Users.All.Any(u => u.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new BusinessException(EnterpriseErrorCodes.DuplicateUserName, $"用户名「{userName}」已被占用。");
            }

            spaces.EnsureSeatFree(space);
            var user = spaces.Users.Add(userName, userName, input.Email?.Trim() ?? "");
            spaces.SetPassword(user.Id, input.Password);
            return Task.FromResult(ToDto(spaces.AddMember(space.Id, user.Id, role, EnterpriseMemberStatuses.Active, me.UserId)));
        }
    }

    public Task<EnterpriseMemberDto> SetRoleAsync(Guid id, SetMemberRoleDto input)
    {
        lock (spaces.Gate)
        {
            var member = ManagedMember(id);
            member.Role = AssignableRole(input.Role);
            return Task.FromResult(ToDto(member));
        }
    }

    public Task<EnterpriseMemberDto> DisableAsync(Guid id)
    {
        lock (spaces.Gate)
        {
            var member = ManagedMember(id);
            if (member.Status != EnterpriseMemberStatuses.Active)
            {
                throw RemoteError.Invalid($"Only an active member can be disabled; this one is {member.Status}.", nameof(id));
            }

            member.Status = EnterpriseMemberStatuses.Disabled;
            return Task.FromResult(ToDto(member));
        }
    }

    /// <summary>A disabled member takes a seat again, so the seat limit is checked.</summary>
    public Task<EnterpriseMemberDto> EnableAsync(Guid id)
    {
        lock (spaces.Gate)
        {
            var member = ManagedMember(id);
            if (member.Status != EnterpriseMemberStatuses.Disabled)
            {
                throw RemoteError.Invalid($"Only a disabled member can be enabled; this one is {member.Status}.", nameof(id));
            }

            spaces.EnsureSeatFree(spaces.Spaces.First(s => s.Id == member.EnterpriseId));
            member.Status = EnterpriseMemberStatuses.Active;
            return Task.FromResult(ToDto(member));
        }
    }

    public Task RemoveAsync(Guid id)
    {
        lock (spaces.Gate)
        {
            ManagedMember(id).Status = EnterpriseMemberStatuses.Removed;
            return Task.CompletedTask;
        }
    }

    public Task ResetPasswordAsync(Guid id, ResetMemberPasswordDto input)
    {
        CheckPassword(input.NewPassword, nameof(input.NewPassword));
        lock (spaces.Gate)
        {
            spaces.SetPassword(ManagedMember(id).UserId, input.NewPassword);
            return Task.CompletedTask;
        }
    }

    /// <summary>Platform users whose user name, name or email contains the filter (at most MaxResultCount, 1 to 50).</summary>
    public Task<ListResultDto<PlatformUserDto>> SearchPlatformUsersAsync(SearchPlatformUserInput input)
    {
        var filter = input.Filter?.Trim();
        if (string.IsNullOrEmpty(filter))
        {
            throw new RemoteError(400, EnterpriseErrorCodes.SearchFilterRequired, "请输入用户名或邮箱再搜索。");
        }

        lock (spaces.Gate)
        {
            spaces.RequireScope(call.Caller);
        }

        var found = spaces.Users.All
            .Where(u => u.UserName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                        || u.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                        || u.Email.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(u => u.UserName, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Clamp(input.MaxResultCount, 1, 50))
            .Select(u => new PlatformUserDto { Id = u.Id, UserName = u.UserName, Email = u.Email, DisplayName = u.Name })
            .ToList();
        return Task.FromResult(new ListResultDto<PlatformUserDto>(found));
    }

    /// <summary>An Invited member holding a seat until the user accepts or declines.</summary>
    public Task<EnterpriseMemberDto> InviteAsync(InviteMemberDto input)
    {
        lock (spaces.Gate)
        {
            var (space, me) = RequireManager();
            var role = AssignableRole(input.Role);
            var user = spaces.Users.Find(input.UserId)
                       ?? throw RemoteError.NotFound(EnterpriseErrorCodes.UserNotFound, $"There is no platform user with id {input.UserId}.");
            if (spaces.Members.Any(m => m.EnterpriseId == space.Id && m.UserId == user.Id && m.Status != EnterpriseMemberStatuses.Removed))
            {
                throw new BusinessException(EnterpriseErrorCodes.MemberAlreadyExists, $"「{user.UserName}」已是企业成员或已被邀请。");
            }

            spaces.EnsureSeatFree(space);
            return Task.FromResult(ToDto(spaces.AddMember(space.Id, user.Id, role, EnterpriseMemberStatuses.Invited, me.UserId)));
        }
    }

    public Task CancelInviteAsync(Guid id)
    {
        lock (spaces.Gate)
        {
            var (space, _) = RequireManager();
            var member = spaces.Members.FirstOrDefault(m => m.Id == id && m.EnterpriseId == space.Id && m.Status == EnterpriseMemberStatuses.Invited)
                         ?? throw RemoteError.NotFound(EnterpriseErrorCodes.InviteNotFound, $"There is no pending invitation with id {id}.");
            member.Status = EnterpriseMemberStatuses.Removed;
            return Task.CompletedTask;
        }
    }

    /// <summary>The caller's pending invitations, in every enterprise; no X-Enterprise-Id needed.</summary>
    public Task<ListResultDto<MyInvitationDto>> GetMyInvitationsAsync()
    {
        var userId = call.Caller.RequireUser().Id;
        lock (spaces.Gate)
        {
            var invitations = spaces.Members
                .Where(m => m.UserId == userId && m.Status == EnterpriseMemberStatuses.Invited)
                .OrderByDescending(m => m.CreationTime)
                .Select(m => new MyInvitationDto
                {
                    MemberId = m.Id, EnterpriseId = m.EnterpriseId, EnterpriseName = spaces.Spaces.First(s => s.Id == m.EnterpriseId).Name,
                    Role = m.Role, InvitedByUserId = m.InvitedByUserId,
                    InvitedByUserName = m.InvitedByUserId is { } by ? spaces.Users.Find(by)?.UserName : null, InvitedAt = m.CreationTime,
                })
                .ToList();
            return Task.FromResult(new ListResultDto<MyInvitationDto>(invitations));
        }
    }

    public Task<EnterpriseMemberDto> AcceptInviteAsync(Guid id)
    {
        lock (spaces.Gate)
        {
            var member = MyInvitation(id);
            member.Status = EnterpriseMemberStatuses.Active;
            member.JoinedAt = DateTime.UtcNow;
            return Task.FromResult(ToDto(member));
        }
    }

    public Task DeclineInviteAsync(Guid id)
    {
        lock (spaces.Gate)
        {
            MyInvitation(id).Status = EnterpriseMemberStatuses.Removed;
            return Task.CompletedTask;
        }
    }

    private (EnterpriseSpaces.Space Space, EnterpriseSpaces.Member Me) RequireManager()
    {
        var scope = spaces.RequireScope(call.Caller);
        if (!EnterpriseRoles.CanManageMembers(scope.Me.Role))
        {
            throw new BusinessException(EnterpriseErrorCodes.InsufficientPrivilege, "只有主账号和企业管理员可以管理成员。");
        }

        return scope;
    }

    /// <summary>A member of the caller's enterprise (not Removed) that the caller may manage: not the owner.</summary>
    private EnterpriseSpaces.Member ManagedMember(Guid id)
    {
        var (space, _) = RequireManager();
        var member = spaces.Members.FirstOrDefault(m => m.Id == id && m.EnterpriseId == space.Id && m.Status != EnterpriseMemberStatuses.Removed)
                     ?? throw RemoteError.NotFound(EnterpriseErrorCodes.MemberNotFound, $"There is no member with id {id} in this enterprise.");
        if (member.Role == EnterpriseRoles.Owner)
        {
            throw new BusinessException(EnterpriseErrorCodes.CannotManageOwner, "主账号不能被修改、禁用或移除。");
        }

        return member;
    }

    private EnterpriseSpaces.Member MyInvitation(Guid id)
    {
        var member = spaces.Members.FirstOrDefault(m => m.Id == id && m.Status == EnterpriseMemberStatuses.Invited)
                     ?? throw RemoteError.NotFound(EnterpriseErrorCodes.InviteNotFound, $"There is no pending invitation with id {id}.");
        return member.UserId == call.Caller.RequireUser().Id
            ? member
            : throw new BusinessException(EnterpriseErrorCodes.InviteNotForYou, "这份邀请不是发给你的。");
    }

    /// <summary>Any role of EnterpriseRoles but Owner (there is one owner, the creator).</summary>
    private static string AssignableRole(string? role) =>
        role != null && EnterpriseRoles.IsValid(role) && role != EnterpriseRoles.Owner
            ? role
            : throw new BusinessException(EnterpriseErrorCodes.InvalidRole, $"无效的角色：{role}（可选 Admin、Member、Viewer）。");

    private static void CheckPassword(string? password, string member)
    {
        if (string.IsNullOrEmpty(password) || password.Length < MinPasswordLength)
        {
            throw RemoteError.Invalid($"The password must have at least {MinPasswordLength} characters.", member);
        }
    }

    private EnterpriseMemberDto ToDto(EnterpriseSpaces.Member member)
    {
        var user = spaces.Users.Find(member.UserId);
        return new EnterpriseMemberDto
        {
            Id = member.Id, EnterpriseId = member.EnterpriseId, UserId = member.UserId, UserName = user?.UserName ?? "",
            Email = string.IsNullOrEmpty(user?.Email) ? null : user.Email, Role = member.Role, Status = member.Status,
            InvitedByUserId = member.InvitedByUserId, JoinedAt = member.JoinedAt, CreationTime = member.CreationTime,
        };
    }
}
