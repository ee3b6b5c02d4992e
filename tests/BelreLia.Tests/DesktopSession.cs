using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelreLia.Abp.Localization;
using BelreLia.Core.Persistence;
using BelreLia.Core.Preferences;
using BelreLia.Core.Printing;
using BelreLia.Hosting;
using BelreLia.Services.Auth;
using BelreLia.StandIn.Server;
using BelreLia.StandIn.Server.Devices;
using BelreLia.StandIn.Server.Identity;
using BelreLia.StandIn.Server.Services.Membership;
using BelreLia.ViewModels;
using BelreLia.Views;
using Material.Icons;
using Material.Icons.Avalonia;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

namespace BelreLia.Tests;

/// <summary>
/// The desktop program as its start joins it, for UI jobs against the stand-in server: the server
/// runs in this process on free loopback ports (its raw printer stores jobs in <see cref="PrinterJobsDir"/>),
/// the app's ABP host points at it, the network printer transport is registered, the designer's
/// session files are the test's own, and the real App's main window is shown, signed out; sign in
/// with <see cref="SignInAsync"/>. Use it inside <c>Ui.RunAsync</c>.
/// </summary>
public sealed class DesktopSession : IAsyncDisposable
{
    private readonly string _root;

    public WebApplication Server { get; }
    public IAbpApplicationWithExternalServiceProvider App { get; }
    public MainWindow Window { get; }
    public AppShell Shell { get; }
    public string PrinterJobsDir { get; }
    /// <summary>The raw label printer stand-in, as a printer profile's device id.</summary>
    public string PrinterDeviceId { get; }

    public MainView Designer => Assert.IsType<MainView>(Shell.Content);
    public MainViewModel Vm => Assert.IsType<MainViewModel>(Designer.DataContext);
    public StandInUser User => Server.Services.GetRequiredService<StandInUsers>().Seeded;

    private DesktopSession(string root, WebApplication server, IAbpApplicationWithExternalServiceProvider app, int printerPort)
    {
        _root = root;
        Server = server;
        App = app;
        PrinterJobsDir = Path.Combine(root, "printer-jobs");
        PrinterDeviceId = $"tcp://127.0.0.1:{printerPort}";
        ServiceLocator.Services = app.ServiceProvider;
        PrinterTransport.Current = new CompositePrinterTransport(new NetworkPrinterTransport());
        Window = BelreLia.App.CreateMainWindow(Get<IAuthService>());
        Window.Show();
        Shell = Assert.IsType<AppShell>(Window.Content);
    }

    /// <param name="pluginPort">The print plugin's port; the app calls it on 17890 only.</param>
    public static async Task<DesktopSession> StartAsync(int pluginPort = 0)
    {
        var root = Directory.CreateTempSubdirectory("desktop-session-").FullName;
        // A new process starts in the default culture; an earlier test may have left another one.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("zh-Hans");
        DesignerSessionStore.UseFileForTests(Path.Combine(root, "designer-session.json"));
        // Port 0: the server and its printer take free ports as they bind, so no other socket can take them first.
        var server = StandInServer.Build("http://127.0.0.1:0",
            "--printer-port", "0", "--jobs-dir", Path.Combine(root, "printer-jobs"),
            "--plugin-port", pluginPort.ToString(), "--plugin-dir", Path.Combine(root, "plugin-pages"));
        await server.StartAsync();
        var url = server.Urls.Single();
        var printerPort = server.Services.GetRequiredService<RawLabelPrinter>().Port!.Value;
        var app = await AppHost.BuildAsync(url, new AppHost.RedirectCapturingPresenter());
        // As the desktop start does before the window: the texts of this host, not an earlier test's.
        ServiceLocator.Services = app.ServiceProvider;
        await app.ServiceProvider.GetRequiredService<IUiLocalizer>().InitializeAsync();
        return new DesktopSession(root, server, app, printerPort);
    }

