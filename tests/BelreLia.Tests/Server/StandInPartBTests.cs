using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BelreLia.Abp;
using BelreLia.Core.AppUpdate;
using BelreLia.Core.Persistence;
using BelreLia.Core.Printing;
using BelreLia.Services.Auth;
using BelreLia.Services.Http;
using BelreLia.StandIn.Server;
using BelreLia.StandIn.Server.Devices;
using BelreLia.StandIn.Server.Identity;
using BelreLia.StandIn.Server.Services.Membership;
using Labeling.Documents;
using Labeling.PrintJobs;
using Labeling.PrintRecords;
using Membership;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Http.Client;

namespace BelreLia.Tests.Server;

/// <summary>
/// Print jobs, the agent queue, the gates, the release list and the raw label printer of the
/// stand-in server, started in this process on free loopback ports and called through the app's
/// own code (its ABP host, HTTP proxies and printer transport).
/// </summary>
public sealed class StandInPartBTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    private IAbpApplicationWithExternalServiceProvider _app = null!;
    private readonly HttpClient _http = new();
    private string _root = "";

    private T Get<T>() where T : notnull => _app.ServiceProvider.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        _root = Directory.CreateTempSubdirectory("stand-in-part-b-").FullName;
        var url = $"http://127.0.0.1:{AppHost.FreePort()}";
        _server = StandInServer.Build(url,
            "--printer-port", AppHost.FreePort().ToString(), "--jobs-dir", Path.Combine(_root, "printer-jobs"),
            "--plugin-port", "0", "--plugin-dir", Path.Combine(_root, "plugin-pages"));
        await _server.StartAsync();
        _http.BaseAddress = new Uri(url);

        _app = await AppHost.BuildAsync(url, new AppHost.RedirectCapturingPresenter());
        await Get<IAuthService>().LoginAsync();
    }

    public async Task DisposeAsync()
    {
        await _app.ShutdownAsync();
        await _server.StopAsync();
        await _server.DisposeAsync();
        _http.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task A_queued_print_job_is_listed_claimed_and_completed_through_the_app()
    {
        SetEnterpriseLevel();
        var queued = await QueueAsync("""{"labelCategory":"盒贴","labelName":"主标签","data":{"sku":"A-1"},"copies":2}""");
        var jobs = Get<IPrintJobAppService>();

        var pending = await jobs.GetListAsync(new GetPrintJobListInput { Status = "Pending", MaxResultCount = 200 });
        var claimed = await jobs.ClaimAsync(queued, new ClaimPrintJobDto { ClientName = "PC-1" });
        var completed = await jobs.CompleteAsync(queued, new CompletePrintJobDto { PrinterName = "ZD421" });
        var done = await jobs.GetListAsync(new GetPrintJobListInput { Status = "Completed", MaxResultCount = 200 });

        var listed = Assert.Single(pending.Items);
        Assert.Equal((queued, "A-1", (string?)null), (listed.Id, listed.Data["sku"], listed.DataJson));
        Assert.Equal(("Printing", "PC-1", 2), (claimed.Status, claimed.ClaimedBy, claimed.Copies));
        Assert.Equal(("Completed", "ZD421"), (completed.Status, completed.PrinterName));
        Assert.Equal(queued, Assert.Single(done.Items).Id);
        Assert.Equal(0, (await jobs.GetListAsync(new GetPrintJobListInput { Status = "Pending" })).TotalCount);
        var again = await Assert.ThrowsAsync<AbpRemoteCallException>(() => jobs.ClaimAsync(queued, new ClaimPrintJobDto()));
        Assert.Equal((HttpStatusCode.Forbidden, "LabelPrinting:PrintJobStatusInvalid"), (again.HttpStatusCode, again.Error.Code));
    }

    [Fact]
    public async Task The_agent_key_pulls_a_job_with_its_label_from_the_library_and_reports_it()
    {
        SetEnterpriseLevel();
        var content = DocumentStore.ToJson(new DocumentFile
        {
            Documents = { new DocumentDto { Name = "盒贴", Templates = { new TemplateDto { Name = "主标签", WidthMm = 50, HeightMm = 30 } } } },
        });
        await Get<ILabelDocumentAppService>().CreateAsync(new CreateLabelDocumentDto { Name = "盒贴", ContentJson = content });
        var found = await QueueAsync("""{"labelCategory":"盒贴","labelName":"主标签","data":{"sku":"B-2"}}""");
        var missing = await QueueAsync("""{"labelCategory":"没有这个","labelName":"主标签"}""");
        var key = _server.Services.GetRequiredService<AgentApiKey>().Key;

        var pulled = await AgentAsync(key, "PullAsync", new { input = new PullPrintJobsInput { AgentName = "agent-1", MaxCount = 5 } });
        var jobs = JsonSerializer.Deserialize<PullPrintJobsResultDto>(pulled, JsonSerializerOptions.Web)!.Jobs;
        await AgentAsync(key, "ReportAsync", new { input = new ReportAgentPrintJobInput { JobId = found, Success = true, PrinterName = "tcp://127.0.0.1:9100" } });
        var refused = await _http.SendAsync(AgentCall("wrong-key", "PullAsync", new { input = new PullPrintJobsInput { AgentName = "x" } }));

        var withLabel = Assert.Single(jobs, j => j.JobId == found);
        Assert.Equal((content, (string?)null, "B-2"), (withLabel.LabelContentJson, withLabel.ResolveError, withLabel.Data["sku"]));
        Assert.Contains("没有这个", Assert.Single(jobs, j => j.JobId == missing).ResolveError);
        var list = await Get<IPrintJobAppService>().GetListAsync(new GetPrintJobListInput { MaxResultCount = 10 });
        Assert.Equal(("Completed", "agent-1"), (list.Items.Single(j => j.Id == found).Status, list.Items.Single(j => j.Id == found).ClaimedBy));
        Assert.Equal("Printing", list.Items.Single(j => j.Id == missing).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task A_zpl_job_sent_by_the_network_transport_arrives_whole_at_the_printer()
    {
        var printer = _server.Services.GetRequiredService<RawLabelPrinter>();
        // 100 x 60 mm at 203 dpi as the app's raster encoder writes it: about 96 KB of ZPL.
        var bits = new byte[100 * 480];
        Random.Shared.NextBytes(bits);
        var zpl = RasterCommands.ForLanguage(PrinterLanguage.Zpl, new MonochromeImage(800, 480, 100, bits), 100, 60, 203, 2);

        var error = await new NetworkPrinterTransport().SendAsync(printer.DeviceId!, zpl, CancellationToken.None);

        Assert.Null(error);
        var stored = await WaitForSingleFileAsync(printer.JobsDirectory, "*.zpl");
        Assert.Equal(zpl, await File.ReadAllBytesAsync(stored));
        Assert.EndsWith("^PQ2^XZ", Encoding.ASCII.GetString(zpl));
    }

    [Fact]
    public async Task Print_records_are_refused_at_the_free_level()
    {
        var refused = await Assert.ThrowsAsync<AbpRemoteCallException>(() => Get<IPrintRecordAppService>().CreateAsync(
            new CreatePrintRecordDto { LabelCategory = "盒贴", LabelName = "主标签", Result = "Success" }));

        Assert.Equal((HttpStatusCode.Forbidden, "Membership:MemberLevelRequired"), (refused.HttpStatusCode, refused.Error.Code));
    }

    [Fact]
    public async Task The_update_check_offers_nothing_until_a_newer_release_is_added()
    {
        var checker = new AppUpdateChecker(Get<ApiClient>(), new AssemblyAppVersionProvider("windows", typeof(DesignerAbpHost).Assembly));

        var before = await checker.CheckAsync();
        (await _http.PostAsJsonAsync("/stand-in/app-releases", new { platform = "windows", latestVersion = "99.0.0", releaseNotes = "新版" })).EnsureSuccessStatusCode();
        var after = await checker.CheckAsync();

        Assert.Null(before);
        Assert.Equal(("99.0.0", "新版"), (after!.TargetVersion, after.ReleaseNotes));
    }

    /// <summary>Print jobs and the agent key need level 3 (EntitlementKeys.CustomerApiKeys); only a test raises it.</summary>
    private void SetEnterpriseLevel() => _server.Services.GetRequiredService<MembershipState>()
        .SetLevel(_server.Services.GetRequiredService<StandInUsers>().Seeded.Id, MemberLevels.Enterprise);

    private async Task<Guid> QueueAsync(string job)
    {
        using var response = await _http.PostAsync("/stand-in/print-jobs", new StringContent(job, Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<PrintJobDto>())!.Id;
    }

    private async Task<string> AgentAsync(string key, string method, object arguments)
    {
        using var response = await _http.SendAsync(AgentCall(key, method, arguments));
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return body;
    }

    /// <summary>A call as the desktop agent sends it: X-Api-Key instead of a Bearer token.</summary>
    private static HttpRequestMessage AgentCall(string key, string method, object arguments) =>
        new(HttpMethod.Post, $"/api/rpc/{typeof(IPrintJobAgentAppService).FullName}/{method}")
        {
            Headers = { { AgentApiKey.Header, key } },
            Content = JsonContent.Create(arguments, options: JsonSerializerOptions.Web),
        };

    private static async Task<string> WaitForSingleFileAsync(string folder, string pattern)
    {
        for (int i = 0; i < 50; i++)
        {
            if (Directory.GetFiles(folder, pattern) is [var file])
            {
                return file;
            }

            await Task.Delay(100);
        }

        return Assert.Single(Directory.GetFiles(folder, pattern));
    }

    /// <summary>The browser's part of sign-in: requests the authorize URL and hands back the redirect.</summary>
}
