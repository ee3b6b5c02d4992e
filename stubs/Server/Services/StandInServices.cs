// Stand-in for the backend's module registrations: every contract interface the server serves, and
// the plain admin routes for manual tries. A later service is one more AddRemoteService line.
using BelreLia.StandIn.Server.Rpc;
using BelreLia.StandIn.Server.Services.Abp;
using BelreLia.StandIn.Server.Services.Labeling;
using BelreLia.StandIn.Server.Services.Languages;
using Labeling.DesignerTickets;
using Labeling.Documents;
using Labeling.Preferences;
using Labeling.Templates;
using Languages.LanguageTexts;
using Volo.Abp.AspNetCore.Mvc.ApplicationConfigurations;

namespace BelreLia.StandIn.Server.Services;

public static class StandInServices
{
    public static IServiceCollection AddStandInServices(this IServiceCollection services) =>
        services
            .AddRemoteService<IAbpApplicationConfigurationAppService, AbpApplicationConfigurationAppService>()
            .AddRemoteService<ILanguageTextAppService, LanguageTextAppService>()
            .AddRemoteService<ILabelDocumentAppService, LabelDocumentAppService>()
            .AddRemoteService<ILabelTemplateAppService, LabelTemplateAppService>()
            .AddRemoteService<IDesignerPreferenceAppService, DesignerPreferenceAppService>()
            .AddRemoteService<IDesignerTicketAppService, DesignerTicketAppService>()
            .AddStandInServicesPartA()
            .AddStandInServicesPartB();

    /// <summary>
    /// POST /stand-in/tickets with a DesignerTicketContentDto (JSON) issues a one-time designer
    /// ticket valid for 30 minutes: {"ticket": "...", "expiresAt": "..."}.
    /// </summary>
    public static void MapStandInAdmin(this WebApplication app)
    {
        app.MapPost("/stand-in/tickets", (DesignerTicketContentDto content, DesignerTicketAppService tickets) =>
        {
            var (ticket, expiresAt) = tickets.Issue(content, TimeSpan.FromMinutes(30));
            return Results.Json(new { ticket, expiresAt });
        });
        app.MapStandInRoutesPartB();
    }
}
