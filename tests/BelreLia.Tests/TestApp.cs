using Avalonia;
using Avalonia.Headless;

namespace BelreLia.Tests;

/// <summary>
/// Avalonia under the headless platform with Skia drawing, for tests that render or touch
/// controls. Ui.Run dispatches a test body onto its UI thread.
/// </summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public static class Ui
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));

    public static void Run(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();
}
