using BelreLia.Abp.Localization;
using BelreLia.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace BelreLia.Views;

// Thin chrome: supplies the frame and hands the host a content presenter to
// mount its own words and buttons into.
public partial class ComplianceDialog : UserControl
{
    private readonly TaskCompletionSource _closed = new();

    public ComplianceDialog()
    {
        InitializeComponent();
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS()) Classes.Add("mobile");
    }

    /// <summary>Mounts the host-supplied words and buttons into the frame.</summary>
    public void SetContent(Control content) => BodyHost.Content = content;

    /// <summary>Shows the frame and returns once it closes, whichever way.</summary>
    public Task ShowAsync(TopLevel? host)
    {
        // With no host, nothing is shown and callers continue immediately.
        if (host is null) return Task.CompletedTask;
        // The continuation runs however the overlay ends (completed, faulted or cancelled), so
        // callers awaiting the close are always released. The default scheduler means it does not
        // wait for the UI thread.
        _ = DialogHost.ShowOverlayAsync(host, this,
            Loc.T("Preview:ComplianceCheck"),
            true, false, true, true,
            820, 560, true, true, false,
            8, new Thickness(32)).ContinueWith(_ => _closed.TrySetResult(),
            TaskScheduler.Default);
        return _closed.Task;
    }
}
