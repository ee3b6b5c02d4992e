// Stand-in for the backend's designer launch tickets (Labeling module): one-time tickets, issued by
// the plain admin route POST /stand-in/tickets (or Issue in a test), redeemed once by a signed-in user.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using BelreLia.StandIn.Server.Rpc;
using Labeling.DesignerTickets;
using Volo.Abp;

namespace BelreLia.StandIn.Server.Services.Labeling;

public sealed class DesignerTicketAppService(CurrentCall call) : IDesignerTicketAppService
{
    private readonly ConcurrentDictionary<string, (DesignerTicketContentDto Content, DateTimeOffset ExpiresAt)> _tickets = new();

    public (string Ticket, DateTimeOffset ExpiresAt) Issue(DesignerTicketContentDto content, TimeSpan lifetime)
    {
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var expiresAt = DateTimeOffset.UtcNow + lifetime;
        _tickets[ticket] = (content, expiresAt);
        return (ticket, expiresAt);
    }

    /// <summary>The ticket's content, once; an unknown, used or expired ticket fails (403).</summary>
    public Task<DesignerTicketContentDto> RedeemAsync(RedeemDesignerTicketInput input)
    {
        call.Caller.RequireUser();
        if (string.IsNullOrWhiteSpace(input.Ticket)
            || !_tickets.TryRemove(input.Ticket.Trim(), out var issued)
            || issued.ExpiresAt < DateTimeOffset.UtcNow)
        {
            throw new BusinessException("Labeling:DesignerTicketInvalid", "启动票据无效、已使用或已过期。");
        }

        return Task.FromResult(issued.Content);
    }
}
