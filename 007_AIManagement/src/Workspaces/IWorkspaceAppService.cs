using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AIManagement.Workspaces;
using Volo.Abp.Application.Services;


namespace AIManagement.Workspaces
{
    public interface IWorkspaceAppService :
        ICrudAppService< //Defines CRUD methods
            WorkspaceDto, //Used to show workspaces
            Guid, //Primary key of the workspace entity
            GetWorkspaceListInput, //Used for paging/sorting
            CreateWorkspaceDto,
            UpdateWorkspaceDto>
    {
        /// <summary>
        /// The id names the source workspace, and the returned dto is the new copy.
        /// </summary>
        Task<WorkspaceDto> DuplicateAsync(Guid id, DuplicateWorkspaceDto input);

        /// <summary>
        /// The same call turns the workspace on or off, depending on isActive.
        /// </summary>
        Task SetActiveAsync(Guid id, bool isActive);

        /// <summary>
        /// Lists the providers that can be chosen for a workspace.
        /// </summary>
        Task<List<ProviderInfoDto>> GetProvidersAsync();
    }
}
