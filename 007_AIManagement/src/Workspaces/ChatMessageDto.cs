/*
 * One chat message. Role and content are both required, so null, empty or whitespace-only strings
 * fail validation.
 */
using System.ComponentModel.DataAnnotations;

namespace AIManagement.Workspaces;

public class ChatMessageDto
{
    [Required]
    public string Role { get; set; } = null!;

    [Required]
    public string Content { get; set; } = null!;
}
