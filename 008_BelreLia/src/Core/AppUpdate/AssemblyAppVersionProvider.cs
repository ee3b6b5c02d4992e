using System.Reflection;

namespace BelreLia.Core.AppUpdate;

/// <summary>
/// 从程序集读取当前版本：优先 InformationalVersion，其次程序集版本。
/// </summary>
public sealed class AssemblyAppVersionProvider : IAppVersionProvider
{
    public AssemblyAppVersionProvider(string platform, Assembly assembly)
    {
        Platform = platform;
        CurrentVersion = ReadVersion(assembly);
    }

    public string Platform { get; }

    public string CurrentVersion { get; }

    /// <summary>
    /// Build metadata after '+' (the SDK appends the commit id there) is dropped, so
    /// "1.4.2+3f9c0de" reads as "1.4.2". The assembly version is used with three parts, e.g.
    /// 1.4.2.0 becomes "1.4.2".
    /// </summary>
    private static string ReadVersion(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            return (plus >= 0 ? informational[..plus] : informational).Trim();
        }

        var version = assembly.GetName().Version;
        return version is null ? "0.0.0" : version.ToString(3);
    }
}
