/*
 * Registers this assembly's embedded files, the Enterprise localization resource with zh-Hans as
 * default culture and the validation texts as base, and links Enterprise error codes to that
 * resource for localized messages.
 */
using Enterprise.Localization;
using Volo.Abp.Application;
using Volo.Abp.Authorization;
using Volo.Abp.Localization;
using Volo.Abp.Localization.ExceptionHandling;
using Volo.Abp.Modularity;
using Volo.Abp.Validation;
using Volo.Abp.Validation.Localization;
using Volo.Abp.VirtualFileSystem;

namespace Enterprise;

[DependsOn(
    typeof(AbpDddApplicationContractsModule),
    typeof(AbpValidationModule),
    typeof(AbpAuthorizationModule)
)]
public class EnterpriseContractsModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpVirtualFileSystemOptions>(options =>
        {
            // Embeds this assembly's files under the Enterprise root namespace, so the
            // /Localization/Enterprise JSON path below can be found in the virtual file system.
            options.FileSets.AddEmbedded<EnterpriseContractsModule>("Enterprise");
        });

        Configure<AbpLocalizationOptions>(options =>
        {
            options.Resources
                .Add<EnterpriseResource>("zh-Hans")
                .AddVirtualJson("/Localization/Enterprise")
                .AddBaseTypes(typeof(AbpValidationResource));
        });

        Configure<AbpExceptionLocalizationOptions>(options =>
        {
            // Error codes whose namespace part is Enterprise, such as Enterprise:MemberNotFound,
            // get their messages looked up in EnterpriseResource.
            options.MapCodeNamespace("Enterprise", typeof(EnterpriseResource));
        });
    }
}
