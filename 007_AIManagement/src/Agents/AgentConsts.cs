/*
 * Maximum lengths for agent text fields, held as plain int constants; the system prompt allows
 * 8000, the largest here.
 */
namespace AIManagement.Agents;

public static class AgentConsts
{
    public const int MaxNameLength = 128;
    public const int MaxDescriptionLength = 512;
    public const int MaxSystemPromptLength = 8000;
    public const int MaxOutputKeyLength = 64;
    public const int MaxInputTemplateLength = 4000;
    public const int MaxConditionLength = 512;
}
