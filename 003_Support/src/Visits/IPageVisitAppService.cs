using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;

namespace Support.Visits;

/// <summary>
/// Daily statistics cover the last 14 days when the caller passes no day count.
/// </summary>
public interface IPageVisitAppService : IApplicationService, IRemoteService
{
    /// <summary>
    /// Records a page view. Client IP and user agent are passed by the caller.
    /// </summary>
    Task TrackAsync(string path, string ipAddress, string userAgent);

    /// <summary>
    /// Last N days of per-day visitor statistics.
    /// </summary>
    Task<VisitStatsDto> GetDailyAsync(int days = 14);
}
