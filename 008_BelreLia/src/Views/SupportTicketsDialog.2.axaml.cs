using Avalonia.Controls;
using BelreLia.Controls;

namespace BelreLia.Views
{
    public partial class SupportTicketsDialog : UserControl, IOverlayPageEnter
    {
    }
}
