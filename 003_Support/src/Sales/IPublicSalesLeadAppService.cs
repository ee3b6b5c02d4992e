/*
 * Remote application service contract that creates a sales lead, with the caller's IP and user
 * agent passed alongside the input.
 */
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;

namespace Support.Sales;

public interface IPublicSalesLeadAppService : IApplicationService, IRemoteService
{
    Task<SalesLeadDto> CreateAsync(CreateSalesLeadDto input, string ipAddress, string userAgent);
}
