/*
 * Contract with a single operation that imports label variables from an uploaded Excel file and
 * returns an import result.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Content;

namespace Labeling.Variables;

/// <summary>
/// 标签变量导入服务契约。
/// </summary>
public interface ILabelVariableImportAppService : IApplicationService
{
    Task<VariableImportResultDto> ImportExcelAsync(IRemoteStreamContent file);
}
