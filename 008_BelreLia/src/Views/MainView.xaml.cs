/*
 * Holds one shared template that builds a new Canvas with clipping turned off each time it runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Reactive;
using BelreLia.ViewModels;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    private static readonly FuncTemplate<Panel?> ItemsCanvasPanelTemplate = new(() =>
    {
        var canvas = new Canvas();
        // At template priority, a local value set later can still override this.
        canvas.SetValue(ClipToBoundsProperty, false, BindingPriority.Template);
        return canvas;
    });
}
