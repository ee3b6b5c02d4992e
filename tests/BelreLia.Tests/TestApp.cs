using Avalonia;
using Avalonia.Headless;

// Tests share the one Avalonia UI thread and the app's static service locator, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelreLia.Tests;

/// <summary>
/// The real App under the headless platform with Skia drawing. Ui.Run / Ui.RunAsync dispatch a
/// test body onto its UI thread.
/// </summary>
public static class Ui
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(Ui));

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .WithInterFont()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static void Run(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    public static void RunAsync(Func<Task> action) =>
        Session.Dispatch(async () => { await action(); return true; }, CancellationToken.None).GetAwaiter().GetResult();
}
