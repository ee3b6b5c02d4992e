/*
 * Attaches credentials to outgoing ABP remote-service HTTP requests, and replaces the framework's
 * own authenticator to do so. When the agent has an API key, only that key is sent and any
 * Authorization header is removed. Otherwise the request gets a bearer token from the auth service
 * and an enterprise-id header from the enterprise context.
 */
using System;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using BelreLia.Services.Auth;
using BelreLia.Services.Enterprise;
using BelreLia.Services.Hosting;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Http.Client.Authentication;

namespace BelreLia.Abp.Http
{
    [Dependency(ReplaceServices = true)]
    [ExposeServices(typeof(IRemoteServiceHttpClientAuthenticator))]
    public class DesignerRemoteServiceHttpClientAuthenticator : IRemoteServiceHttpClientAuthenticator, ITransientDependency
    {
        private const string ApiKeyHeader = "X-Api-Key";

        private readonly IAuthService _authService;
        private readonly IEnterpriseContextStore _enterpriseContext;

        public DesignerRemoteServiceHttpClientAuthenticator(IAuthService authService, IEnterpriseContextStore enterpriseContext)
        {
            _authService = authService;
            _enterpriseContext = enterpriseContext;
        }

        public async Task Authenticate(RemoteServiceHttpClientAuthenticateContext context)
        {
            if (!string.IsNullOrWhiteSpace(DesignerAgentArgs.ApiKey))
            {
                // Both headers are removed first, so a request that already carried a bearer token
                // or an older key goes out with exactly one credential: the configured key.
                context.Request.Headers.Remove("Authorization");
                context.Request.Headers.Remove(ApiKeyHeader);
                context.Request.Headers.TryAddWithoutValidation(ApiKeyHeader, DesignerAgentArgs.ApiKey);
                return;
            }

            var token = await _authService.GetAccessTokenAsync();
            // An empty token leaves any Authorization header already on the request untouched.
            if (!string.IsNullOrEmpty(token))
                context.Request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // The enterprise header is removed even when no enterprise is selected, so a value set
            // earlier never outlives a cleared selection. The API-key path returns before reaching
            // this step.
            context.Request.Headers.Remove("X-Enterprise-Id");
            if (_enterpriseContext.CurrentEnterpriseId is { } id)
                context.Request.Headers.TryAddWithoutValidation("X-Enterprise-Id", id.ToString());
        }
    }
}
