using Volo.Abp.Application;
using Volo.Abp.Modularity;

namespace FontManagement;

/// <summary>
/// The font library contracts: fonts that users upload and the designer downloads on first use.
/// Clients find the contract interfaces through this module's assembly.
/// </summary>
[DependsOn(typeof(AbpDddApplicationContractsModule))]
public class FontManagementContractsModule : AbpModule
{
}
