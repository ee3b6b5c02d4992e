// Stand-in for Volo.Abp.Http.Client (+ Volo.Abp.RemoteServices, Volo.Abp.ExceptionHandling) (not served
// here): the module, remote service options, the authenticator hook, the remote call exception and the
// registration of HTTP client proxies (the proxy itself is in HttpClientProxy.cs).
using System.Net;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.Http;
using Volo.Abp.Http.Client;
using Volo.Abp.Http.Client.Authentication;
using Volo.Abp.Modularity;

namespace Volo.Abp.Http.Client
{
    public class AbpHttpClientModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // "RemoteServices:<name>:<key>" of the configuration fills the options, as the real module does.
            var configuration = context.Services.GetConfiguration();
            context.Services.Configure<AbpRemoteServiceOptions>(options =>
            {
                foreach (var service in configuration.GetSection("RemoteServices").GetChildren())
                {
                    if (!options.RemoteServices.TryGetValue(service.Key, out var remoteService))
                    {
                        options.RemoteServices[service.Key] = remoteService = new RemoteServiceConfiguration();
                    }

                    foreach (var setting in service.GetChildren())
                    {
                        remoteService[setting.Key] = setting.Value;
                    }
                }
            });

            // A default that sends no credentials; an app replaces it with [Dependency(ReplaceServices = true)].
            context.Services.TryAddTransient<IRemoteServiceHttpClientAuthenticator, NullRemoteServiceHttpClientAuthenticator>();
        }
    }

    public class AbpRemoteServiceOptions
    {
        public RemoteServiceConfigurationDictionary RemoteServices { get; set; } = new();
    }

    public class RemoteServiceConfigurationDictionary : Dictionary<string, RemoteServiceConfiguration>
    {
        public const string DefaultName = "Default";

        public RemoteServiceConfigurationDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public RemoteServiceConfiguration Default
        {
            get => this.GetValueOrDefault(DefaultName)!;
            set => this[DefaultName] = value;
        }

        /// <summary>The named configuration if it has a BaseUrl, else the Default one (null if neither).</summary>
        public RemoteServiceConfiguration? GetConfigurationOrDefaultOrNull(string name) =>
            TryGetValue(name, out var named) && !string.IsNullOrWhiteSpace(named.BaseUrl)
                ? named
                : this.GetValueOrDefault(DefaultName);
    }

    public class RemoteServiceConfiguration : Dictionary<string, string?>
    {
        public RemoteServiceConfiguration() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public RemoteServiceConfiguration(string baseUrl) : this()
        {
            BaseUrl = baseUrl;
        }

        public string? BaseUrl
        {
            get => this.GetValueOrDefault(nameof(BaseUrl));
            set => this[nameof(BaseUrl)] = value;
        }
    }

    public class AbpHttpClientBuilderOptions
    {
        /// <summary>Applied to the HttpClient of every proxy: (remote service name, services, client).</summary>
        public List<Action<string, IServiceProvider, HttpClient>> ProxyClientActions { get; } = [];
    }

    /// <summary>A remote service answered with a failure status.</summary>
    public class AbpRemoteCallException : AbpException, IHasErrorCode, IHasErrorDetails, IHasHttpStatusCode
    {
        public AbpRemoteCallException(RemoteServiceErrorInfo error, HttpStatusCode httpStatusCode)
            : base(error.Message)
        {
            // ABP's exception copies each entry of error.Data into the exception's Data; this stub
            // doesn't, so callers can read those entries only from Error.Data.
            Error = error;
            HttpStatusCode = httpStatusCode;
        }

        public RemoteServiceErrorInfo Error { get; set; }

        public HttpStatusCode HttpStatusCode { get; set; }

        public string? Code => Error.Code;

        public string? Details => Error.Details;

        int IHasHttpStatusCode.HttpStatusCode => (int)HttpStatusCode;
    }
}

namespace Volo.Abp.Http
{
    /// <summary>The "error" object of a failure reply.</summary>
    public class RemoteServiceErrorInfo
    {
        public string? Code { get; set; }

        public string? Message { get; set; }

        public string? Details { get; set; }

        public Dictionary<string, object?>? Data { get; set; }
    }
}

namespace Volo.Abp.Http.Client.Authentication
{
    public interface IRemoteServiceHttpClientAuthenticator
    {
        Task Authenticate(RemoteServiceHttpClientAuthenticateContext context);
    }

    public class RemoteServiceHttpClientAuthenticateContext(
        HttpClient client,
        HttpRequestMessage request,
        RemoteServiceConfiguration remoteService,
        string remoteServiceName)
    {
        public HttpClient Client { get; } = client;

        public HttpRequestMessage Request { get; } = request;

        public RemoteServiceConfiguration RemoteService { get; } = remoteService;

        public string RemoteServiceName { get; } = remoteServiceName;
    }

    public class NullRemoteServiceHttpClientAuthenticator : IRemoteServiceHttpClientAuthenticator
    {
        public Task Authenticate(RemoteServiceHttpClientAuthenticateContext context) => Task.CompletedTask;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionHttpClientProxyExtensions
    {
        /// <summary>
        /// Registers a proxy for every public interface of the assembly that derives from IRemoteService.
        /// An interface that already has a registration is left as it is, so scanning an assembly twice
        /// is harmless. With asDefaultServices false nothing is registered (no caller asks for that).
        /// </summary>
        public static IServiceCollection AddHttpClientProxies(
            this IServiceCollection services,
            Assembly assembly,
            string remoteServiceConfigurationName = RemoteServiceConfigurationDictionary.DefaultName,
            bool asDefaultServices = true,
            ApplicationServiceTypes type = ApplicationServiceTypes.All)
        {
            foreach (var serviceType in assembly.GetExportedTypes().Where(t => IsProxyable(t, type)))
            {
                AddHttpClientProxy(services, serviceType, remoteServiceConfigurationName, asDefaultServices);
            }

            return services;
        }

        public static IServiceCollection AddHttpClientProxy<T>(
            this IServiceCollection services,
            string remoteServiceConfigurationName = RemoteServiceConfigurationDictionary.DefaultName,
            bool asDefaultService = true)
        {
            return AddHttpClientProxy(services, typeof(T), remoteServiceConfigurationName, asDefaultService);
        }

        private static IServiceCollection AddHttpClientProxy(
            IServiceCollection services, Type serviceType, string remoteServiceConfigurationName, bool asDefaultService)
        {
            if (asDefaultService && services.All(d => d.ServiceType != serviceType))
            {
                services.AddTransient(serviceType, provider => HttpClientProxy.Create(serviceType, remoteServiceConfigurationName, provider));
            }

            return services;
        }

        private static bool IsProxyable(Type type, ApplicationServiceTypes serviceTypes)
        {
            if (!type.IsInterface || type.IsGenericTypeDefinition || !typeof(IRemoteService).IsAssignableFrom(type)
                || RemoteServiceAttribute.IsExplicitlyDisabledFor(type))
            {
                return false;
            }

            // Marker interfaces (IApplicationService itself) have nothing to call.
            if (type.GetMethods().Length == 0 && type.GetInterfaces().All(i => i.GetMethods().Length == 0))
            {
                return false;
            }

            bool integration = IntegrationServiceAttribute.IsDefinedOrInherited(type);
            return serviceTypes switch
            {
                ApplicationServiceTypes.ApplicationServices => !integration,
                ApplicationServiceTypes.IntegrationServices => integration,
                _ => true
            };
        }
    }
}
