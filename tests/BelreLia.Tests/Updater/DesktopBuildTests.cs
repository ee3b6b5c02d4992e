using System.Diagnostics;

namespace BelreLia.Tests.Updater;

/// <summary>The desktop build's output folder, where the in-app update starts the updater.</summary>
public class DesktopBuildTests
{
    [Fact]
    public void The_desktop_build_output_holds_the_updater()
    {
        // tests/BelreLia.Tests/bin/<configuration>/<framework>/ -> 005_BelreLiaDesktop/bin/<configuration>/<framework>/
        var project = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
        var desktop = Path.Combine(project, "../../005_BelreLiaDesktop", Path.GetRelativePath(project, AppContext.BaseDirectory));
        Assert.True(File.Exists(Path.Combine(desktop, "BelreLia.Desktop.dll")), "no desktop build in " + desktop);
        Assert.True(File.Exists(Path.Combine(desktop, OperatingSystem.IsWindows() ? "BelreLia.Updater.exe" : "BelreLia.Updater")));

        // It runs from there: without arguments it exits with 2 (bad arguments).
        using var updater = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(desktop, "BelreLia.Updater.dll") },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        updater.StandardOutput.ReadToEnd();
        updater.StandardError.ReadToEnd();
        updater.WaitForExit();
        Assert.Equal(2, updater.ExitCode);
    }
}
