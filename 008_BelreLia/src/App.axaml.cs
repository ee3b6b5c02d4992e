using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using BelreLia.Hosting;
using BelreLia.Services.Auth;
using BelreLia.Views;

namespace BelreLia;

/// <summary>
/// 应用：主题与全局样式 / 资源（App.axaml），主窗口里放内容壳（登录页 ⇄ 设计器），
/// 登录状态变化时切换页面，窗口出来后做一次静默更新检查。静默代理模式没有窗口，这里什么也不做。
/// </summary>
public partial class App : Application
{
    /// <summary>当前的内容壳；更新检查等着它出现再弹对话框。</summary>
    public static Visual? LiveShell { get; private set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = CreateMainWindow(ServiceLocator.GetRequiredService<IAuthService>());
            _ = AppUpdateGate.RunAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>主窗口：内容壳按当前登录状态打开登录页或设计器，之后跟随登录状态切换。</summary>
    public static MainWindow CreateMainWindow(IAuthService auth)
    {
        var shell = new AppShell(auth.IsLoggedIn);
        LiveShell = shell;
        auth.IsLoggedInChanged += (_, _) => Dispatcher.UIThread.Post(() => shell.SwitchTo(auth.IsLoggedIn));
        return new MainWindow { Content = shell };
    }
}
