/*
 * Data source service contract built on the plain application service interface, so it declares no
 * create or paged list. Listing takes a workspace id, and reindexing covers either one source or a
 * whole workspace.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace AIManagement.WorkspaceDataSources;

public interface IWorkspaceDataSourceAppService : IApplicationService
{
    Task<List<WorkspaceDataSourceDto>> GetListByWorkspaceAsync(Guid workspaceId);

    Task<WorkspaceDataSourceDto> GetAsync(Guid id);

    Task<WorkspaceDataSourceDto> UpdateAsync(Guid id, UpdateWorkspaceDataSourceDto input);

    Task DeleteAsync(Guid id);

    Task ReindexAsync(Guid id);

    Task ReindexAllAsync(Guid workspaceId);
}
