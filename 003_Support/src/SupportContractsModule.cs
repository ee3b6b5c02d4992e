/*
 * Contracts module setup: embeds the module's resource files, registers the Support localization
 * resource with zh-Hans as default and validation messages as a base, and maps the "Support"
 * error-code namespace to that resource.
 */
using Support.Localization;
using Volo.Abp.Application;
using Volo.Abp.Authorization;
using Volo.Abp.Localization;
using Volo.Abp.Localization.ExceptionHandling;
using Volo.Abp.Modularity;
using Volo.Abp.Validation;
using Volo.Abp.Validation.Localization;
using Volo.Abp.VirtualFileSystem;

namespace Support;

/// <summary>
/// Support 模块契约层：DTO、异常码、本地化资源。
/// </summary>
[DependsOn(
    typeof(AbpDddApplicationContractsModule),
    typeof(AbpValidationModule),
    typeof(AbpAuthorizationModule)
)]
public class SupportContractsModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpVirtualFileSystemOptions>(options =>
        {
            // Embeds the assembly's files under the Support root so that the /Localization/Support
            // JSON path below can be resolved.
            options.FileSets.AddEmbedded<SupportContractsModule>("Support");
        });

        // 默认语言为 zh-Hans，并继承验证资源。
        Configure<AbpLocalizationOptions>(options =>
        {
            options.Resources
                .Add<SupportResource>("zh-Hans")
                .AddVirtualJson("/Localization/Support")
                .AddBaseTypes(typeof(AbpValidationResource));
        });

        Configure<AbpExceptionLocalizationOptions>(options =>
        {
            // Error codes beginning with "Support:" take their messages from SupportResource,
            // which is how SupportErrorCodes are turned into text.
            options.MapCodeNamespace("Support", typeof(SupportResource));
        });
    }
}
