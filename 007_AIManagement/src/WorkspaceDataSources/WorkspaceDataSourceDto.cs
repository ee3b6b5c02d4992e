/*
 * Read model of a workspace data source with audit fields: name, content type, size, processed
 * flag, indexing status as text, chunk count when known, and any error message.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace AIManagement.WorkspaceDataSources;

public class WorkspaceDataSourceDto : AuditedEntityDto<Guid>
{
    public Guid WorkspaceId { get; set; }
    public string Name { get; set; } = null!;
    public string? ContentType { get; set; }
    public long Size { get; set; }
    public bool IsProcessed { get; set; }
    public string IndexingStatus { get; set; } = null!;
    public int? ChunkCount { get; set; }
    public string? ErrorMessage { get; set; }
}
