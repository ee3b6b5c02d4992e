/*
 * Builds and initializes the ABP application outside a generic host. Both entry points create a
 * ServiceCollection, register the configuration and auth services, and let the caller add
 * services. They then create the application from BelreLiaAbpModule under Autofac, build the
 * provider from the factory and initialize with it. Build takes ready-made configuration and
 * initializes synchronously. BuildAsync assembles configuration from JSON files, environment
 * variables and arguments. The provider must be built only after the factory call, because
 * UseAutofac supplies the factory that BuildServiceProviderFromFactory uses.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using BelreLia.Services.Auth;
using Volo.Abp;
using Volo.Abp.Autofac;

namespace BelreLia.Abp
{
    /// <summary>
    /// 桌面端 ABP 启动帮助类。
    /// 采用非 Hosted 方式构建和初始化。
    /// </summary>
    public static class DesignerAbpHost
    {
        /// <summary>
        /// Synchronous variant for callers that already hold configuration. The ABP environment is
        /// only set when a non-blank name is passed.
        /// </summary>
        public static IAbpApplicationWithExternalServiceProvider Build(
            IConfiguration configuration,
            Action<IServiceCollection>? configureServices = null,
            string? environmentName = null)
        {
            var services = new ServiceCollection();
            // Registered as an instance before module configuration runs, because the module reads
            // settings through GetConfiguration on this collection.
            services.AddSingleton<IConfiguration>(configuration);

            services.AddAuthServices(configuration);
            // Caller registrations come after the auth services, so a caller can replace one of
            // them for single-service resolution.
            configureServices?.Invoke(services);

            var application = AbpApplicationFactory.Create<BelreLiaAbpModule>(services, options =>
            {
                options.UseAutofac();
                options.ApplicationName = "LabelDesigner";

                if (!string.IsNullOrWhiteSpace(environmentName))
                {
                    options.Environment = environmentName;
                }
            });
            // Must follow Create: the application has added its module services to this collection
            // and set up the Autofac factory by then.
            var serviceProvider = services.BuildServiceProviderFromFactory();

            application.Initialize(serviceProvider);
            return application;
        }

        public static async Task<IAbpApplicationWithExternalServiceProvider> BuildAsync(
            string[] args,
            Action<IServiceCollection>? configureServices = null,
            string? contentRoot = null)
        {
            // DOTNET_ENVIRONMENT takes precedence over ASPNETCORE_ENVIRONMENT. When both are
            // unset, the name is null, no environment-specific file is read and the ABP
            // environment keeps its default.
            var environmentName = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                                  ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");

            // Configuration files are looked up in the executable's directory unless a content
            // root is supplied.
            var configuration = BuildConfiguration(args, contentRoot ?? AppContext.BaseDirectory, environmentName);
            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(configuration);
            services.AddAuthServices(configuration);
            configureServices?.Invoke(services);

            var application = await AbpApplicationFactory.CreateAsync<BelreLiaAbpModule>(services, options =>
            {
                options.UseAutofac();
                options.ApplicationName = "LabelDesigner";

                if (!string.IsNullOrWhiteSpace(environmentName))
                {
                    options.Environment = environmentName;
                }
            });
            var serviceProvider = services.BuildServiceProviderFromFactory();

            await application.InitializeAsync(serviceProvider);
            return application;
        }

        /// <summary>
        /// 构建站点配置（从嵌入 JSON 字符串）。
        /// </summary>
        public static IConfigurationRoot BuildConfigurationFromJson(string json)
        {
            // The JSON is read while Build runs, so disposing the stream at method exit does not
            // affect the returned configuration.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            return new ConfigurationBuilder()
                .AddJsonStream(stream)
                .Build();
        }

        private static IConfigurationRoot BuildConfiguration(string[] args, string contentRoot, string? environmentName)
        {
            // appsettings.json is required; if it is missing, Build throws. Each later source
            // overrides earlier ones for the same key. For example, an Auth__ApiBaseUrl
            // environment variable overrides Auth:ApiBaseUrl from either JSON file, and a
            // command-line argument overrides both.
            var builder = new ConfigurationBuilder()
                .SetBasePath(contentRoot)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false);

            if (!string.IsNullOrWhiteSpace(environmentName))
            {
                builder.AddJsonFile($"appsettings.{environmentName}.json", optional: true, reloadOnChange: false);
            }

            builder.AddEnvironmentVariables();

            // An empty argument array adds no command-line source.
            if (args.Length > 0)
            {
                builder.AddCommandLine(args);
            }

            return builder.Build();
        }
    }
}
