using System.Diagnostics;
using BelreLia.StandIn.Server;

namespace BelreLia.Tests.Updater;

/// <summary>The desktop build's output folder, where the in-app update starts the updater.</summary>
public class DesktopBuildTests
{
    // tests/BelreLia.Tests/bin/<configuration>/<framework>/ -> 005_BelreLiaDesktop/bin/<configuration>/<framework>/
    private static readonly string Project = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
    private static readonly string Desktop = Path.Combine(Project, "../../005_BelreLiaDesktop", Path.GetRelativePath(Project, AppContext.BaseDirectory));

    [Fact]
    public void The_desktop_build_output_holds_the_updater()
    {
        Assert.True(File.Exists(Path.Combine(Desktop, "BelreLia.Desktop.dll")), "no desktop build in " + Desktop);
        Assert.True(File.Exists(Path.Combine(Desktop, OperatingSystem.IsWindows() ? "BelreLia.Updater.exe" : "BelreLia.Updater")));

        // It runs from there: without arguments it exits with 2 (bad arguments).
        using var updater = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(Desktop, "BelreLia.Updater.dll") },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        updater.StandardOutput.ReadToEnd();
        updater.StandardError.ReadToEnd();
        updater.WaitForExit();
        Assert.Equal(2, updater.ExitCode);
    }

    /// <summary>
    /// The desktop program as a user starts it, on a virtual display (xvfb-run, which .ci/run
    /// installs), against the stand-in server: it is still up on its login page after the start.
    /// </summary>
    [Fact]
    public async Task The_desktop_program_starts_and_stays_up()
    {
        var url = $"http://127.0.0.1:{AppHost.FreePort()}";
        await using var server = StandInServer.Build(url, "--printer-port", "0", "--plugin-port", "0");
        await server.StartAsync();
        var home = Directory.CreateTempSubdirectory("desktop-home-").FullName;
        var start = new ProcessStartInfo("xvfb-run")
        {
            ArgumentList = { "-a", "dotnet", Path.Combine(Desktop, "BelreLia.Desktop.dll") },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["Auth__Authority"] = url, ["Auth__ApiBaseUrl"] = url, ["HOME"] = home },
        };
        using var app = Process.Start(start)!;
        var output = app.StandardOutput.ReadToEndAsync();
        var errors = app.StandardError.ReadToEndAsync();

        var exited = app.WaitForExit(15_000);
        app.Kill(entireProcessTree: true);
        await app.WaitForExitAsync();

        Assert.False(exited, await output + await errors);
        Assert.DoesNotContain("Unhandled exception", await errors);
        await server.StopAsync();
        Directory.Delete(home, recursive: true);
    }
}
