/*
 * Lets the platform inject an action that warms up the iOS keyboard. TryPrime runs it if present
 * and logs any exception instead of throwing.
 */
namespace BelreLia.Core.Integration;

/// <summary>
/// iOS 预热输入法桥。<see cref="Prime"/> 由平台侧赋值；未注入时为 no-op。
/// </summary>
public static class IosImeKeyboard
{
    public static Action? Prime { get; set; }

    /// <summary>已注入（Prime 非空）→ 可预热原生键盘。</summary>
    public static bool IsAvailable => Prime is not null;

    /// <summary>安全调用预热桥；异常转为日志吞掉。</summary>
    public static void TryPrime()
    {
        // Reading the property once means a later change to Prime cannot affect the null check.
        var prime = Prime;
        if (prime is null)
            return;
        try
        {
            prime();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[IosImeKeyboard] 预热软键盘失败：" + ex.Message);
        }
    }
}
