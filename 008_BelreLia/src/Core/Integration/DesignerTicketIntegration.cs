/*
 * Exposes the ticket service, resolved from the service locator on each access, and whether it is
 * registered.
 */
using BelreLia.Hosting;
using Labeling.DesignerTickets;

namespace BelreLia.Core.Integration;

/// <summary>设计师票据接入。</summary>
public static class DesignerTicketIntegration
{
    /// <summary>解析自 <c>ServiceLocator</c>；未注册时为 null。</summary>
    public static IDesignerTicketAppService? Tickets => ServiceLocator.TryGetService<IDesignerTicketAppService>();

    public static bool IsAvailable => Tickets != null;
}
