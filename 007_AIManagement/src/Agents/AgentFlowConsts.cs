/*
 * Limits for agent flows: at most 16 steps, run input up to 8000, and a default timeout of 900
 * seconds, which is 15 minutes.
 */
namespace AIManagement.Agents;

public static class AgentFlowConsts
{
    public const int MaxNameLength = 128;
    public const int MaxDescriptionLength = 512;
    public const int MaxStepCount = 16;
    public const int MaxRunInputLength = 8000;
    public const int DefaultRunTimeoutSeconds = 900;
}
