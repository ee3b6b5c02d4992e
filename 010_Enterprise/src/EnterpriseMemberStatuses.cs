/*
 * Membership status strings, a seat-occupancy check and Chinese display names for showing
 * statuses.
 */
namespace Enterprise;

/// <summary>
/// 席位占用判定：Active + Invited 都占用席位。
/// </summary>
public static class EnterpriseMemberStatuses
{
    public const string Invited = "Invited";
    public const string Active = "Active";
    public const string Disabled = "Disabled";
    public const string Removed = "Removed";

    /// <summary>
    /// Disabled and Removed members free their seat, and any unknown or null status also returns
    /// false.
    /// </summary>
    public static bool OccupiesSeat(string status)
        => status == Active || status == Invited;

    /// <summary>
    /// Any unknown status is returned unchanged.
    /// </summary>
    public static string GetDisplayName(string status)
        => status switch
        {
            Invited => "待接受",
            Active => "在籍",
            Disabled => "已禁用",
            Removed => "已移除",
            _ => status
        };
}
