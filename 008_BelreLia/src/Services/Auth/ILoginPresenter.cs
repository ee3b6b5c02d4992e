using System.Threading;
using System.Threading.Tasks;

namespace BelreLia.Services.Auth;

/// <summary>
/// Shows the identity server's login page to the user and captures where it redirects back to.
/// Each platform supplies its own.
/// </summary>
public interface ILoginPresenter
{
    /// <summary>
    /// Opens <paramref name="authorizeUrl"/> and returns the full callback URL, code and state
    /// included, once the identity server has redirected to the app.
    /// </summary>
    Task<string> StartLoginAsync(string authorizeUrl, CancellationToken cancellationToken = default);
}
