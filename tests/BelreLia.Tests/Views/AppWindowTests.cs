using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelreLia.Core.Persistence;
using BelreLia.Hosting;
using BelreLia.Models;
using BelreLia.Services.Auth;
using BelreLia.ViewModels;
using BelreLia.Views;
using Microsoft.Extensions.DependencyInjection;

namespace BelreLia.Tests.Views;

/// <summary>
/// The program's window as the desktop start builds it: the real App, the app's ABP host (its
/// backend address is a closed loopback port), signed out and then signed in.
/// </summary>
public class AppWindowTests
{
    [Fact]
    public void The_window_goes_from_the_login_page_to_the_designer_where_the_toolbar_adds_a_text() => Ui.RunAsync(async () =>
    {
        // No draft or last session of a real user is restored: the session files are the test's own.
        var sessionDir = Directory.CreateTempSubdirectory("designer-session-").FullName;
        DesignerSessionStore.UseFileForTests(Path.Combine(sessionDir, "designer-session.json"));
        // The backend address is a closed loopback port: the designer works without it.
        var host = await AppHost.BuildAsync("http://127.0.0.1:9", new AppHost.NoBrowser());
        ServiceLocator.Services = host.ServiceProvider;
        var auth = host.ServiceProvider.GetRequiredService<IAuthService>();

        var window = App.CreateMainWindow(auth);
        window.Show();
        var shell = Assert.IsType<AppShell>(window.Content);
        Assert.IsType<LoginView>(shell.Content);

        // A stored token signs the user in; the shell follows the sign-in state.
        await host.ServiceProvider.GetRequiredService<ITokenStore>().SetAsync(
            new TokenRecord { AccessToken = "token", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) });
        await auth.InitializeAsync();
        Dispatcher.UIThread.RunJobs();
        var designer = Assert.IsType<MainView>(shell.Content);
        await Settle(window);
        var vm = Assert.IsType<MainViewModel>(designer.DataContext);
        Assert.Empty(vm.Elements);
        var addText = designer.GetVisualDescendants().OfType<Button>()
            .First(b => ReferenceEquals(b.Command, vm.AddTextCommand) && b.IsEffectivelyVisible);

        await Click(window, addText);
        await Click(window, designer.FindControl<Border>("PaperBorder")!);

        Assert.IsType<TextElement>(Assert.Single(vm.Elements));
        window.Close();
        await host.ShutdownAsync();
        DesignerSessionStore.UseFileForTests(null);
        Directory.Delete(sessionDir, recursive: true);
    });

    /// <summary>The designer rearranges and animates its panes once loaded; let that finish.</summary>
    private static async Task Settle(Window window)
    {
        for (var i = 0; i < 20; i++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
        }
    }

    private static async Task Click(Window window, Control target)
    {
        await Settle(window);
        var center = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}
