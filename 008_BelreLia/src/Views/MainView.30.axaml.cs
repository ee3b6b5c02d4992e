using Avalonia.Controls;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Loads MainView.axaml; without this call the control has no content or named elements.
    /// </summary>
    public MainView() => InitializeComponent();
}
