using System.Net.Http.Json;
using System.Text;
using BelreLia.Abp;
using BelreLia.Core.AppUpdate;
using BelreLia.Core.Printing;
using BelreLia.Services.Auth;
using BelreLia.Services.Http;
using BelreLia.StandIn.Server;
using BelreLia.StandIn.Server.Devices;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

namespace BelreLia.Tests.Server;

/// <summary>
/// The release list and the raw label printer of the stand-in server, started in this process on
/// free loopback ports and called through the app's own code (its ABP host, HTTP proxies and printer transport).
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
    public async Task The_update_check_offers_nothing_until_a_newer_release_is_added()
    {
        var checker = new AppUpdateChecker(Get<ApiClient>(), new AssemblyAppVersionProvider("windows", typeof(DesignerAbpHost).Assembly));

        var before = await checker.CheckAsync();
        (await _http.PostAsJsonAsync("/stand-in/app-releases", new { platform = "windows", latestVersion = "99.0.0", releaseNotes = "新版" })).EnsureSuccessStatusCode();
        var after = await checker.CheckAsync();

        Assert.Null(before);
        Assert.Equal(("99.0.0", "新版"), (after!.TargetVersion, after.ReleaseNotes));
    }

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