    public T Get<T>() where T : notnull => App.ServiceProvider.GetRequiredService<T>();

    /// <summary>For tests only, as the stand-in allows: the seeded user's member level.</summary>
    public void SetLevel(int level) => Server.Services.GetRequiredService<MembershipState>().SetLevel(User.Id, level);

    /// <summary>Signs in through the app's own sign-in and waits until the designer has settled.</summary>
    public async Task SignInAsync()
    {
        await Get<IAuthService>().LoginAsync();
        await Settle();
        Assert.IsType<MainView>(Shell.Content);
        await Shell.StartupTask;
        await Settle();
    }

    /// <summary>The designer rearranges and animates its panes once loaded; let that finish.</summary>
    public async Task Settle(int rounds = 20)
    {
        for (var i = 0; i < rounds; i++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
            Window.UpdateLayout();
        }
    }

    public async Task Click(Control target)
    {
        await Settle();
        var center = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), Window)!.Value;
        Window.MouseDown(center, MouseButton.Left);
        Window.MouseUp(center, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    public async ValueTask DisposeAsync()
    {
        Window.Close();
        await App.ShutdownAsync();
        await Server.StopAsync();
        await Server.DisposeAsync();
        PrinterTransport.Current = new NullPrinterTransport();
        DesignerSessionStore.UseFileForTests(null);
        DesignerPreferenceStore.Reset();
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>Settles the UI until <paramref name="condition"/> holds (at most about 20 s).</summary>
    public async Task Until(Func<bool> condition, string what = "the condition")
    {
        for (var i = 0; i < 200 && !condition(); i++) await Settle(4);
        Assert.True(condition(), "Timed out waiting for: " + what);
    }

    /// <summary>Settles the UI until <paramref name="probe"/> finds a value (at most about 20 s), and returns it.</summary>
    public async Task<T> Until<T>(Func<T?> probe, string what = "the condition") where T : class
    {
        await Until(() => probe() is not null, what);
        return probe()!;
    }

    /// <summary>Runs the click of the app bar's "more" menu row that shows <paramref name="icon"/>.</summary>
    public async Task ClickMoreMenuRow(MaterialIconKind icon)
    {
        var menu = Assert.IsType<AppBarMoreMenu>(Assert.IsType<Flyout>(Designer.FindControl<Button>("AppBarMoreButton")!.Flyout).Content);
        menu.GetLogicalDescendants().OfType<Button>()
            .First(b => b.GetLogicalDescendants().OfType<MaterialIcon>().Any(i => i.Kind == icon))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Settle();
    }

    /// <summary>
    /// Stands in for the platform's share sheet (the app's <c>IOutputSharer</c>, which the desktop
    /// leaves unsupported): every file the app exports from now on lands in the list.
    /// </summary>
    public List<(string FileName, byte[] Bytes)> CaptureExports()
    {
        var capture = new ExportCapture(ServiceLocator.Services);
        ServiceLocator.Services = capture;
        return capture.Files;
    }

    private sealed class ExportCapture(IServiceProvider inner) : IServiceProvider, BelreLia.Services.Sharing.IOutputSharer
    {
        public List<(string FileName, byte[] Bytes)> Files { get; } = [];
        public object? GetService(Type serviceType) => serviceType == typeof(BelreLia.Services.Sharing.IOutputSharer) ? this : inner.GetService(serviceType);
        public bool IsSupported => true;
        public string ActionLabel => "";
        public Task<bool> ShareAsync(string suggestedFileName, string mimeType, byte[] content, string? title, CancellationToken cancellationToken = default)
        {
            Files.Add((suggestedFileName, content));
            return Task.FromResult(true);
        }
    }

    /// <summary>The first effectively visible button under <paramref name="root"/> (the designer by default) that matches.</summary>
    public Button? Visible(Func<Button, bool> match, Visual? root = null) =>
        (root ?? Designer).GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible && match(b));
}
