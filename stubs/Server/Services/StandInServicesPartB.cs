// Stand-in for the backend's printing, data-source, RFID, compliance and update registrations, and
// for the devices beside it (the raw label printer, the print plugin): the contract interfaces
// served, the agent API key, the hosted devices, and the plain routes (the app's release list and
// the admin route that queues print jobs).
using BelreLia.StandIn.Server.Devices;
using BelreLia.StandIn.Server.Identity;
using BelreLia.StandIn.Server.Rpc;
using BelreLia.StandIn.Server.Services.AppUpdate;
using BelreLia.StandIn.Server.Services.Labeling;
using Labeling.Compliance;
using Labeling.Integrations;
using Labeling.PrintJobs;
using Labeling.PrintRecords;
using Labeling.Rfid;
using Volo.Abp.Http.Client;

namespace BelreLia.StandIn.Server.Services;

public static class StandInServicesPartB
{
    /// <summary>Needs an IMemberEntitlementGuard registered beside it (the membership part).</summary>
    public static IServiceCollection AddStandInServicesPartB(this IServiceCollection services) =>
        services
            .AddSingleton<AgentApiKey>()
            .AddHostedService<AgentApiKeyNotice>()
            .AddSingleton<PrintJobQueue>()
            .AddSingleton<AppReleaseList>()
            .AddRemoteService<IExternalIntegrationAppService, ExternalIntegrationAppService>()
            .AddRemoteService<IDatabaseQueryAppService, DatabaseQueryAppService>()
            .AddRemoteService<IPrintJobAppService, PrintJobAppService>()
            .AddRemoteService<IPrintJobAgentAppService, PrintJobAgentAppService>()
            .AddRemoteService<IPrintRecordAppService, PrintRecordAppService>()
            .AddRemoteService<IRfidAppService, RfidAppService>()
            .AddRemoteService<IComplianceAppService, ComplianceAppService>()
            .AddRemoteService<IComplianceReportAppService, ComplianceReportAppService>()
            .AddSingleton<RawLabelPrinter>()
            .AddHostedService(sp => sp.GetRequiredService<RawLabelPrinter>())
            .AddSingleton<PrintPlugin>()
            .AddHostedService(sp => sp.GetRequiredService<PrintPlugin>());

    /// <summary>
    /// GET /api/app/app-release: the release list {"items":[{platform, latestVersion, minVersion,
    /// downloadUrl, releaseNotes}]} (anonymous).
    /// POST /stand-in/app-releases with one such item adds a release.
    /// POST /stand-in/print-jobs with {labelCategory, labelName, data, copies, priority,
    /// printerName, customerName, externalId, remark, enterpriseId} queues a Pending job for the
    /// seeded user (in the enterprise space when enterpriseId is given) and answers the job.
    /// </summary>
    public static void MapStandInRoutesPartB(this WebApplication app)
    {
        app.MapGet("/api/app/app-release", (AppReleaseList releases) => Results.Json(new { items = releases.Items }));

        app.MapPost("/stand-in/app-releases", (AppRelease release, AppReleaseList releases) =>
        {
            try
            {
                return Results.Json(releases.Add(release));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        app.MapPost("/stand-in/print-jobs", async (HttpContext http, StandInPrintJobInput input, PrintJobQueue queue, StandInUsers users) =>
        {
            try
            {
                var owner = new Caller(users.Seeded, input.EnterpriseId, null).OwnerKey;
                var job = queue.Add(owner, users.Seeded.Id, input);
                return Results.Json(PrintJobQueue.ToDto(job, withDataJson: true), RemoteServiceJson.Options);
            }
            catch (RemoteError ex)
            {
                await RemoteError.WriteAsync(http, ex);
                return Results.Empty;
            }
        });
    }

    /// <summary>Prints the agent key at start, for `--agent --api-key &lt;key&gt;`.</summary>
    private sealed class AgentApiKeyNotice(AgentApiKey key) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken)
        {
            Console.WriteLine($"Agent API key (send as {AgentApiKey.Header}; acts for '{key.User.UserName}'): {key.Key}");
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
