/*
 * Pairs a stored value with display text for support-ticket pickers. ToString returns the text, so
 * a control that shows an item's string shows its label. Each factory builds a fresh list from the
 * Support category, status and priority definitions.
 */
namespace BelreLia.Models;

/// <summary>工单类别选项</summary>
public sealed class SupportCategoryOption(string value, string text)
{
    public string Value { get; } = value;
    public string Text { get; } = text;

    public override string ToString() => Text;

    /// <summary>
    /// The list follows the order of SupportTicketCategories.All.
    /// </summary>
    public static List<SupportCategoryOption> CreateAll()
        => Support.SupportTicketCategories.All
            .Select(c => new SupportCategoryOption(c, Support.SupportTicketCategories.GetDisplayName(c)))
            .ToList();
}

/// <summary>工单状态/优先级选项</summary>
public sealed class SupportValueOption(int value, string text)
{
    public int Value { get; } = value;
    public string Text { get; } = text;

    public override string ToString() => Text;

    public static List<SupportValueOption> CreateStatusFilters()
        => new()
        {
            new SupportValueOption(-1, "全部状态"),
            new SupportValueOption(Support.SupportTicketStatuses.Open,         Support.SupportTicketStatuses.GetDisplayName(Support.SupportTicketStatuses.Open)),
            new SupportValueOption(Support.SupportTicketStatuses.Pending,   Support.SupportTicketStatuses.GetDisplayName(Support.SupportTicketStatuses.Pending)),
            new SupportValueOption(Support.SupportTicketStatuses.Resolved,     Support.SupportTicketStatuses.GetDisplayName(Support.SupportTicketStatuses.Resolved)),
            new SupportValueOption(Support.SupportTicketStatuses.Closed,       Support.SupportTicketStatuses.GetDisplayName(Support.SupportTicketStatuses.Closed)),
        };

    /// <summary>
    /// The list follows the order of SupportTicketPriorities.All.
    /// </summary>
    public static List<SupportValueOption> CreatePriorities()
        => Support.SupportTicketPriorities.All
            .Select(p => new SupportValueOption(p, Support.SupportTicketPriorities.GetDisplayName(p)))
            .ToList();
}
