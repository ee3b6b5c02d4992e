/*
 * Contract for RFID tags: EPC allocation, reporting encode results, paged tag listing, an EPC
 * existence check and TID binding.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;

namespace Labeling.Rfid;

/// <summary>
/// RFID 标签服务契约。
/// </summary>
public interface IRfidAppService : IApplicationService
{
    Task<RfidEpcAllocationDto> AllocateAsync(RfidEpcAllocationInput input);

    Task<RfidEncodeResultDto> ReportAsync(RfidEncodeReportInput input);

    Task<PagedResultDto<RfidTagRecordDto>> GetListAsync(GetRfidTagListInput input);

    Task<bool> ExistsAsync(string epc);

    /// <summary>
    /// The reasons a bind is rejected are the values in RfidTidRejectCodes.
    /// </summary>
    Task<RfidTidBindResultDto> BindTidAsync(RfidTidBindInput input);
}
