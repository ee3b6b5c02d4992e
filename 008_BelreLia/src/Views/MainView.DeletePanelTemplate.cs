namespace BelreLia.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

public partial class MainView : UserControl
{
    private partial class XamlClosure_7
    {
        public static object Build_30(IServiceProvider? serviceProvider)
        {
            var canvas = new Canvas();
            // Children may draw past the edges; template priority lets local values override this.
            canvas.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
            return canvas;
        }
    }
}
