// Stand-in for the identity server's user store: one seeded user, whom sign-in approves at once.
namespace BelreLia.StandIn.Server.Identity;

public sealed record StandInUser(Guid Id, string UserName, string Name, string Email);

public sealed class StandInUsers
{
    private readonly List<StandInUser> _users = [];

    public StandInUsers()
    {
        Seeded = Add("demo", "Demo Designer", "demo@belrelia.test");
    }

    /// <summary>The user that /connect/authorize signs in.</summary>
    public StandInUser Seeded { get; }

    public IReadOnlyList<StandInUser> All
    {
        get { lock (_users) return _users.ToList(); }
    }

    public StandInUser Add(string userName, string name, string email)
    {
        var user = new StandInUser(Guid.NewGuid(), userName, name, email);
        lock (_users) _users.Add(user);
        return user;
    }

    public StandInUser? Find(Guid id)
    {
        lock (_users) return _users.FirstOrDefault(u => u.Id == id);
    }
}
