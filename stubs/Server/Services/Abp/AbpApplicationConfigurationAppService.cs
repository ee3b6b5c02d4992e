// Stand-in for the backend's ABP application configuration: the language list the app offers
// (the app reads it before sign-in, so it is served anonymously).
using BelreLia.StandIn.Server.Rpc;
using Volo.Abp.AspNetCore.Mvc.ApplicationConfigurations;
using Volo.Abp.Localization;

namespace BelreLia.StandIn.Server.Services.Abp;

[AnonymousCalls]
public sealed class AbpApplicationConfigurationAppService : IAbpApplicationConfigurationAppService
{
    public static readonly IReadOnlyList<(string Culture, string DisplayName)> Languages =
    [
        ("zh-Hans", "简体中文"), ("en", "English"), ("zh-Hant", "繁體中文"), ("ja", "日本語"),
        ("ko", "한국어"), ("de", "Deutsch"), ("vi", "Tiếng Việt"),
    ];

    public Task<ApplicationConfigurationDto> GetAsync(ApplicationConfigurationRequestOptions options) =>
        Task.FromResult(new ApplicationConfigurationDto
        {
            Localization = new ApplicationLocalizationConfigurationDto
            {
                Languages = Languages.Select(l => new LanguageInfo(l.Culture, l.Culture, l.DisplayName)).ToList(),
            },
        });
}
