using System.Net;
using System.Text.Json;
using BelreLia.Core.Integration;
using BelreLia.Core.Persistence;
using BelreLia.Core.Preferences;
using BelreLia.Core.Printing;
using BelreLia.Services.Hosting;
using BelreLia.StandIn.Server.Identity;
using BelreLia.StandIn.Server.Rpc;
using BelreLia.StandIn.Server.Services.Labeling;
using Labeling.Documents;
using Labeling.PrintJobs;
using Labeling.Preferences;
using Membership;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Http.Client;

namespace BelreLia.Tests.Designer;

/// <summary>
/// The user's designer preferences held by the stand-in server, as the desktop loads, applies and
/// saves them after a sign-in, and as the silent print agent (its API key) uses them.
/// </summary>
public class UserPreferencesTests
{
    [Fact]
    public void Preferences_on_the_server_are_applied_after_signing_in_and_a_change_keeps_the_other_keys() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await SavePreferencesAsync(s);

        await s.SignInAsync();
        await s.Until(() => s.Vm.Localizer.CurrentCulture == "en", "the culture en");
        var applied = (s.Vm.AutoSaveEnabled, PrinterConfig.CurrentProfile?.Name, PrinterConfig.DeviceId);
        // The settings dialog's auto-save check box.
        s.Vm.AutoSaveEnabled = false;
        await s.Until(() => Stored(s)["autoSave"].ValueKind == JsonValueKind.False, "auto-save off stored");

        Assert.Equal((true, "Zebra1", s.PrinterDeviceId), applied);
        var stored = Stored(s);
        Assert.Contains("Zebra1", stored["printer.profiles"].GetString());
        Assert.Equal(("p1", "en"), (stored["printer.current.id"].GetString(), stored["ui.culture"].GetString()));
    });

    [Fact]
    public void A_change_before_the_preferences_are_loaded_uploads_nothing() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await SavePreferencesAsync(s);
        await s.SignInAsync();

        // As between a user change and the end of that user's load.
        DesignerPreferenceStore.Reset();
        s.Vm.AutoSaveEnabled = false;
        await s.Settle(60);

        Assert.Equal(JsonValueKind.True, Stored(s)["autoSave"].ValueKind);
        Assert.Contains("Zebra1", Stored(s)["printer.profiles"].GetString());
    });

    [Fact]
    public void The_agents_first_pull_prints_to_the_network_printer_of_the_preferences() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        s.SetLevel(MemberLevels.Enterprise);
        await SavePreferencesAsync(s);
        var job = await QueueLabelJobAsync(s);
        await s.SignInAsync();

        var output = await RunAgentOnceAsync(s);

        var printed = await s.Until(() => Directory.GetFiles(s.PrinterJobsDir, "*.zpl").SingleOrDefault(), "the printed label");
        Assert.StartsWith("^XA", await File.ReadAllTextAsync(printed));
        Assert.Equal("Completed", StatusOf(s, job));
        Assert.Contains("已打印：盒贴/主标签", output);
    });

    [Fact]
    public void At_the_free_level_the_print_job_hall_and_the_agents_pull_are_refused() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await SavePreferencesAsync(s);
        var job = await QueueLabelJobAsync(s);
        await s.SignInAsync();

        var hall = await Assert.ThrowsAsync<AbpRemoteCallException>(() => s.Get<IPrintJobAppService>().GetListAsync(new GetPrintJobListInput()));
        var output = await RunAgentOnceAsync(s);

        Assert.Equal((HttpStatusCode.Forbidden, "Membership:MemberLevelRequired"), (hall.HttpStatusCode, hall.Error.Code));
        Assert.Contains("[Agent] 拉取任务失败：当前会员等级不可用该功能（需要 企业会员 及以上）", output);
        Assert.Equal("Pending", StatusOf(s, job));
        Assert.Empty(Directory.GetFiles(s.PrinterJobsDir));
    });

    /// <summary>A network printer profile on the raw printer stand-in, auto-save on, English.</summary>
    internal static async Task SavePreferencesAsync(DesktopSession s)
    {
        var preferences = new Dictionary<string, object>
        {
            ["printer.profiles"] = $$"""[{"id":"p1","name":"Zebra1","kind":"Network","deviceId":"{{s.PrinterDeviceId}}","language":"Zpl","dpi":203,"isDefault":true}]""",
            ["printer.current.id"] = "p1",
            ["autoSave"] = true,
            ["ui.culture"] = "en",
        };
        ActAsUser(s);
        await s.Server.Services.GetRequiredService<DesignerPreferenceAppService>()
            .UpdateAsync(new SaveDesignerPreferenceDto { Json = JsonSerializer.Serialize(preferences) });
    }

    private static Dictionary<string, JsonElement> Stored(DesktopSession s)
    {
        ActAsUser(s);
        var json = s.Server.Services.GetRequiredService<DesignerPreferenceAppService>().GetAsync().Result.Json;
        return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json!)!;
    }

    /// <summary>A library label 盒贴 with the page template 主标签, and a job queued for it.</summary>
    private static async Task<Guid> QueueLabelJobAsync(DesktopSession s)
    {
        var content = DocumentStore.ToJson(new DocumentFile
        {
            Documents = { new DocumentDto { Name = "盒贴", Templates = { new TemplateDto { Name = "主标签", WidthMm = 50, HeightMm = 30 } } } },
        });
        ActAsUser(s);
        await s.Server.Services.GetRequiredService<LabelDocumentAppService>()
            .CreateAsync(new CreateLabelDocumentDto { Name = "盒贴", ContentJson = content });
        return s.Server.Services.GetRequiredService<PrintJobQueue>()
            .Add(new Caller(s.User, null, null).OwnerKey, s.User.Id, new StandInPrintJobInput("盒贴", "主标签")).Id;
    }

    private static string StatusOf(DesktopSession s, Guid job)
    {
        var queue = s.Server.Services.GetRequiredService<PrintJobQueue>();
        lock (queue.Gate) return queue.Find(new Caller(s.User, null, null).OwnerKey, job).Status;
    }

    /// <summary>The designer as the program's --agent --api-key KEY --once runs it; its console output.</summary>
    private static async Task<string> RunAgentOnceAsync(DesktopSession s)
    {
        // The signed-in window's load has ended; the agent starts with nothing loaded.
        await s.Vm.DesignerPreferencesLoad;
        DesignerPreferenceStore.Reset();
        DesignerAgentArgs.Parse(["--agent", "--api-key", s.Server.Services.GetRequiredService<AgentApiKey>().Key, "--agent-name", "agent-1", "--once"]);
        var console = new StringWriter();
        var before = Console.Out;
        Console.SetOut(console);
        try
        {
            await DesignerPrintAgent.RunAsync(CancellationToken.None);
        }
        finally
        {
            Console.SetOut(before);
            DesignerAgentArgs.Clear();
        }

        return console.ToString();
    }

    /// <summary>In-process calls to the stand-in's services act for the seeded user.</summary>
    internal static void ActAsUser(DesktopSession s) =>
        s.Server.Services.GetRequiredService<CurrentCall>().Set(new Caller(s.User, null, null));
}
