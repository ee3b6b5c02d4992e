using System.Diagnostics;
using BelreLia.Updater;

namespace BelreLia.Tests.Updater;

/// <summary>
/// Runs the built updater as its own process, the way the app hands an update over to it.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("updater-").FullName;

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void Update_replaces_files_restarts_the_app_and_removes_the_staging_folder()
    {
        string target = Folder("app");
        File.WriteAllText(Path.Combine(target, "data.txt"), "old");
        File.WriteAllText(Path.Combine(target, "settings.local"), "kept");
        // The zip's own top folder sits one level below the folder handed over.
        string staging = Folder("staging");
        string package = Folder("staging/extract");
        string packageRoot = Folder("staging/extract/BelreLia-v2");
        File.WriteAllText(Path.Combine(packageRoot, "data.txt"), "new");
        Folder("staging/extract/BelreLia-v2/lib");
        File.WriteAllText(Path.Combine(packageRoot, "lib", "part.dll"), "dll");
        WriteApp(packageRoot);

        using var oldApp = Process.Start("sleep", "0.3");
        var (exitCode, _) = RunUpdater("--pid", oldApp.Id.ToString(), "--source", package, "--target", target, "--exe", "app.sh");

        Assert.Equal(0, exitCode);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "data.txt")));
        Assert.Equal("dll", File.ReadAllText(Path.Combine(target, "lib", "part.dll")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "settings.local")));
        Assert.True(WaitFor(() => File.Exists(Path.Combine(target, "restarted"))), "the app was not restarted from the target");
        Assert.False(Directory.Exists(staging));
    }

    [Fact]
    public void Bad_arguments_exit_with_2()
    {
        string existing = Folder("somewhere");

        Assert.Equal(2, RunUpdater().ExitCode);
        Assert.Equal(2, RunUpdater("--pid", "x", "--source", existing, "--target", existing).ExitCode);
        Assert.Equal(2, RunUpdater("--pid", "1", "--source", Path.Combine(_root, "missing"), "--target", existing).ExitCode);
    }

    [Fact]
    public void A_package_without_the_exe_exits_with_3_and_leaves_the_target_alone()
    {
        string target = Folder("app");
        File.WriteAllText(Path.Combine(target, "data.txt"), "old");
        string package = Folder("staging/extract");
        Folder("staging/extract/one");
        Folder("staging/extract/two");
        File.WriteAllText(Path.Combine(package, "two", "app.sh"), "");

        var (exitCode, log) = RunUpdater("--pid", Environment.ProcessId.ToString(), "--source", package, "--target", target, "--exe", "app.sh");

        Assert.Equal(3, exitCode);
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "data.txt")));
        Assert.Contains("package does not contain app.sh", log);
    }

    [Fact]
    public void An_app_still_running_after_the_wait_exits_with_4_and_copies_nothing()
    {
        string target = Folder("app");
        string package = Folder("staging/extract");
        WriteApp(package);
        File.WriteAllText(Path.Combine(package, "data.txt"), "new");

        using var running = Process.Start("sleep", "30");
        try
        {
            var (exitCode, _) = RunUpdater("--pid", running.Id.ToString(), "--source", package, "--target", target, "--exe", "app.sh", "--wait", "1");

            Assert.Equal(4, exitCode);
            Assert.False(File.Exists(Path.Combine(target, "data.txt")));
            Assert.True(Directory.Exists(package));
        }
        finally
        {
            running.Kill();
        }
    }

    [Fact]
    public void CliOptions_reads_flags_without_case_and_falls_back_to_defaults()
    {
        var options = CliOptions.Parse(["--PID", "42", "--source", "a", "--pid", "7", "--wait", "-3", "--log"]);

        Assert.Equal(42, options.ProcessId);
        Assert.Equal("a", options.SourceDir);
        Assert.Equal(string.Empty, options.TargetDir);
        Assert.Equal("BelreLia.Desktop.exe", options.ExeName);
        Assert.Null(options.LogPath);
        Assert.Equal(TimeSpan.FromSeconds(60), options.WaitTimeout);
        Assert.Equal(TimeSpan.FromSeconds(2.5), CliOptions.Parse(["--wait", "2.5"]).WaitTimeout);
        Assert.False(options.IsValid);
    }

    private string Folder(string relative) => Directory.CreateDirectory(Path.Combine(_root, relative)).FullName;

    /// <summary>
    /// A stand-in for the desktop exe: it marks its start in the folder it runs in.
    /// </summary>
    private static void WriteApp(string folder)
    {
        string app = Path.Combine(folder, "app.sh");
        File.WriteAllText(app, "#!/bin/sh\ntouch restarted\n");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private (int ExitCode, string Log) RunUpdater(params string[] args)
    {
        string log = Path.Combine(_root, "updater.log");
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { typeof(CliOptions).Assembly.Location } };
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        start.ArgumentList.Add("--log");
        start.ArgumentList.Add(log);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return (process.ExitCode, File.Exists(log) ? File.ReadAllText(log) : string.Empty);
    }

    private static bool WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
        {
            Thread.Sleep(50);
        }

        return condition();
    }
}
