/*
 * Error-code strings for BusinessException. Each one is built by prefixing an error name with
 * "Membership:", so ABP's exception localization, mapped in the contracts module, looks up its
 * message in the Membership resource.
 */
namespace Membership;

/// <summary>
/// 会员与支付模块的错误码常量，供业务层抛出 BusinessException 使用。
/// 异常本地化消息维护在资源文件 Localization/Membership/*.json 中，
/// 错误码格式为 Membership:{错误名}。
/// </summary>
public static class MembershipErrorCodes
{
    /// <summary>
    /// The part before the colon is the namespace that MapCodeNamespace matches, so changing it
    /// would detach every code from its translations. PointsInsufficientException hard-codes
    /// "Membership:InsufficientPoints", which equals InsufficientPoints here, so the two must
    /// change together.
    /// </summary>
    public const string Prefix = "Membership:";

    /// <summary>会员方案不存在。</summary>
    public const string MembershipPlanNotFound = Prefix + "MembershipPlanNotFound";

    /// <summary>会员方案唯一编码重复。</summary>
    public const string DuplicateMembershipPlanCode = Prefix + "DuplicateMembershipPlanCode";

    /// <summary>会员方案已停用，不可购买。</summary>
    public const string MembershipPlanInactive = Prefix + "MembershipPlanInactive";

    /// <summary>该会员方案需联系销售开通（如企业版）。</summary>
    public const string MembershipPlanRequiresContact = Prefix + "MembershipPlanRequiresContact";

    /// <summary>支付订单不存在。</summary>
    public const string OrderNotFound = Prefix + "OrderNotFound";

    /// <summary>订单状态不允许该操作（非待支付）。</summary>
    public const string OrderNotPayable = Prefix + "OrderNotPayable";

    /// <summary>订单已支付，禁止重复处理（回调幂等保护）。</summary>
    public const string OrderAlreadyPaid = Prefix + "OrderAlreadyPaid";

    /// <summary>订单金额不合法。</summary>
    public const string OrderAmountInvalid = Prefix + "OrderAmountInvalid";

    /// <summary>不支持的支付方式。</summary>
    public const string PaymentChannelNotSupported = Prefix + "PaymentChannelNotSupported";

    /// <summary>支付下单失败（渠道返回异常）。</summary>
    public const string PaymentFailed = Prefix + "PaymentFailed";

    /// <summary>支付回调验签失败或数据非法。</summary>
    public const string PaymentNotifyInvalid = Prefix + "PaymentNotifyInvalid";

    /// <summary>支付渠道未配置（缺少商户参数等）。</summary>
    public const string PaymentChannelNotConfigured = Prefix + "PaymentChannelNotConfigured";

    /// <summary>积分余额不足（AI 扣费或兑换时）—— 前端据此触发充值引导。</summary>
    public const string InsufficientPoints = Prefix + "InsufficientPoints";

    /// <summary>用户积分账户不存在（管理端指定了不存在的用户）。</summary>
    public const string PointsAccountNotFound = Prefix + "PointsAccountNotFound";

    /// <summary>积分数量不合法。</summary>
    public const string PointsAmountInvalid = Prefix + "PointsAmountInvalid";

    /// <summary>AI 点数费率未配置。</summary>
    public const string AiPointChargeNotConfigured = Prefix + "AiPointChargeNotConfigured";

    /// <summary>受会员等级限制的功能（外部数据源 / 打印记录 / 合规报表 / 客户 API Key 等）
    /// 当前会员等级不可用（未开通或已到期）。前端据此提示开通会员。</summary>
    public const string MemberLevelRequired = Prefix + "MemberLevelRequired";
}
