// Stand-in for the backend's current-user and tenant context: who is calling an app service. The
// dispatcher sets it for each call; the in-memory services read it to keep data per user and per
// X-Enterprise-Id.
using BelreLia.StandIn.Server.Identity;

namespace BelreLia.StandIn.Server.Rpc;

/// <param name="User">The user of the Bearer token; null for an anonymous call.</param>
/// <param name="EnterpriseId">The X-Enterprise-Id header, if sent.</param>
/// <param name="Culture">The Accept-Language of the call (first entry), if sent.</param>
public sealed record Caller(StandInUser? User, Guid? EnterpriseId, string? Culture)
{
    public StandInUser RequireUser() => User ?? throw RemoteError.Unauthorized();

    /// <summary>
    /// The key data is stored under: the enterprise space sent in X-Enterprise-Id, shared by its
    /// members, or else the user's personal space.
    /// </summary>
    public string OwnerKey => EnterpriseId is { } enterpriseId ? $"enterprise:{enterpriseId:N}" : $"user:{RequireUser().Id:N}/enterprise:-";
}

public sealed class CurrentCall
{
    private readonly AsyncLocal<Caller?> _caller = new();

    public Caller Caller => _caller.Value ?? throw new InvalidOperationException("No remote call is running.");

    /// <summary>Set by the dispatcher; flows into the service method it then awaits.</summary>
    public void Set(Caller caller) => _caller.Value = caller;
}
