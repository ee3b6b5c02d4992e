using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Labeling.Specifications.Assistant;

public class AssistantWorkspaceDto : EntityDto<Guid>
{
    public string Provider { get; set; } = default!;

    public string ModelName { get; set; } = default!;

    public bool IsActive { get; set; }
}

public class AssistantChatMessageDto
{
    /// <summary>
    /// "user" or "assistant".
    /// </summary>
    public string Role { get; set; } = default!;

    public string Content { get; set; } = default!;
}

public class AssistantChatInput
{
    public Guid WorkspaceId { get; set; }

    public List<AssistantChatMessageDto> Messages { get; set; } = new();

    /// <summary>
    /// The design being edited, so that the reply can refer to it.
    /// </summary>
    public string? LdprojJson { get; set; }
}

public class AssistantChatReplyDto
{
    public string? Text { get; set; }
}

public class LabelTemplateRefineRequest
{
    public Guid WorkspaceId { get; set; }

    public string Instruction { get; set; } = default!;

    public string LdprojJson { get; set; } = default!;

    public int? ActiveTemplateIndex { get; set; }

    public int? SelectedTemplateIndex { get; set; }

    public int? SelectedElementIndex { get; set; }
}

public class LabelTemplateRefineResult
{
    /// <summary>
    /// The refined design; null when nothing was changed.
    /// </summary>
    public string? LdprojJson { get; set; }

    public string? Summary { get; set; }

    public List<string> Applied { get; set; } = new();

    public int AppliedCount { get; set; }

    public List<string> Warnings { get; set; } = new();
}
