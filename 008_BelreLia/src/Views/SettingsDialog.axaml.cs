/*
 * Relays three click handlers to public events so a hosting view can open label, printer or
 * language settings; the control keeps no state of its own.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BelreLia.Views;

public partial class SettingsDialog : UserControl
{
    /// <summary>
    /// Each event is raised with this control as sender and EventArgs.Empty; with no subscriber, a
    /// click does nothing.
    /// </summary>
    public event EventHandler? LabelSettingsRequested;
    public event EventHandler? PrinterSettingsRequested;
    public event EventHandler? LanguageRequested;

    public SettingsDialog()
    {
        InitializeComponent();
    }

    private void OnLabelSettingsClick(object? sender, RoutedEventArgs e) =>
        LabelSettingsRequested?.Invoke(this, EventArgs.Empty);

    private void OnPrinterSettingsClick(object? sender, RoutedEventArgs e) =>
        PrinterSettingsRequested?.Invoke(this, EventArgs.Empty);

    private void OnLanguageClick(object? sender, RoutedEventArgs e) =>
        LanguageRequested?.Invoke(this, EventArgs.Empty);
}
