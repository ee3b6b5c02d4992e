using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        // Loads MainView.axaml, whose event handlers must exist on this class.
        InitializeComponent();
    }
}
