/*
 * ABP module for the membership contracts. It embeds the assembly's files into the virtual file
 * system and registers the Membership localization resource, with zh-Hans as the default culture
 * and JSON files under /Localization/Membership. The resource inherits validation texts, and error
 * codes in the "Membership" namespace are mapped to it.
 */
using Membership.Localization;
using Volo.Abp.Application;
using Volo.Abp.Authorization;
using Volo.Abp.Localization;
using Volo.Abp.Localization.ExceptionHandling;
using Volo.Abp.Modularity;
using Volo.Abp.Validation;
using Volo.Abp.Validation.Localization;
using Volo.Abp.VirtualFileSystem;

namespace Membership;

[DependsOn(
    typeof(AbpDddApplicationContractsModule),
    typeof(AbpValidationModule),
    typeof(AbpAuthorizationModule))]
public class MembershipContractsModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpVirtualFileSystemOptions>(options =>
        {
            // The "Membership" base namespace makes embedded files under that namespace appear at
            // the root, which is why the JSON path below starts at /Localization.
            options.FileSets.AddEmbedded<MembershipContractsModule>("Membership");
        });

        Configure<AbpLocalizationOptions>(options =>
        {
            options.Resources
                .Add<MembershipResource>("zh-Hans")
                .AddVirtualJson("/Localization/Membership");

            // With AbpValidationResource as a base type, keys missing here fall back to ABP's
            // validation translations.
            options.Resources.Get<MembershipResource>().AddBaseTypes(
                typeof(AbpValidationResource)
            );
        });

        Configure<AbpExceptionLocalizationOptions>(options =>
        {
            // 注册命名空间映射：当触发 "Membership" 开头的错误码时，去 MembershipResource 里找翻译
            options.MapCodeNamespace(
                "Membership",
                typeof(MembershipResource)
            );
        });
    }
}
