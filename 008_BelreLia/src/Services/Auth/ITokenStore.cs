using System.Threading.Tasks;

namespace BelreLia.Services.Auth;

/// <summary>
/// Holds the current token set. SetAsync replaces it whole; GetAsync returns null when none is
/// stored.
/// </summary>
public interface ITokenStore
{
    Task<TokenRecord?> GetAsync();

    Task SetAsync(TokenRecord token);

    Task ClearAsync();
}
