/*
 * Registers the sign-in stack in the dependency container. It binds an AppSettings instance from
 * the "Auth" configuration section and shares that one instance with the OIDC client factory, the
 * auth service and the typed ApiClient. ApiClient requests pass through AuthDelegatingHandler.
 * When AllowInsecureCertificates is set, the OIDC back channel and the HTTP clients get a handler
 * that accepts every server certificate without checking it.
 */
using System;
using System.Net.Http;
using BelreLia.Configuration;
using BelreLia.Services.Enterprise;
using BelreLia.Services.Http;
using Duende.IdentityModel.OidcClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BelreLia.Services.Auth;

public static class AuthServiceCollectionExtensions
{
    public static IServiceCollection AddAuthServices(this IServiceCollection services, IConfiguration configuration)
    {
        var settings = new AppSettings();
        configuration.GetSection("Auth").Bind(settings);

        services.AddSingleton(settings);
        services.AddSingleton<IEnterpriseContextStore, BelreLia.Services.Enterprise.EnterpriseContextStore>();

        // The factory runs on first resolution and copies the already-bound settings into
        // OidcClientOptions.
        services.AddSingleton(_ =>
        {
            var options = new OidcClientOptions
            {
                Authority = settings.Authority,
                ClientId = settings.ClientId,
                RedirectUri = settings.RedirectUri,
                PostLogoutRedirectUri = settings.PostLogoutRedirectUri,
                Scope = settings.ScopeString,
                LoadProfile = true,
                BrowserTimeout = TimeSpan.FromSeconds(30),
                DisablePushedAuthorization = true,
            };

            if (settings.AllowInsecureCertificates)
            {
                options.BackchannelHandler = CreateInsecureCertificateHandler();
            }

            return new OidcClient(options);
        });

        services.AddSingleton<IAuthService, OidcAuthService>();

        var httpClientBuilder = services.AddHttpClient<ApiClient>(c =>
        {
            // new Uri throws when ApiBaseUrl is empty or not absolute, which surfaces when an
            // ApiClient is first created.
            c.BaseAddress = new Uri(settings.ApiBaseUrl);
        });

        if (settings.AllowInsecureCertificates)
        {
            httpClientBuilder.ConfigurePrimaryHttpMessageHandler(CreateInsecureCertificateHandler);
            // This applies the same handler to every client from the factory, not just ApiClient.
            services.ConfigureHttpClientDefaults(builder =>
                builder.ConfigurePrimaryHttpMessageHandler(CreateInsecureCertificateHandler));
        }

        httpClientBuilder.AddHttpMessageHandler<AuthDelegatingHandler>();
        // Handlers added with AddHttpMessageHandler are resolved from the container, so they need
        // this registration. It can follow that call because resolution happens later.
        services.AddTransient<AuthDelegatingHandler>();

        return services;
    }

    private static HttpClientHandler CreateInsecureCertificateHandler()
    {
        return new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true
        };
    }
}
