// Stand-in for the backend's customer API keys: one print-agent key made at start and printed on the
// console. A call that sends "X-Api-Key: <key>" is the agent, acting for the seeded user (the desktop
// app in agent mode sends the key instead of a Bearer token). Below the member level that
// EntitlementKeys.CustomerApiKeys needs, its calls are refused (see RemoteServiceDispatcher).
using System.Security.Cryptography;

namespace BelreLia.StandIn.Server.Identity;

public sealed class AgentApiKey(StandInUsers users)
{
    public const string Header = "X-Api-Key";

    /// <summary>The key, "ldp_" and 32 random bytes in base64url.</summary>
    public string Key { get; } = "ldp_" + TokenService.Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>The user the key acts for.</summary>
    public StandInUser User => users.Seeded;

    /// <summary>The key's user when the request sends this key in X-Api-Key, else null.</summary>
    public StandInUser? UserOf(HttpRequest request)
    {
        var sent = request.Headers[Header].ToString().Trim();
        return sent.Length > 0 && CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(sent), System.Text.Encoding.ASCII.GetBytes(Key))
            ? User
            : null;
    }
}
