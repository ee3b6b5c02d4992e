/*
 * Names the four condition operators as lower-case strings; the negated forms have no separator,
 * as in "notcontains".
 */
namespace AIManagement.Agents;

public static class AgentFlowConditionOperators
{
    public const string Contains = "contains";
    public const string NotContains = "notcontains";
    public const string Equals_ = "equals";
    public const string NotEquals = "notequals";
}
