// Stand-in for Volo.Abp.Http.Client (not served here): the dynamic proxy of a remote service interface
// and the JSON form its calls use. A call goes as POST {BaseUrl}api/rpc/{interface full name}/{method}
// with a JSON object of the arguments by parameter name; the stand-in server shares RemoteServiceJson.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Content;
using Volo.Abp.Http;
using Volo.Abp.Http.Client.Authentication;

namespace Volo.Abp.Http.Client
{
    /// <summary>The serializer options both ends of a proxy call use.</summary>
    public static class RemoteServiceJson
    {
        public static JsonSerializerOptions Options { get; } = CreateOptions();

        private static JsonSerializerOptions CreateOptions()
        {
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            options.Converters.Add(new RemoteStreamContentJsonConverter());
            options.MakeReadOnly(populateMissingResolver: true);
            return options;
        }
    }

    /// <summary>IRemoteStreamContent as <c>{"fileName": .., "contentType": .., "base64": ..}</c>.</summary>
    public class RemoteStreamContentJsonConverter : JsonConverter<IRemoteStreamContent>
    {
        // Also taken for RemoteStreamContent, the class callers construct.
        public override bool CanConvert(Type typeToConvert) => typeof(IRemoteStreamContent).IsAssignableFrom(typeToConvert);

        public override IRemoteStreamContent? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            string? fileName = null, contentType = null;
            byte[] bytes = [];
            using (var document = JsonDocument.ParseValue(ref reader))
            {
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (property.Value.ValueKind == JsonValueKind.Null)
                    {
                        continue;
                    }

                    if (property.Name.Equals("fileName", StringComparison.OrdinalIgnoreCase))
                    {
                        fileName = property.Value.GetString();
                    }
                    else if (property.Name.Equals("contentType", StringComparison.OrdinalIgnoreCase))
                    {
                        contentType = property.Value.GetString();
                    }
                    else if (property.Name.Equals("base64", StringComparison.OrdinalIgnoreCase))
                    {
                        bytes = property.Value.GetBytesFromBase64();
                    }
                }
            }

