/*
 * Minimal agent projection of id, name and enabled flag for lookups.
 */
using System;

namespace AIManagement.Agents;

public class AgentLookupDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public bool IsEnabled { get; set; }
}
