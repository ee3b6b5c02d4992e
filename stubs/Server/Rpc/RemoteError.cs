// Stand-in for ABP's exception-to-HTTP mapping on the backend: failures of a remote call go out as
// 4xx/5xx with the header "_AbpErrorFormat: true" and {"error":{"code","message","details","data"}}.
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Volo.Abp;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.Http.Client;

namespace BelreLia.StandIn.Server.Rpc;

/// <summary>A failure with its own status: 400 invalid input, 401 not signed in, 404 not found.</summary>
public sealed class RemoteError(int status, string? code, string message, IReadOnlyList<ValidationResult>? validationErrors = null)
    : AbpException(message), IHasErrorCode, IHasHttpStatusCode
{
    public int HttpStatusCode { get; } = status;

    public string? Code { get; } = code;

    public IReadOnlyList<ValidationResult>? ValidationErrors { get; } = validationErrors;

    public static RemoteError Unauthorized() => new(401, "Unauthorized", "The call needs a signed-in user (Authorization: Bearer <token>).");

    public static RemoteError NotFound(string code, string message) => new(404, code, message);

    public static RemoteError Invalid(string message, params string[] members) =>
        new(400, null, message, [new ValidationResult(message, members)]);

    /// <summary>
    /// Status by the exception: its own IHasHttpStatusCode, else 501 for NotSupportedException,
    /// 403 for business and user-friendly exceptions, 400 for unreadable arguments, 500 otherwise.
    /// </summary>
    public static async Task WriteAsync(HttpContext http, Exception ex)
    {
        int status = ex switch
        {
            IHasHttpStatusCode withStatus => withStatus.HttpStatusCode,
            NotSupportedException => 501,
            IBusinessException or IUserFriendlyException => 403,
            JsonException => 400,
            _ => 500,
        };

        var data = new Dictionary<string, object?>();
        foreach (System.Collections.DictionaryEntry entry in ex.Data)
        {
            data[entry.Key.ToString()!] = entry.Value;
        }

        var error = new Dictionary<string, object?>
        {
            ["code"] = (ex as IHasErrorCode)?.Code,
            ["message"] = ex.Message,
            ["details"] = (ex as IHasErrorDetails)?.Details,
            ["data"] = data,
        };
        if (ex is RemoteError { ValidationErrors: { } errors })
        {
            error["validationErrors"] = errors.Select(e => new { message = e.ErrorMessage, members = e.MemberNames }).ToList();
        }

        if (status >= 500 && ex is not NotSupportedException)
        {
            http.RequestServices.GetRequiredService<ILogger<RemoteError>>().LogError(ex, "Remote call failed");
        }

        http.Response.StatusCode = status;
        http.Response.Headers["_AbpErrorFormat"] = "true";
        await http.Response.WriteAsJsonAsync(new Dictionary<string, object> { ["error"] = error }, RemoteServiceJson.Options);
    }
}