            return new RemoteStreamContent(new MemoryStream(bytes, writable: false), fileName, contentType, bytes.Length);
        }

        public override void Write(Utf8JsonWriter writer, IRemoteStreamContent value, JsonSerializerOptions options)
        {
            using var buffer = new MemoryStream();
            value.GetStream().CopyTo(buffer);
            writer.WriteStartObject();
            writer.WriteString("fileName", value.FileName);
            writer.WriteString("contentType", value.ContentType);
            writer.WriteBase64String("base64", buffer.GetBuffer().AsSpan(0, (int)buffer.Length));
            writer.WriteEndObject();
        }
    }

    /// <summary>Implements a remote service interface by sending each call over HTTP.</summary>
    public class HttpClientProxy : DispatchProxy
    {
        private static readonly HttpMessageHandler SharedHandler = new SocketsHttpHandler();

        private static readonly MethodInfo CallWithResultMethod =
            typeof(HttpClientProxy).GetMethod(nameof(CallWithResultAsync), BindingFlags.NonPublic | BindingFlags.Instance)!;

        private static readonly ConcurrentDictionary<Type, MethodInfo> CallWithResultMethods = new();

        private Type _serviceType = null!;
        private string _remoteServiceName = null!;
        private IServiceProvider _services = null!;
        private HttpClient? _client;

        public static object Create(Type serviceType, string remoteServiceName, IServiceProvider services)
        {
            var proxy = (HttpClientProxy)DispatchProxy.Create(serviceType, typeof(HttpClientProxy));
            proxy._serviceType = serviceType;
            proxy._remoteServiceName = remoteServiceName;
            proxy._services = services;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            ArgumentNullException.ThrowIfNull(targetMethod);
            args ??= [];
            var returnType = targetMethod.ReturnType;
            if (returnType == typeof(Task))
            {
                return CallAsync(targetMethod, args);
            }

            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var call = CallWithResultMethods.GetOrAdd(returnType.GetGenericArguments()[0], t => CallWithResultMethod.MakeGenericMethod(t));
                return call.Invoke(this, [targetMethod, args]);
            }

            throw new NotSupportedException($"{_serviceType.FullName}.{targetMethod.Name}: only Task and Task<T> methods can be called remotely.");
        }

        private async Task CallAsync(MethodInfo method, object?[] args)
        {
            using var response = await SendAsync(method, args);
        }

        private async Task<T> CallWithResultAsync<T>(MethodInfo method, object?[] args)
        {
            using var response = await SendAsync(method, args);
            var body = await response.Content.ReadAsByteArrayAsync();
            return body.Length == 0 ? default! : JsonSerializer.Deserialize<T>(body, RemoteServiceJson.Options)!;
        }

        private async Task<HttpResponseMessage> SendAsync(MethodInfo method, object?[] args)
        {
            var remoteServices = _services.GetRequiredService<IOptions<AbpRemoteServiceOptions>>().Value.RemoteServices;
            var remoteService = remoteServices.GetConfigurationOrDefaultOrNull(_remoteServiceName);
            if (string.IsNullOrWhiteSpace(remoteService?.BaseUrl))
            {
                throw new AbpException($"No BaseUrl is configured for remote service '{_remoteServiceName}' (RemoteServices:{_remoteServiceName}:BaseUrl).");
            }

            var client = GetClient();
            string url = remoteService.BaseUrl.TrimEnd('/') + $"/api/rpc/{_serviceType.FullName}/{method.Name}";
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new ByteArrayContent(SerializeArguments(method, args, out var cancellationToken));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            if (!string.IsNullOrEmpty(CultureInfo.CurrentUICulture.Name))
            {
                request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(CultureInfo.CurrentUICulture.Name));
            }

            var context = new RemoteServiceHttpClientAuthenticateContext(client, request, remoteService, _remoteServiceName);
            foreach (var authenticator in _services.GetServices<IRemoteServiceHttpClientAuthenticator>())
            {
                await authenticator.Authenticate(context);
            }

            var response = await client.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                using (response)
                {
                    throw new AbpRemoteCallException(await ReadErrorAsync(response), response.StatusCode);
                }
            }

            return response;
        }

        private HttpClient GetClient()
        {
            if (_client == null)
            {
                var client = new HttpClient(SharedHandler, disposeHandler: false);
                var options = _services.GetRequiredService<IOptions<AbpHttpClientBuilderOptions>>().Value;
                foreach (var action in options.ProxyClientActions)
                {
                    action(_remoteServiceName, _services, client);
                }

                _client = client;
            }

            return _client;
        }

        private static byte[] SerializeArguments(MethodInfo method, object?[] args, out CancellationToken cancellationToken)
        {
            cancellationToken = default;
            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                var parameters = method.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType == typeof(CancellationToken))
                    {
                        cancellationToken = args[i] is CancellationToken token ? token : default;
                        continue;
                    }

                    writer.WritePropertyName(parameters[i].Name!);
                    JsonSerializer.Serialize(writer, args[i], parameters[i].ParameterType, RemoteServiceJson.Options);
                }

                writer.WriteEndObject();
            }

            return buffer.ToArray();
        }

        private static async Task<RemoteServiceErrorInfo> ReadErrorAsync(HttpResponseMessage response)
        {
            string fallback = $"Remote service call failed: {(int)response.StatusCode} {response.ReasonPhrase ?? response.StatusCode.ToString()}.";
            try
            {
                var body = await response.Content.ReadAsByteArrayAsync();
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("error", out var error)
                    && error.ValueKind == JsonValueKind.Object)
                {
                    var info = error.Deserialize<RemoteServiceErrorInfo>(RemoteServiceJson.Options)!;
                    info.Message ??= fallback;
                    return info;
                }
            }
            catch (JsonException)
            {
            }

            return new RemoteServiceErrorInfo { Message = fallback };
        }
    }
}
