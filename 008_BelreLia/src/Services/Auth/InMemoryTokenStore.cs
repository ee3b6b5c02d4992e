/*
 * Holds at most one token record in a field for the process lifetime: set replaces it, clear drops
 * it, and nothing is persisted.
 */
using System.Threading.Tasks;

namespace BelreLia.Services.Auth;

public sealed class InMemoryTokenStore : ITokenStore
{
    private TokenRecord? _current;

    public Task<TokenRecord?> GetAsync() => Task.FromResult(_current);

    public Task SetAsync(TokenRecord token)
    {
        _current = token;
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        _current = null;
        return Task.CompletedTask;
    }
}
