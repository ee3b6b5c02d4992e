/*
 * Holds a single process-wide IServiceProvider that the host assigns and UI code then reads, with
 * every read and write of the field under one lock.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BelreLia.Hosting;

/// <summary>
/// Avalonia 侧简化静态服务定位器
/// </summary>
public static class ServiceLocator
{
    private static readonly object _lock = new();
    private static IServiceProvider? _services;

    public static IServiceProvider Services
    {
        get
        {
            lock (_lock)
            {
                // Reading before the host assigns a provider throws instead of returning null.
                return _services
                    ?? throw new InvalidOperationException(
                        "ServiceLocator.Services 未设置。请在 host 的 Program.cs 中赋值。");
            }
        }
        set
        {
            lock (_lock)
            {
                _services = value;
            }
        }
    }

    /// <summary>
    /// Goes through Services, so it throws when no provider is set, as GetService does too.
    /// </summary>
    public static T GetRequiredService<T>() where T : notnull
        => Services.GetRequiredService<T>();

    public static T? GetService<T>() where T : class
        => Services.GetService<T>();

    /// <summary>安全访问：未设置时返回 null 而非抛异常（供表现层宿主探测）</summary>
    public static T? TryGetService<T>() where T : class
    {
        lock (_lock)
        {
            // Resolution also runs inside the lock, and an unset provider yields null.
            return _services?.GetService<T>();
        }
    }
}
