// Stand-in for the backend's enterprise store (010_Enterprise): enterprises, their members (role and
// status) and the passwords of sub-users, in memory, shared by the enterprise and member services.
// A few platform users are seeded beside the signed-in one, and one enterprise owned by one of them
// that has invited the signed-in user, so a free-level user can reach the member pages.
using System.Security.Cryptography;
using System.Text;
using BelreLia.StandIn.Server.Identity;
using BelreLia.StandIn.Server.Rpc;
using Enterprise;
using Volo.Abp;

namespace BelreLia.StandIn.Server.Services.Enterprise;

public sealed class EnterpriseSpaces
{
    public sealed class Space
    {
        public required Guid Id { get; init; }
        public required Guid OwnerUserId { get; init; }
        public required string Name { get; set; }
        public bool PrintApprovalEnabled { get; set; }
        public int? SeatLimit { get; set; }
    }

    public sealed class Member
    {
        public required Guid Id { get; init; }
        public required Guid EnterpriseId { get; init; }
        public required Guid UserId { get; init; }
        public required DateTime CreationTime { get; init; }
        public required string Role { get; set; }
        public required string Status { get; set; }
        public Guid? InvitedByUserId { get; set; }
        public DateTime? JoinedAt { get; set; }
    }

    private readonly Dictionary<Guid, string> _passwordHashes = [];

    public EnterpriseSpaces(StandInUsers users)
    {
        Users = users;
        var owner = users.Add("alice", "Alice Zhang", "alice@belrelia.test");
        var admin = users.Add("bob", "Bob Li", "bob@belrelia.test");
        users.Add("carol", "Carol Wang", "carol@belrelia.test");
        users.Add("dave", "Dave Chen", "dave@belrelia.test");

        var seeded = new Space { Id = Guid.NewGuid(), OwnerUserId = owner.Id, Name = "示例包装有限公司", SeatLimit = 5 };
        Spaces.Add(seeded);
        AddMember(seeded.Id, owner.Id, EnterpriseRoles.Owner, EnterpriseMemberStatuses.Active, null);
        AddMember(seeded.Id, admin.Id, EnterpriseRoles.Admin, EnterpriseMemberStatuses.Active, owner.Id);
        AddMember(seeded.Id, users.Seeded.Id, EnterpriseRoles.Member, EnterpriseMemberStatuses.Invited, admin.Id);
    }

    /// <summary>Lock on this object while reading or changing Spaces and Members.</summary>
    public object Gate { get; } = new();

    public StandInUsers Users { get; }

    public List<Space> Spaces { get; } = [];

    public List<Member> Members { get; } = [];

    public Member AddMember(Guid enterpriseId, Guid userId, string role, string status, Guid? invitedBy)
    {
        var now = DateTime.UtcNow;
        var member = new Member
        {
            Id = Guid.NewGuid(), EnterpriseId = enterpriseId, UserId = userId, CreationTime = now, Role = role, Status = status,
            InvitedByUserId = invitedBy, JoinedAt = status == EnterpriseMemberStatuses.Active ? now : null,
        };
        Members.Add(member);
        return member;
    }

    /// <summary>The user's Active membership of the enterprise, or null.</summary>
    public Member? ActiveMember(Guid enterpriseId, Guid userId) =>
        Members.FirstOrDefault(m => m.EnterpriseId == enterpriseId && m.UserId == userId && m.Status == EnterpriseMemberStatuses.Active);

    /// <summary>
    /// The enterprise of X-Enterprise-Id and the caller's Active membership of it: 403
    /// Enterprise:EnterpriseRequired without the header, 404 for an unknown enterprise, 403
    /// Enterprise:NotEnterpriseMember when the caller is not an Active member.
    /// </summary>
    public (Space Space, Member Me) RequireScope(Caller caller)
    {
        var enterpriseId = caller.EnterpriseId
                           ?? throw new BusinessException(EnterpriseErrorCodes.EnterpriseRequired, "请先进入一个企业空间（X-Enterprise-Id）。");
        var space = Spaces.FirstOrDefault(s => s.Id == enterpriseId)
                    ?? throw RemoteError.NotFound(EnterpriseErrorCodes.EnterpriseNotFound, $"There is no enterprise with id {enterpriseId}.");
        var me = ActiveMember(space.Id, caller.RequireUser().Id)
                 ?? throw new BusinessException(EnterpriseErrorCodes.NotEnterpriseMember, $"你不是企业「{space.Name}」的在籍成员。");
        return (space, me);
    }

    /// <summary>Without X-Enterprise-Id nothing; with it, the checks of RequireScope.</summary>
    public void CheckScope(Caller caller)
    {
        if (caller.EnterpriseId != null)
        {
            lock (Gate) RequireScope(caller);
        }
    }

    /// <summary>Refuses (403 Enterprise:SeatLimitReached) when Active and Invited members fill the seat limit.</summary>
    public void EnsureSeatFree(Space space)
    {
        int used = Members.Count(m => m.EnterpriseId == space.Id && EnterpriseMemberStatuses.OccupiesSeat(m.Status));
        if (space.SeatLimit is { } limit && used >= limit)
        {
            throw new BusinessException(EnterpriseErrorCodes.SeatLimitReached, $"企业「{space.Name}」的 {limit} 个席位已用满（在籍与待接受邀请都占席位）。");
        }
    }

    public void SetPassword(Guid userId, string password)
    {
        lock (_passwordHashes) _passwordHashes[userId] = Hash(userId, password);
    }

    public bool CheckPassword(Guid userId, string password)
    {
        lock (_passwordHashes) return _passwordHashes.TryGetValue(userId, out var hash) && hash == Hash(userId, password);
    }

    private static string Hash(Guid userId, string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{userId:N}:{password}")));
}
