/*
 * Role strings for enterprise members, their Chinese display names and the checks that decide who
 * may manage members or edit.
 */
namespace Enterprise;

/// <summary>
/// 企业角色值。
/// </summary>
public static class EnterpriseRoles
{
    public const string Owner = "Owner";
    public const string Admin = "Admin";
    public const string Member = "Member";
    public const string Viewer = "Viewer";

    public static readonly string[] All = [Owner, Admin, Member, Viewer];

    public static string GetDisplayName(string role)
        => role switch
        {
            Owner => "主账号",
            Admin => "企业管理员",
            Member => "成员",
            Viewer => "只读成员",
            _ => role
        };

    /// <summary>
    /// Only Owner and Admin pass; Viewer fails both this check and CanEdit.
    /// </summary>
    public static bool CanManageMembers(string role)
        => role is Owner or Admin;

    public static bool CanEdit(string role)
        => role is Owner or Admin or Member;

    /// <summary>
    /// Matching is exact and case-sensitive, so a lowercase owner is not valid.
    /// </summary>
    public static bool IsValid(string role)
        => role is Owner or Admin or Member or Viewer;
}
