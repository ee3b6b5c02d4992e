/*
 * Chat completion reply: the generated text plus a list of tool call strings.
 */
using System.Collections.Generic;

namespace AIManagement.Workspaces;

public class ChatCompletionResponseDto
{
    public string? Text { get; set; }
    public List<string> ToolCalls { get; set; } = [];
}
