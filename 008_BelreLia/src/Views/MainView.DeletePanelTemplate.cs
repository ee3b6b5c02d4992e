/*
 * Builds an empty canvas with clipping off, so children can draw beyond its bounds.
 */
namespace BelreLia.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

public partial class MainView : UserControl
{
    private partial class CanvasItemTemplates
    {
        public static object BuildDeleteOverlayPanel(IServiceProvider? serviceProvider)
        {
            var canvas = new Canvas();
            // Template priority lets a local value set later on this canvas still override the
            // clipping setting.
            canvas.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
            return canvas;
        }
    }
}
