/*
 * Three step modes with explicit numbers 0 to 2, which stay fixed even if the members are
 * reordered.
 */
namespace AIManagement.Agents;

public enum AgentFlowStepMode
{
    Sequential = 0,
    Parallel = 1,
    Conditional = 2
}
