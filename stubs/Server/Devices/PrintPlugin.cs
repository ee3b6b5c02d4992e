// Stand-in for the local print plugin on http://127.0.0.1:17890 that the app's PluginPrintClient
// calls: GET /status answers it is ready; POST /print {widthMm, heightMm, copies, pages: [PNG
// base64]} stores each page as a PNG file (and the job's size and copies beside them as JSON) in the
// pages folder, or answers 400 {error}. Options: --plugin-port (default 17890, 0 = any free port)
// and --plugin-dir (default: plugin-pages under the temp folder).
using System.Net;
using System.Text.Json;

namespace BelreLia.StandIn.Server.Devices;

public sealed class PrintPlugin(IConfiguration configuration) : IHostedService
{
    public const int DefaultPort = 17890;

    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    private WebApplication? _app;
    private int _sequence;

    public string PagesDirectory { get; } = configuration["plugin-dir"] is { Length: > 0 } dir
        ? Path.GetFullPath(dir)
        : Path.Combine(Path.GetTempPath(), "plugin-pages");

    /// <summary>The port listened on once started (null: not listening).</summary>
    public int? Port { get; private set; }

    public sealed record PrintRequest(double WidthMm, double HeightMm, int Copies, List<string>? Pages);

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var port = configuration.GetValue("plugin-port", DefaultPort);
        Directory.CreateDirectory(PagesDirectory);

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.MapGet("/status", () => Results.Json(new { status = "ready", name = "BelreLia print plugin (stand-in)", pagesDirectory = PagesDirectory }));
        app.MapPost("/print", PrintAsync);
        try
        {
            await app.StartAsync(cancellationToken);
        }
        catch (IOException ex)
        {
            await app.DisposeAsync();
            Console.WriteLine($"Print plugin stand-in: can't listen on 127.0.0.1:{port} ({ex.Message}); not started.");
            return;
        }

        _app = app;
        Port = new Uri(app.Urls.First()).Port;
        Console.WriteLine($"Print plugin on http://127.0.0.1:{Port}/; the pages it is sent are stored in {PagesDirectory}");
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_app != null)
        {
            await _app.StopAsync(cancellationToken);
            await _app.DisposeAsync();
        }
    }

    private async Task<IResult> PrintAsync(HttpRequest request)
    {
        PrintRequest? job;
        try
        {
            job = await request.ReadFromJsonAsync<PrintRequest>();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return Error("The body must be JSON: {widthMm, heightMm, copies, pages: [PNG base64]}.");
        }

        if (job == null || job.WidthMm <= 0 || job.HeightMm <= 0 || job.Copies < 1)
        {
            return Error("widthMm and heightMm must be above 0 and copies at least 1.");
        }

        if (job.Pages is not { Count: > 0 })
        {
            return Error("pages is empty: nothing to print.");
        }

        var pngs = new List<byte[]>();
        foreach (var page in job.Pages)
        {
            byte[] png;
            try
            {
                png = Convert.FromBase64String(page);
            }
            catch (FormatException)
            {
                return Error($"page {pngs.Count + 1} is not base64.");
            }

            if (!png.AsSpan().StartsWith(PngSignature))
            {
                return Error($"page {pngs.Count + 1} is not a PNG image.");
            }

            pngs.Add(png);
        }

        var stem = $"print-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _sequence):0000}";
        var files = new List<string>();
        for (int i = 0; i < pngs.Count; i++)
        {
            var path = Path.Combine(PagesDirectory, $"{stem}-p{i + 1}.png");
            await File.WriteAllBytesAsync(path, pngs[i]);
            files.Add(path);
        }

        await File.WriteAllTextAsync(Path.Combine(PagesDirectory, stem + ".json"),
            JsonSerializer.Serialize(new { widthMm = job.WidthMm, heightMm = job.HeightMm, copies = job.Copies, pages = files.Select(Path.GetFileName) }));
        Console.WriteLine($"Print plugin: stored {pngs.Count} page(s) x{job.Copies} ({job.WidthMm} x {job.HeightMm} mm) as {stem}-p*.png in {PagesDirectory}");
        return Results.Json(new { printed = pngs.Count, copies = job.Copies, files });
    }

    private static IResult Error(string message) => Results.Json(new { error = message }, statusCode: 400);
}
