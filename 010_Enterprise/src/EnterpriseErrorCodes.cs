/*
 * Business error code strings for enterprise features, each formed by joining Prefix to a short
 * name; for example Prefix plus EnterpriseNotFound gives Enterprise:EnterpriseNotFound. The part
 * before the colon is the namespace the contracts module maps to EnterpriseResource, so each code
 * can get a localized message.
 */
namespace Enterprise;

/// <summary>
/// 企业功能统一的业务错误码，前缀为 Enterprise:。
/// </summary>
public static class EnterpriseErrorCodes
{
    /// <summary>
    /// Changing this text breaks the link to the Enterprise code namespace mapped in the contracts
    /// module, and every code below changes with it.
    /// </summary>
    public const string Prefix = "Enterprise:";

    public const string EnterpriseNotFound = Prefix + "EnterpriseNotFound";
    public const string EnterpriseRequired = Prefix + "EnterpriseRequired";
    public const string NotEnterpriseMember = Prefix + "NotEnterpriseMember";
    public const string InsufficientPrivilege = Prefix + "InsufficientPrivilege";
    public const string MemberNotFound = Prefix + "MemberNotFound";
    public const string MemberAlreadyExists = Prefix + "MemberAlreadyExists";
    public const string SeatLimitReached = Prefix + "SeatLimitReached";
    public const string CannotManageOwner = Prefix + "CannotManageOwner";
    public const string UserNotFound = Prefix + "UserNotFound";
    public const string DuplicateUserName = Prefix + "DuplicateUserName";
    public const string InvalidRole = Prefix + "InvalidRole";
    public const string InvalidSeatLimit = Prefix + "InvalidSeatLimit";
    public const string InviteNotFound = Prefix + "InviteNotFound";
    public const string InviteNotForYou = Prefix + "InviteNotForYou";
    public const string SearchFilterRequired = Prefix + "SearchFilterRequired";
}
