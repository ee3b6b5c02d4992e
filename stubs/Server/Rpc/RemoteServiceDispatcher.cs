// Stand-in for the backend's HTTP API: POST /api/rpc/{interface full name}/{method name} with a JSON
// object of the arguments by parameter name, answered with the JSON result (null for Task). This is
// the convention of the app's HTTP proxy stand-in (stubs/Abp/HttpClientProxy.cs), whose JSON options
// (RemoteServiceJson.Options) both ends share.
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json;
using BelreLia.StandIn.Server.Identity;
using BelreLia.StandIn.Server.Services.Labeling;
using Membership.Entitlements;
using Volo.Abp.Http.Client;

namespace BelreLia.StandIn.Server.Rpc;

public static class RemoteServiceDispatcher
{
    public static IServiceCollection AddRemoteServiceDispatcher(this IServiceCollection services) =>
        services.AddSingleton<CurrentCall>().AddSingleton<RemoteServiceRegistry>();

    public static void MapRemoteServices(this WebApplication app) =>
        app.MapPost("/api/rpc/{service}/{method}", DispatchAsync);

    private static async Task DispatchAsync(HttpContext http, string service, string method)
    {
        try
        {
            var target = http.RequestServices.GetRequiredService<RemoteServiceRegistry>().Find(service)
                         ?? throw RemoteError.NotFound("RemoteServiceNotFound", $"No remote service '{service}' is served here.");

            using var body = await ReadBodyAsync(http);
            var sent = body.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
            var methodInfo = target.FindMethod(method, sent.Keys)
                             ?? throw RemoteError.NotFound("RemoteMethodNotFound",
                                 $"{service} has no method '{method}' taking ({string.Join(", ", sent.Keys)}).");

            var caller = ResolveCaller(http);
            if (!target.AllowsAnonymous && caller.User == null)
            {
                throw RemoteError.Unauthorized();
            }

            // Calls with the agent key and the print job services need the level of
            // EntitlementKeys.CustomerApiKeys (3, the level from which the app shows the print job hall).
            if (caller.User is { } user && (http.Request.Headers.ContainsKey(AgentApiKey.Header) || target.Instance is PrintJobAppService or PrintJobAgentAppService))
            {
                await http.RequestServices.GetRequiredService<IMemberEntitlementGuard>().EnsureAsync(EntitlementKeys.CustomerApiKeys, user.Id);
            }

            var arguments = BindArguments(methodInfo, sent, http.RequestAborted);
            http.RequestServices.GetRequiredService<CurrentCall>().Set(caller);
            var result = await InvokeAsync(target.Instance, methodInfo, arguments);

            http.Response.StatusCode = 200;
            http.Response.ContentType = "application/json; charset=utf-8";
            var resultType = methodInfo.ReturnType.IsGenericType ? methodInfo.ReturnType.GetGenericArguments()[0] : typeof(object);
            await JsonSerializer.SerializeAsync(http.Response.Body, result, resultType, RemoteServiceJson.Options, http.RequestAborted);
        }
        catch (NotSupportedException ex) when (!http.Response.HasStarted)
        {
            await RemoteError.WriteAsync(http, new NotSupportedException($"{service}.{method} is not served by the stand-in server.", ex));
        }
        catch (Exception ex) when (!http.Response.HasStarted)
        {
            await RemoteError.WriteAsync(http, ex);
        }
    }

    /// <summary>
    /// The signed-in user from "Authorization: Bearer" (a token this server issued) or the agent
    /// key's user from "X-Api-Key", the X-Enterprise-Id and the Accept-Language of the call.
    /// </summary>
    private static Caller ResolveCaller(HttpContext http)
    {
        var user = IdentityEndpoints.BearerUser(
            http.Request, http.RequestServices.GetRequiredService<StandInUsers>(), http.RequestServices.GetRequiredService<TokenService>())
            ?? http.RequestServices.GetService<AgentApiKey>()?.UserOf(http.Request);

        Guid? enterpriseId = null;
        var enterpriseHeader = http.Request.Headers["X-Enterprise-Id"].ToString();
        if (!string.IsNullOrWhiteSpace(enterpriseHeader))
        {
            enterpriseId = Guid.TryParse(enterpriseHeader, out var id) ? id : throw RemoteError.Invalid("X-Enterprise-Id is not a GUID.", "X-Enterprise-Id");
        }

        var language = http.Request.GetTypedHeaders().AcceptLanguage.OrderByDescending(l => l.Quality ?? 1).FirstOrDefault()?.Value.ToString();
        return new Caller(user, enterpriseId, language);
    }

    private static async Task<JsonDocument> ReadBodyAsync(HttpContext http)
    {
        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer, http.RequestAborted);
        var document = JsonDocument.Parse(buffer.Length == 0 ? "{}"u8.ToArray() : buffer.ToArray());
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            document.Dispose();
            throw RemoteError.Invalid("The body must be a JSON object of the arguments by parameter name.");
        }

        return document;
    }

    /// <summary>Arguments by parameter name; a missing one takes its default. Inputs are validated.</summary>
    private static object?[] BindArguments(MethodInfo method, Dictionary<string, JsonElement> sent, CancellationToken aborted)
    {
        var parameters = method.GetParameters();
        var arguments = new object?[parameters.Length];
        var errors = new List<ValidationResult>();
        for (int i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            if (parameter.ParameterType == typeof(CancellationToken))
            {
                arguments[i] = aborted;
            }
            else if (sent.TryGetValue(parameter.Name!, out var value))
            {
                arguments[i] = value.Deserialize(parameter.ParameterType, RemoteServiceJson.Options);
            }
            else
            {
                arguments[i] = parameter.HasDefaultValue ? parameter.DefaultValue
                    : parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
            }

            if (arguments[i] is { } argument && parameter.ParameterType.IsClass && parameter.ParameterType != typeof(string))
            {
                Validator.TryValidateObject(argument, new ValidationContext(argument), errors, validateAllProperties: true);
            }
        }

        if (errors.Count > 0)
        {
            throw new RemoteError(400, null, "Your request is not valid: " + string.Join(" ", errors.Select(e => e.ErrorMessage)), errors);
        }

        return arguments;
    }

    private static async Task<object?> InvokeAsync(object instance, MethodInfo method, object?[] arguments)
    {
        object? returned;
        try
        {
            returned = method.Invoke(instance, arguments);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerException);
            throw;
        }

        if (returned is not Task task)
        {
            return returned;
        }

        await task;
        return method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result")!.GetValue(task) : null;
    }
}
