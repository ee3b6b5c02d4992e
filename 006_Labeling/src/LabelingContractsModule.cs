using Volo.Abp.Application;
using Volo.Abp.Authorization;
using Volo.Abp.Modularity;
using Volo.Abp.Validation;

namespace Labeling;

/// <summary>
/// The labeling contracts (label library, templates, specifications, printing, RFID, compliance).
/// Clients find the contract interfaces through this module's assembly.
/// </summary>
[DependsOn(
    typeof(AbpDddApplicationContractsModule),
    typeof(AbpValidationModule),
    typeof(AbpAuthorizationModule)
)]
public class LabelingContractsModule : AbpModule
{
}
