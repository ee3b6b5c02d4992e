using System.Linq;
using System.Threading.Tasks;
using BelreLia.Hosting;
using BelreLia.Services.Enterprise;
using Enterprise.Enterprises;

namespace BelreLia.Views;

/// <summary>
/// Refreshes the enterprise the context store has selected from the server's list of the user's
/// enterprises.
/// </summary>
internal static class EnterpriseContextBootstrap
{
    /// <summary>
    /// Null in the personal space, when a service is missing, or when the selected enterprise is no
    /// longer among the user's enterprises. A found enterprise also refreshes the stored name.
    /// </summary>
    public static async Task<MyEnterpriseDto?> RefreshAsync()
    {
        var store = ServiceLocator.TryGetService<IEnterpriseContextStore>();
        var service = ServiceLocator.TryGetService<IEnterpriseAppService>();
        if (store?.CurrentEnterpriseId is not { } id || service is null)
        {
            return null;
        }

        var list = await service.GetMyListAsync();
        var current = list.Items.FirstOrDefault(x => x.Id == id);
        if (current is not null)
        {
            store.Switch(id, current.Name);
        }
        return current;
    }
}
