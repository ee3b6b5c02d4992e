/*
 * Input text for a flow run, capped at 8000 characters when validated; null is allowed.
 */
using System.ComponentModel.DataAnnotations;

namespace AIManagement.Agents;

public class AgentFlowRunInputDto
{
    [StringLength(8000)]
    public string? Input { get; set; }
}
