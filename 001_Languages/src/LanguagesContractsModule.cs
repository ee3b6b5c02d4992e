/*
 * ABP module for the Languages contracts. During service configuration it registers this
 * assembly's embedded files in the virtual file system. That lets the JSON texts under
 * /Localization/Languages be found. It defines the Languages localization resource with "en" as
 * its default culture, and it maps the "Languages" error-code namespace onto that resource.
 */
using Volo.Abp.Application;
using Volo.Abp.Authorization;
using Volo.Abp.Localization;
using Volo.Abp.Localization.ExceptionHandling;
using Volo.Abp.Modularity;
using Volo.Abp.Validation;
using Volo.Abp.VirtualFileSystem;
using Languages.Localization;
using Volo.Abp.Validation.Localization;

namespace Languages;

[DependsOn(
    typeof(AbpDddApplicationContractsModule),
    typeof(AbpValidationModule),
    typeof(AbpAuthorizationModule)
    )]
public class LanguagesContractsModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpVirtualFileSystemOptions>(options =>
        {
            options.FileSets.AddEmbedded<LanguagesContractsModule>();
        });

        Configure<AbpLocalizationOptions>(options =>
        {
            // Inheriting AbpValidationResource lets validation messages resolve through this
            // resource, and the JSON path has to match where the embedded files sit.
            options.Resources
                .Add<LanguagesResource>("en")
                .AddBaseTypes(typeof(AbpValidationResource))
                .AddVirtualJson("/Localization/Languages");
        });

        Configure<AbpExceptionLocalizationOptions>(options =>
        {
            // Error codes prefixed "Languages:", such as the duplicate-text code, get their
            // messages from LanguagesResource.
            options.MapCodeNamespace("Languages",typeof(LanguagesResource));
        });

    }
}
