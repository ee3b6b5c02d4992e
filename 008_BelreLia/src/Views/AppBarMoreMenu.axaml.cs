/*
 * A pop-up menu control that performs none of its actions itself: each private click handler
 * raises one matching parameterless event, and the host subscribes to decide what renew, tickets,
 * print jobs, downloads, settings, enterprise, fullscreen or logout actually do.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BelreLia.Views;

public partial class AppBarMoreMenu : UserControl
{
    public AppBarMoreMenu()
    {
        // InitializeComponent loads this control's Avalonia markup and must run before any child
        // element exists.
        InitializeComponent();
    }

    /// <summary>
    /// The events carry no data, so subscribers tell requests apart only by which event fired; the
    /// sender is always this menu.
    /// </summary>
    public event EventHandler? RenewRequested;

    public event EventHandler? TicketsRequested;

    public event EventHandler? PrintJobsRequested;

    public event EventHandler? IntegrationDownloadRequested;

    public event EventHandler? SettingsRequested;

    public event EventHandler? PrintPluginDownloadRequested;

    public event EventHandler? EnterpriseRequested;

    public event EventHandler? FullscreenRequested;

    public event EventHandler? LogoutRequested;

    private void OnRenewClick(object? sender, RoutedEventArgs e)
    {
        // The null-conditional invoke makes a click with no subscriber do nothing instead of
        // throwing a NullReferenceException.
        RenewRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnTicketsClick(object? sender, RoutedEventArgs e)
    {
        TicketsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnPrintJobsClick(object? sender, RoutedEventArgs e)
    {
        PrintJobsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnIntegrationDownloadClick(object? sender, RoutedEventArgs e)
    {
        IntegrationDownloadRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        SettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnPrintPluginDownloadClick(object? sender, RoutedEventArgs e)
    {
        PrintPluginDownloadRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnEnterpriseClick(object? sender, RoutedEventArgs e)
    {
        EnterpriseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnFullscreenClick(object? sender, RoutedEventArgs e)
    {
        FullscreenRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnLogoutClick(object? sender, RoutedEventArgs e)
    {
        // Like the other handlers, this only reports the request, and any session teardown is left
        // to the subscriber.
        LogoutRequested?.Invoke(this, EventArgs.Empty);
    }
}
