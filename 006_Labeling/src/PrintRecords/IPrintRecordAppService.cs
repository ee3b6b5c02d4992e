/*
 * Contract for print records, limited to paged listing, reading by Guid id and creation; it
 * declares no update or delete.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;

namespace Labeling.PrintRecords;

/// <summary>
/// 打印记录服务契约。
/// </summary>
public interface IPrintRecordAppService : IApplicationService
{
    Task<PagedResultDto<PrintRecordDto>> GetListAsync(GetPrintRecordListInput input);

    Task<PrintRecordDto> GetAsync(Guid id);

    Task<PrintRecordDto> CreateAsync(CreatePrintRecordDto input);
}
