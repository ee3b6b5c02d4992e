using Avalonia.Controls;

namespace BelreLia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Title, sizes, icon, background and the hosted MainView all come from MainWindow.axaml loaded
    /// here.
    /// </summary>
    public MainWindow() => InitializeComponent();
}
