// Stand-in for the backend's designer preferences (Labeling module): one JSON blob per signed-in
// user, in memory.
using System.Collections.Concurrent;
using BelreLia.StandIn.Server.Rpc;
using Labeling.Preferences;

namespace BelreLia.StandIn.Server.Services.Labeling;

public sealed class DesignerPreferenceAppService(CurrentCall call) : IDesignerPreferenceAppService
{
    public const int MaxJsonLength = 1024 * 1024;

    private readonly ConcurrentDictionary<Guid, string> _byUser = new();

    /// <summary>The saved blob, or null if the user has saved none.</summary>
    public Task<DesignerPreferenceDto> GetAsync() =>
        Task.FromResult(new DesignerPreferenceDto { Json = _byUser.GetValueOrDefault(call.Caller.RequireUser().Id) });

    /// <summary>Stores the blob as given; a missing one is stored as "{}".</summary>
    public Task UpdateAsync(SaveDesignerPreferenceDto input)
    {
        var userId = call.Caller.RequireUser().Id;
        var json = input.Json ?? "{}";
        if (json.Length > MaxJsonLength)
        {
            throw RemoteError.Invalid($"The preferences are longer than {MaxJsonLength} characters.", nameof(input.Json));
        }

        _byUser[userId] = json;
        return Task.CompletedTask;
    }
}
