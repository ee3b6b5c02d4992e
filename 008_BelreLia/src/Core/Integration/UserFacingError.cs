using System.Net.Http;
using Volo.Abp;
using Volo.Abp.Http.Client;

namespace BelreLia.Core.Integration;

/// <summary>
/// 把异常转成给用户看的一句话：服务端的业务错误取服务端给的消息，连不上、超时各有说法。
/// </summary>
public static class UserFacingError
{
    /// <summary>
    /// fallback is used when the exception carries no message of its own.
    /// </summary>
    public static string Describe(Exception ex, string? fallback = null)
    {
        var message = ex switch
        {
            AbpRemoteCallException remote => remote.Error?.Message ?? remote.Message,
            BusinessException business => business.Message,
            HttpRequestException => "无法连接服务器：" + ex.Message,
            TaskCanceledException or TimeoutException => "请求超时，请稍后重试。",
            _ => ex.Message,
        };
        return string.IsNullOrWhiteSpace(message) ? fallback ?? ex.GetType().Name : message;
    }
}
