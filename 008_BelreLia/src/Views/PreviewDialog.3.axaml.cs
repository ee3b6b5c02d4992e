using Avalonia.Controls;

namespace BelreLia.Views;

public partial class PreviewDialog : UserControl
{
}
