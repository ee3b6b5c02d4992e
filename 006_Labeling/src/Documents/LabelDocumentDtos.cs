using System;
using Volo.Abp.Application.Dtos;

namespace Labeling.Documents;

/// <summary>
/// 标签库文档列表项（不含 DD 内容）。
/// </summary>
public class LabelDocumentDto : AuditedEntityDto<Guid>
{
    public string Name { get; set; } = default!;

    public Guid? FolderId { get; set; }

    /// <summary>
    /// Length of the saved DD JSON in characters.
    /// </summary>
    public int Size { get; set; }
}

/// <summary>
/// 打开文档时返回：元数据 + DD 内容。
/// </summary>
public class LabelDocumentWithContentDto : LabelDocumentDto
{
    public string ContentJson { get; set; } = default!;
}

public class GetLabelDocumentListInput : PagedAndSortedResultRequestDto
{
    public string? Keyword { get; set; }
}

public class CreateLabelDocumentDto
{
    public string Name { get; set; } = default!;

    public string ContentJson { get; set; } = default!;
}

/// <summary>
/// A null member is left as it is.
/// </summary>
public class UpdateLabelDocumentDto
{
    public string? Name { get; set; }

    public string? ContentJson { get; set; }
}

public class CopyLabelDocumentDto
{
}

public class LabelFolderDto
{
}

public class CreateLabelFolderDto
{
}

public class RenameLabelFolderDto
{
}

public class MoveLabelFolderDto
{
}
