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

    /// <summary>
    /// Null lists the documents of every folder, unfiled ones included.
    /// </summary>
    public Guid? FolderId { get; set; }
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

    /// <summary>
    /// FolderId is applied only when ChangeFolder is true, so a null FolderId can move the
    /// document out of every folder.
    /// </summary>
    public bool ChangeFolder { get; set; }

    public Guid? FolderId { get; set; }
}

public class CopyLabelDocumentDto
{
    public string Name { get; set; } = default!;

    public Guid? FolderId { get; set; }
}

/// <summary>
/// 标签库文件夹（树节点，ParentId 为 null 时在根目录）。
/// </summary>
public class LabelFolderDto : EntityDto<Guid>
{
    public string Name { get; set; } = default!;

    public Guid? ParentId { get; set; }

    public int SortOrder { get; set; }

    /// <summary>
    /// Documents directly in this folder, not counting its subfolders.
    /// </summary>
    public int DocumentCount { get; set; }
}

public class CreateLabelFolderDto
{
    public string Name { get; set; } = default!;

    public Guid? ParentId { get; set; }
}

public class RenameLabelFolderDto
{
    public string Name { get; set; } = default!;
}

/// <summary>
/// A null BeforeId puts the folder after its new siblings.
/// </summary>
public class MoveLabelFolderDto
{
    public Guid? ParentId { get; set; }

    public Guid? BeforeId { get; set; }
}
