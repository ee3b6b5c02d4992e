// Stand-in for Volo.Abp.Autofac (not served here): the module and UseAutofac(). Nothing Autofac-specific
// is used, so Microsoft's container stays (Core's BuildServiceProviderFromFactory falls back to it).
using Volo.Abp.Modularity;

namespace Volo.Abp.Autofac
{
    public class AbpAutofacModule : AbpModule
    {
    }
}

namespace Volo.Abp
{
    public static class AbpAutofacAbpApplicationCreationOptionsExtensions
    {
        public static void UseAutofac(this AbpApplicationCreationOptions options)
        {
        }
    }
}
