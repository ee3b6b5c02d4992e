using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using BelreLia.Abp.Localization;
using Avalonia.Input;

namespace BelreLia.Views
{
    public partial class MainView : UserControl
    {
    }
}
