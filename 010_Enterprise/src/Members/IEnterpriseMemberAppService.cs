/*
 * Contract for an enterprise's members: listing, creating sub-users, changing roles, disabling,
 * enabling, removing and resetting passwords, plus the invitation flow from platform user search
 * through invite, cancel, accept and decline.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Enterprise.Members;

public interface IEnterpriseMemberAppService : IApplicationService
{
    Task<PagedResultDto<EnterpriseMemberDto>> GetListAsync(GetEnterpriseMemberListInput input);

    Task<EnterpriseMemberDto> CreateSubUserAsync(CreateSubUserDto input);

    Task<EnterpriseMemberDto> SetRoleAsync(System.Guid id, SetMemberRoleDto input);

    Task<EnterpriseMemberDto> DisableAsync(System.Guid id);

    Task<EnterpriseMemberDto> EnableAsync(System.Guid id);

    Task RemoveAsync(System.Guid id);

    Task ResetPasswordAsync(System.Guid id, ResetMemberPasswordDto input);

    Task<ListResultDto<PlatformUserDto>> SearchPlatformUsersAsync(SearchPlatformUserInput input);

    Task<EnterpriseMemberDto> InviteAsync(InviteMemberDto input);

    Task CancelInviteAsync(System.Guid id);

    /// <summary>
    /// Invitations addressed to the calling user, which are then answered through AcceptInviteAsync
    /// or DeclineInviteAsync.
    /// </summary>
    Task<ListResultDto<MyInvitationDto>> GetMyInvitationsAsync();

    Task<EnterpriseMemberDto> AcceptInviteAsync(System.Guid id);

    Task DeclineInviteAsync(System.Guid id);
}
