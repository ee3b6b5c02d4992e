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
        // Template priority lets styles or local values override this; with clipping off, items
        // placed beyond the canvas bounds stay visible.
        canvas.SetValue(ClipToBoundsProperty, false, BindingPriority.Template);
        return canvas;
    });

    public MainView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            // If ShellViewModel is already available, wire immediately; else wait for Loaded
            TryWireViewModel();
        };
        Loaded += (_, _) => TryWireViewModel();
    }

    private void TryWireViewModel()
    {
        if (DataContext is ShellViewModel vm)
        {
            vm.AttachCanvas(CanvasHost);
            return;
        }
        // VM may not be set yet at Loaded; set timer-free bind once it arrives
        this.GetObservable(DataContextProperty).Subscribe(v =>
        {
            // Only a ShellViewModel gets the canvas; any other data context is ignored.
            if (v is ShellViewModel svm) svm.AttachCanvas(CanvasHost);
        });
    }
}
