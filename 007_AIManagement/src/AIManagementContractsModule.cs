/*
 * ABP module for the contracts layer. It depends on the DDD application contracts, validation and
 * authorization modules. It registers this assembly's embedded files and adds the AIManagement
 * localization resource with "en" as its default culture. That resource inherits the validation
 * texts and loads JSON from /Localization/AIManagement. Exception codes in the AIManagement
 * namespace are localized from the same resource.
 */
using Volo.Abp.Application;
using Volo.Abp.Authorization;
using Volo.Abp.Localization;
using Volo.Abp.Localization.ExceptionHandling;
using Volo.Abp.Modularity;
using Volo.Abp.VirtualFileSystem;
using Volo.Abp.Validation;

namespace AIManagement;

[DependsOn(
    typeof(AbpDddApplicationContractsModule),
    typeof(AbpValidationModule),
    typeof(AbpAuthorizationModule)
)]
public class AIManagementContractsModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpVirtualFileSystemOptions>(options =>
        {
            options.FileSets.AddEmbedded<AIManagementContractsModule>();
        });

        Configure<AbpLocalizationOptions>(options =>
        {
            options.Resources
                .Add<Localization.AIManagementResource>("en")
                .AddBaseTypes(typeof(Volo.Abp.Validation.Localization.AbpValidationResource))
                .AddVirtualJson("/Localization/AIManagement");
        });

        Configure<AbpExceptionLocalizationOptions>(options =>
        {
            // Codes written as "AIManagement:SomeCode" are looked up in AIManagementResource when
            // exceptions are shown.
            options.MapCodeNamespace(
                "AIManagement",
                typeof(Localization.AIManagementResource)
            );
        });
    }
}
