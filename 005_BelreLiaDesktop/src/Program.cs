/*
 * Startup entry point. It parses the launch arguments, installs the process-wide print service and
 * printer transport, builds the ABP host with the desktop service registrations, and publishes the
 * host's service provider through ServiceLocator before any service lookup. It then takes one of
 * two paths. In agent mode it runs the print agent without a window and shuts the host down.
 * Otherwise it restores or attempts login, loads UI translations, runs the Avalonia desktop
 * lifetime on a dedicated STA thread, and shuts the host down once that lifetime returns. Login
 * and localization failures are swallowed so the window still opens.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using BelreLia.Core.AppUpdate;
using BelreLia.Abp;
using BelreLia.Abp.Localization;
using BelreLia.Configuration;
using BelreLia.Core.Integration;
using BelreLia.Core.Printing;
using BelreLia.Desktop.Services.Auth;
using BelreLia.Desktop.Services.Printing;
using BelreLia.Desktop.Services.Update;
using BelreLia.Hosting;
using BelreLia.Services.Auth;
using BelreLia.Services.Hosting;
using BelreLia.Services.Sharing;
using Avalonia.Threading;
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

namespace BelreLia.Desktop;

internal sealed class Program
{
    // STAThread 保留：Avalonia 文件对话框与 Windows 本地打印基于 STA。
    [STAThread]
    public static async Task Main(string[] args)
    {
        // Both parsers fill static state, so they must run first; the agent branch below reads
        // DesignerAgentArgs.Enabled and RunAgentAsync reads DesignerAgentArgs.IsRunnable.
        DesignerLaunchArgs.Parse(args);
        // 静默打印代理模式（--agent）：见 DesignerAgentArgs。
        DesignerAgentArgs.Parse(args);

        // 标签打印是硬件操作，由 core 层的打印服务承担。
        PrintService.Current = new WindowsPrintService();

        // 打印传输层：注册桌面端串口实现与网口实现；组合传输把任务下发给能处理它的那一个。
        PrinterTransport.Current = new CompositePrinterTransport(
            new DesktopSerialPrinterTransport(),
            new NetworkPrinterTransport());

        // The callback adds the desktop-specific singletons to the host's container before the
        // host is built.
        var application = await DesignerAbpHost.BuildAsync(args, services =>
        {
            // 桌面端的登录交互。
            services.AddSingleton<ILoginPresenter, DesktopLoginPresenter>();
            // Token 仅保存在进程内存，不落盘。
            services.AddSingleton<ITokenStore, InMemoryTokenStore>();
            // Windows 端暂不做图片/PDF 分享；保留接口。
            services.AddSingleton<IOutputSharer, NullOutputSharer>();
            // This is registered as a ready instance rather than a type because it needs
            // constructor arguments: the platform tag and the assembly to read from.
            services.AddSingleton<IAppVersionProvider>(new AssemblyAppVersionProvider(
                "windows",
                typeof(Program).Assembly));
            services.AddSingleton<IAppUpdateInstaller, WindowsAppUpdateInstaller>();
        });

        // Every later ServiceLocator lookup, in both the agent path and the UI path, depends on
        // this assignment.
        ServiceLocator.Services = application.ServiceProvider;

        // 静默代理模式：进程亲自跑打印代理循环（不建窗口），领取并打印分配给本机打印机的任务。
        if (DesignerAgentArgs.Enabled)
        {
            // GetResult blocks the STA thread until the agent finishes; RunOnStaThread rethrows
            // any failure here, where only its message is logged, and the host is still shut down
            // afterward.
            try { RunOnStaThread(() => RunAgentAsync().GetAwaiter().GetResult()); }
            catch (Exception ex) { Console.WriteLine("[Agent] 运行异常：" + ex.Message); }
            await application.ShutdownAsync();
            return;
        }

        var auth = ServiceLocator.GetRequiredService<IAuthService>();

        // 有保存的 token 就静默恢复登录态；没登录交给画图页的登录入口处理。
        try
        {
            await auth.InitializeAsync();

            // 启动自动登录：即便没有本地 access_token，开关打开时也在启动时走一遍登录流程。
            var settings = ServiceLocator.TryGetService<AppSettings>();
            // TryGetService may return null, and the comparison with true treats a missing
            // settings object as auto-login switched off.
            if (!auth.IsLoggedIn && settings?.AutoLoginOnStartup == true)
            {
                await auth.LoginAsync();
            }
        }
        catch (Exception ex)
        {
            // 启动阶段的降级：无登录态启动仍让用户使用本地设计，由界面里的登录入口重试。
            Console.WriteLine("[Desktop] 启动自动登录失败，回退到界面里的重试入口：" + ex.Message);
        }

        // 登录态确定后再拉语言包，进入界面时文案即为远程翻译；拉取失败回落内置默认文本。
        try { await ServiceLocator.GetRequiredService<IUiLocalizer>().InitializeAsync(); }
        catch { /* 降级：保持内置默认文本 */ }
        // await 之后已不在入口线程上，界面放到专用 STA 线程运行并等待其结束。
        RunOnStaThread(() => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args));
        // This runs only after StartWithClassicDesktopLifetime returns, that is, when the desktop
        // lifetime has ended.
        await application.ShutdownAsync();
    }

    /// <summary>
    /// Runs the action on a new thread, asks for STA (TrySetApartmentState's result is ignored) and
    /// blocks the caller with Join. An exception from the action is stored and rethrown on the
    /// caller through ExceptionDispatchInfo, which keeps its original stack trace.
    /// </summary>
    private static void RunOnStaThread(Action action)
    {
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { action(); }
            catch (Exception ex) { error = ex; }
        });
        thread.TrySetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>静默打印代理：用 DesignerAgentArgs 的参数亲自跑代理循环（不建窗口），Ctrl+C 停止。</summary>
    private static Task RunAgentAsync()
    {
        // If the agent arguments are incomplete, usage text is printed and Avalonia is never set
        // up; Main still shuts the host down.
        if (!DesignerAgentArgs.IsRunnable)
        {
            Console.WriteLine("静默代理参数不完整（缺少 --api-key）。");
            Console.WriteLine("静默打印代理用法：\n  --agent                 进入静默代理模式（无界面）\n  --api-key <密钥>         客户接入密钥（ldp_…，必填）\n  --agent-name <名称>      代理标识（默认机器名）\n  --interval <秒>          轮询间隔（默认 5）\n  --max <条数>             单次最多领取（默认 10）\n  --printer <打印机名>      指定打印机（任务自带打印机时以任务为准）\n  --once                  只跑一轮就退出\n");
            return Task.CompletedTask;
        }

        // 让 Avalonia 初始化但不建窗口，再把代理循环挂到 UI 线程。
        BuildAvaloniaApp().SetupWithoutStarting();

        var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps Ctrl+C from ending the process, so the token stops the loop
        // instead and the method returns normally.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        // 代理跑在 UI 线程；结束后取消令牌，停止 UI 主循环使进程退出。
        Dispatcher.UIThread.Post(async () =>
        {
            // The finally block cancels the token whether the agent completes or throws, which is
            // what releases MainLoop below.
            try { await DesignerPrintAgent.RunAsync(cts.Token); }
            catch (Exception ex) { Console.WriteLine("[Agent] 运行异常：" + ex.Message); }
            finally { cts.Cancel(); }
        });
        // MainLoop pumps the dispatcher on this thread, which lets the posted async agent continue
        // across its awaits.
        Dispatcher.UIThread.MainLoop(cts.Token);   // 阻塞，直到取消令牌触发
        cts.Dispose();
        return Task.CompletedTask;
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
