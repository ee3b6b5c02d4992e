using Avalonia.Controls;

namespace BelreLia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Title, sizes, icon and background come from MainWindow.axaml loaded here; App puts the
    /// content shell (AppShell) into the window.
    /// </summary>
    public MainWindow() => InitializeComponent();
}
