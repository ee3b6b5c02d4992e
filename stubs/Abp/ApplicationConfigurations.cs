// Stand-in for Volo.Abp.AspNetCore.Mvc.Contracts (not served here): the application configuration
// service, of which the app reads only the language list.
using Volo.Abp.Application.Services;
using Volo.Abp.Localization;

namespace Volo.Abp.AspNetCore.Mvc.ApplicationConfigurations
{
    public interface IAbpApplicationConfigurationAppService : IApplicationService
    {
        Task<ApplicationConfigurationDto> GetAsync(ApplicationConfigurationRequestOptions options);
    }

    public class ApplicationConfigurationRequestOptions
    {
    }

    public class ApplicationConfigurationDto
    {
        public ApplicationLocalizationConfigurationDto Localization { get; set; } = new();
    }

    public class ApplicationLocalizationConfigurationDto
    {
        public List<LanguageInfo> Languages { get; set; } = [];
    }
}
