using BelreLia.Controls;
using BelreLia.Core.AppUpdate;
using BelreLia.Hosting;
using BelreLia.Services.Http;
using Avalonia;

namespace BelreLia.Views;

/// <summary>
/// Silent update check. The version lookup runs first; only when there is a
/// notice to show does this wait for the shell's visual host and open the
/// update dialog on it.
///
/// Everything here swallows exceptions wholesale: a failed update check must
/// never crash or nag the user. A check that can't reach the server simply
/// shows nothing - the next launch retries.
/// </summary>
public static class AppUpdateGate
{
    private static bool _started;

    /// <summary>
    /// How long to wait for the app's own window to appear before giving up
    /// silently. This is deliberately an upper bound, not a fixed pause: when
    /// the window is already up we move on immediately.
    /// </summary>
    private static readonly TimeSpan HostWaitTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan HostPollInterval = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Runs the check once per session; the guard stops a second call from
    /// prompting again.
    /// </summary>
    public static async Task RunAsync()
    {
        if (_started) return;
        // The flag is set before any await, so a second call made while the first check is still
        // running returns at once. A failed check also counts, and is not retried this session.
        _started = true;

        try
        {
            var client = ServiceLocator.TryGetService<ApiClient>();
            var provider = ServiceLocator.TryGetService<IAppVersionProvider>();
            // If either service is not registered, the check is skipped silently.
            if (client == null || provider == null) return;

            var checker = new AppUpdateChecker(client, provider);
            var notice = await checker.CheckAsync();
            // With no notice, the window wait is skipped entirely.
            if (notice == null) return;

            // Give the UI a short, bounded moment to actually have the app's
            // host in the tree before showing the dialog on it.
            var host = await WaitForVisibleShellAsync();
            if (host == null) return;

            await AppUpdateDialog.ShowAsync(host, notice);
        }
        catch
        {
            // Swallow everything: an update check is best-effort by design.
        }
    }

    /// <summary>
    /// Polls briefly for the shell's own visual host to become findable: there
    /// has to be a shell, and <c>DialogHost.Resolve</c> has to find a host for
    /// it. Returns null if nothing's ready within the bound, rather than
    /// hanging.
    /// </summary>
    private static async Task<Visual?> WaitForVisibleShellAsync()
    {
        var deadline = DateTime.UtcNow + HostWaitTimeout;
        while (true)
        {
            var shell = App.LiveShell;
            if (shell != null)
            {
                // Only proceed once a visual host can genuinely be located.
                var candidate = DialogHost.Resolve(shell);
                // The shell itself is returned, not the candidate. The probe only proves that a
                // host can be found.
                if (candidate != null) return shell;
            }
            // The deadline is tested after the probe, so a shell that becomes ready on the last
            // poll still counts. At 10 s and 120 ms this is roughly 84 probes at most.
            if (DateTime.UtcNow >= deadline) return null;
            await Task.Delay(HostPollInterval);
        }
    }
}
