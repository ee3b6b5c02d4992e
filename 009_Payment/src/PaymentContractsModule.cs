/*
 * Registers the Payment contracts module with ABP: its embedded files, a JSON-backed localization
 * resource with Simplified Chinese as default culture, and the error-code namespace mapping.
 */
using Payment.Localization;
using Volo.Abp.Application;
using Volo.Abp.Authorization;
using Volo.Abp.Localization;
using Volo.Abp.Localization.ExceptionHandling;
using Volo.Abp.Modularity;
using Volo.Abp.Validation;
using Volo.Abp.Validation.Localization;
using Volo.Abp.VirtualFileSystem;

namespace Payment;

[DependsOn(
    typeof(AbpDddApplicationContractsModule),
    typeof(AbpValidationModule),
    typeof(AbpAuthorizationModule)
)]
public class PaymentContractsModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpVirtualFileSystemOptions>(options =>
        {
            // The base namespace "Payment" is stripped from embedded resource names, so the JSON
            // files appear under virtual paths such as /Localization/Payment, which AddVirtualJson
            // below reads.
            options.FileSets.AddEmbedded<PaymentContractsModule>("Payment");
        });

        Configure<AbpLocalizationOptions>(options =>
        {
            options.Resources
                .Add<PaymentResource>("zh-Hans")
                .AddVirtualJson("/Localization/Payment")
                .AddBaseTypes(typeof(AbpValidationResource));
        });

        Configure<AbpExceptionLocalizationOptions>(options =>
        {
            // A code such as "Payment:OrderNotFound" is split at the colon, and its "Payment" part
            // selects PaymentResource as the place its text is looked up.
            options.MapCodeNamespace("Payment", typeof(PaymentResource));
        });
    }
}
