using Avalonia.Controls;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
}
