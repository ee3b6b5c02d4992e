/*
 * Integer membership tiers from 0 (none) to 3 (enterprise), plus a lookup of Chinese display
 * names.
 */
namespace Membership;

/// <summary>
/// 会员等级定义 —— 平台自定义，不依赖微信或第三方支付。
/// </summary>
public static class MemberLevels
{
    /// <summary>无会员。</summary>
    public const int Normal = 0;
    /// <summary>普通会员。</summary>
    public const int Member = 1;
    /// <summary>高级会员。</summary>
    public const int Professional = 2;
    /// <summary>企业版会员。</summary>
    public const int Enterprise = 3;

    /// <summary>
    /// Any value other than 1, 2 or 3 gets the free-tier name, so 0, negative numbers and values
    /// such as 4 all display as 免费版.
    /// </summary>
    public static string GetDisplayName(int level) => level switch
    {
        Member => "普通会员",
        Professional => "高级会员",
        Enterprise => "企业会员",
        _ => "免费版"
    };
}
