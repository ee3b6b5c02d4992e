/*
 * Hosts the login screen, creating its own view model and starting a silent sign-in once the
 * control is attached.
 */
using Avalonia.Controls;
using BelreLia.Abp.Localization;

namespace BelreLia.Views
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
            DataContext = new LoginViewModel();
            // 仅在控件真正挂载后才尝试静默登录
            AttachedToVisualTree += (_, _) => (DataContext as LoginViewModel)?.TryAutoLogin();
        }
    }
}
