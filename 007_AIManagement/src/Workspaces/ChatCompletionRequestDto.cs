/*
 * Chat completion request carrying the message list. Required rejects a null list but accepts an
 * empty one.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AIManagement.Workspaces;

public class ChatCompletionRequestDto
{
    [Required]
    public List<ChatMessageDto> Messages { get; set; } = [];
}
