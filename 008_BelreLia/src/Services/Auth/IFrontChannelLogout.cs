using System.Threading.Tasks;

namespace BelreLia.Services.Auth;

/// <summary>
/// A login presenter that can also send the user to the identity server's end-session page.
/// Without it, logout only clears the local tokens.
/// </summary>
public interface IFrontChannelLogout
{
    Task NavigateToLogoutAsync(string logoutUrl);
}
