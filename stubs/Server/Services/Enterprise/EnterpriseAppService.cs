// Stand-in for the backend's enterprises (010_Enterprise): the caller's enterprises, the current one
// (X-Enterprise-Id), and creation, which the EnterpriseSpace entitlement gates (level 3 by default).
using BelreLia.StandIn.Server.Rpc;
using BelreLia.StandIn.Server.Services.Membership;
using Enterprise;
using Enterprise.Enterprises;
using Membership.Entitlements;
using Volo.Abp.Application.Dtos;

namespace BelreLia.StandIn.Server.Services.Enterprise;

public sealed class EnterpriseAppService(CurrentCall call, EnterpriseSpaces spaces, MembershipState membership, MembershipPlanAppService plans)
    : IEnterpriseAppService
{
    /// <summary>The enterprises where the caller is an Active member, with the caller's role and the seats in use.</summary>
    public Task<ListResultDto<MyEnterpriseDto>> GetMyListAsync()
    {
        var userId = call.Caller.RequireUser().Id;
        lock (spaces.Gate)
        {
            var mine = spaces.Spaces
                .Select(space => (Space: space, Me: spaces.ActiveMember(space.Id, userId)))
                .Where(x => x.Me != null)
                .Select(x =>
                {
                    var members = spaces.Members.Where(m => m.EnterpriseId == x.Space.Id).ToList();
                    var dto = Fill(new MyEnterpriseDto(), x.Space);
                    dto.MyRole = x.Me!.Role;
                    dto.ActiveSeatCount = members.Count(m => m.Status == EnterpriseMemberStatuses.Active);
                    dto.PendingInviteCount = members.Count(m => m.Status == EnterpriseMemberStatuses.Invited);
                    return dto;
                })
                .OrderBy(d => d.Name, StringComparer.CurrentCulture)
                .ToList();
            return Task.FromResult(new ListResultDto<MyEnterpriseDto>(mine));
        }
    }

    public Task<EnterpriseDto> GetCurrentAsync()
    {
        lock (spaces.Gate)
        {
            return Task.FromResult(Fill(new EnterpriseDto(), spaces.RequireScope(call.Caller).Space));
        }
    }

    /// <summary>
    /// Gated by EnterpriseSpace. The caller becomes the Active owner; the seat limit is the one of
    /// the caller's level (its plans', else the site default).
    /// </summary>
    public Task<EnterpriseDto> CreateAsync(CreateEnterpriseDto input)
    {
        var userId = call.Caller.RequireUser().Id;
        membership.Ensure(EntitlementKeys.EnterpriseSpace, userId);
        var name = input.Name?.Trim();
        if (string.IsNullOrEmpty(name) || name.Length > EnterpriseConsts.MaxNameLength)
        {
            throw RemoteError.Invalid($"The enterprise name must have 1 to {EnterpriseConsts.MaxNameLength} characters.", nameof(input.Name));
        }

        lock (spaces.Gate)
        {
            var space = new EnterpriseSpaces.Space
            {
                Id = Guid.NewGuid(), OwnerUserId = userId, Name = name, SeatLimit = plans.MaxSeatsFor(membership.LevelOf(userId)),
            };
            spaces.Spaces.Add(space);
            spaces.AddMember(space.Id, userId, EnterpriseRoles.Owner, EnterpriseMemberStatuses.Active, null);
            return Task.FromResult(Fill(new EnterpriseDto(), space));
        }
    }

    public Task<EnterpriseDto> UpdateAsync(Guid id, UpdateEnterpriseDto input) => throw new NotSupportedException();

    private static T Fill<T>(T dto, EnterpriseSpaces.Space space) where T : EnterpriseDto
    {
        dto.Id = space.Id;
        dto.Name = space.Name;
        dto.OwnerUserId = space.OwnerUserId;
        dto.PrintApprovalEnabled = space.PrintApprovalEnabled;
        dto.SeatLimit = space.SeatLimit;
        return dto;
    }
}
