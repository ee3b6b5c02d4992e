/*
 * Sets up the desktop client's ABP module on top of the Autofac, HTTP client, localization and
 * virtual file system modules. ConfigureServices resolves the base URL of the default remote
 * service from configuration and caps every generated proxy's HttpClient at 35 minutes. It
 * registers HTTP client proxies for the contract assemblies against that service, then sets up
 * localization. The localization step is a local JSON-backed resource plus a Backend resource.
 * Backend receives a remote contributor in PostConfigure, which runs only after every ordinary
 * Configure delegate has added its resources.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Payment;
using Support;
using Enterprise;
using FontManagement;
using Languages;
using Labeling;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc.ApplicationConfigurations;
using Volo.Abp.Autofac;
using Volo.Abp.Http.Client;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.VirtualFileSystem;
using BelreLia.Abp.Localization;

namespace BelreLia.Abp
{
    [DependsOn(
        typeof(AbpAutofacModule),
        typeof(AbpHttpClientModule),
        typeof(AbpLocalizationModule),
        typeof(AbpVirtualFileSystemModule)
    )]
    public class BelreLiaAbpModule : AbpModule
    {
        /// <summary>
        /// Name under which every proxy below is registered; it is the same key ABP uses for
        /// RemoteServices.Default, which ConfigureRemoteServices fills.
        /// </summary>
        public const string DefaultRemoteServiceName = "Default";
        /// <summary>
        /// Used both as the default culture of the two localization resources and as the first
        /// entry of the language list.
        /// </summary>
        public const string DefaultCulture = "zh-Hans";

        public override void ConfigureServices(Volo.Abp.Modularity.ServiceConfigurationContext context)
        {
            ConfigureRemoteServices(context);
            ConfigureProxyTimeouts(context);
            ConfigureClientProxies(context);
            ConfigureLocalization(context);
        }

        private static void ConfigureProxyTimeouts(Volo.Abp.Modularity.ServiceConfigurationContext context)
        {
            // ProxyClientActions run for each HttpClient created for a generated proxy, so this
            // timeout applies to all of them.
            context.Services.Configure<AbpHttpClientBuilderOptions>(options =>
            {
                options.ProxyClientActions.Add((_, _, client) =>
                {
                    // Replaces HttpClient's default 100-second timeout.
                    client.Timeout = TimeSpan.FromMinutes(35);
                });
            });
        }

        private void ConfigureRemoteServices(Volo.Abp.Modularity.ServiceConfigurationContext context)
        {
            var config = context.Services.GetConfiguration();
            // Auth:ApiBaseUrl wins when it is set. RemoteServices:Default:BaseUrl is only the
            // fallback, and empty or whitespace values count as unset.
            var baseUrl = config["Auth:ApiBaseUrl"];
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                baseUrl = config["RemoteServices:Default:BaseUrl"];
            }

            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                // With neither key set, the remote service options are left exactly as the other
                // modules configured them.
                return;
            }

            var normalized = baseUrl.TrimEnd('/') + "/";
            Configure<AbpRemoteServiceOptions>(options =>
            {
                options.RemoteServices.Default = new RemoteServiceConfiguration(normalized);
            });
        }

        private void ConfigureClientProxies(Volo.Abp.Modularity.ServiceConfigurationContext context)
        {
            // Generates proxies for all application service interfaces in the contracts assembly
            // and routes them to the default remote service. With asDefaultServices they become
            // the implementation resolved for those interfaces.
            context.Services.AddHttpClientProxies(
                typeof(LanguagesContractsModule).Assembly,
                DefaultRemoteServiceName,
                asDefaultServices: true,
                type: ApplicationServiceTypes.All);

            context.Services.AddHttpClientProxies(
                typeof(LabelingContractsModule).Assembly,
                DefaultRemoteServiceName,
                asDefaultServices: true,
                type: ApplicationServiceTypes.All);

            context.Services.AddHttpClientProxies(
                typeof(AIManagement.AIManagementContractsModule).Assembly,
                DefaultRemoteServiceName,
                asDefaultServices: true,
                type: ApplicationServiceTypes.All);

            context.Services.AddHttpClientProxies(
                typeof(FontManagementContractsModule).Assembly,
                DefaultRemoteServiceName,
                asDefaultServices: true,
                type: ApplicationServiceTypes.All);

            context.Services.AddHttpClientProxies(
                typeof(PaymentContractsModule).Assembly,
                DefaultRemoteServiceName,
                asDefaultServices: true,
                type: ApplicationServiceTypes.All);

            context.Services.AddHttpClientProxies(
                typeof(Membership.MembershipContractsModule).Assembly,
                DefaultRemoteServiceName,
                asDefaultServices: true,
                type: ApplicationServiceTypes.All);

            context.Services.AddHttpClientProxies(
                typeof(SupportContractsModule).Assembly,
                DefaultRemoteServiceName,
                asDefaultServices: true,
                type: ApplicationServiceTypes.All);

            context.Services.AddHttpClientProxies(
                typeof(EnterpriseContractsModule).Assembly,
                DefaultRemoteServiceName,
                asDefaultServices: true,
                type: ApplicationServiceTypes.All);

            // Adds a proxy for ABP's application configuration service alone, rather than for a
            // whole assembly, on the same remote service.
            context.Services.AddHttpClientProxy<IAbpApplicationConfigurationAppService>(
                DefaultRemoteServiceName,
                asDefaultService: true);
        }

        private void ConfigureLocalization(Volo.Abp.Modularity.ServiceConfigurationContext context)
        {
            Configure<AbpVirtualFileSystemOptions>(options =>
            {
                // Makes this assembly's embedded files visible in the virtual file system, which
                // the virtual JSON path below depends on.
                options.FileSets.AddEmbedded<BelreLiaAbpModule>();
            });

            Configure<AbpLocalizationOptions>(options =>
            {
                // Strings for this resource come from the embedded JSON files under
                // /Localization/BelreLia.
                options.Resources.Add<BelreLiaResource>(DefaultCulture)
                    .AddVirtualJson("/Localization/BelreLia");

                // Backend gets no local source here; its texts come from the remote contributor
                // attached in PostConfigure below.
                options.Resources.Add<BackendResource>(DefaultCulture);

                options.DefaultResourceType = typeof(BelreLiaResource);

                // Seven UI languages; the first is the default culture, listed with the same
                // culture and UI culture name.
                options.Languages.Add(new LanguageInfo(DefaultCulture, DefaultCulture, "简体中文"));
                options.Languages.Add(new LanguageInfo("en", "en", "English"));
                options.Languages.Add(new LanguageInfo("zh-Hant", "zh-Hant", "繁體中文"));
                options.Languages.Add(new LanguageInfo("ja", "ja", "日本語"));
                options.Languages.Add(new LanguageInfo("ko", "ko", "한국어"));
                options.Languages.Add(new LanguageInfo("de", "de", "Deutsch"));
                options.Languages.Add(new LanguageInfo("vi", "vi", "Tiếng Việt"));
            });

            // The single instance is created before the container exists. That lets the same
            // object be registered as a singleton and also attached to the Backend resource, so
            // resolving it from DI returns the contributor that resource uses.
            var remoteContributor = new RemoteLocalizationResourceContributor();
            context.Services.AddSingleton(remoteContributor);
            context.Services.AddTransient<LocalizationTextPreloader>();
            context.Services.AddSingleton<IUiLocalizer, UiLocalizer>();

            // PostConfigure runs after all Configure delegates, so the Backend resource added
            // above already exists. If it were missing, the contributor would silently not be
            // attached.
            context.Services.PostConfigure<AbpLocalizationOptions>(options =>
            {
                if (options.Resources.TryGetValue(BackendResource.ResourceName, out var backendResource))
                {
                    backendResource.Contributors.Add(remoteContributor);
                }
            });
        }
    }
}
