/*
 * Error codes whose text is found through the "Payment" code namespace that PaymentContractsModule
 * maps to PaymentResource, so the part before each colon has to stay "Payment" for localization to
 * work.
 */
namespace Payment;

/// <summary>
/// 支付错误码常量，格式："Payment:" 前缀 + 错误名称。
/// 后端抛出 BusinessException(code)，前端据此映射提示文案。
/// </summary>
public static class PaymentErrorCodes
{
    /// <summary>
    /// Each code below spells out the prefix as a literal instead of concatenating Prefix, so a
    /// change to Prefix has to be repeated in every one of them.
    /// </summary>
    public const string Prefix = "Payment:";

    /// <summary>订单不存在（或不属于当前用户）。</summary>
    public const string OrderNotFound = "Payment:OrderNotFound";

    /// <summary>订单状态不允许当前操作（如非待支付不能取消）。</summary>
    public const string OrderNotPayable = "Payment:OrderNotPayable";

    /// <summary>订单已支付，不能重复操作。</summary>
    public const string OrderAlreadyPaid = "Payment:OrderAlreadyPaid";

    /// <summary>充值金额不合法。</summary>
    public const string OrderAmountInvalid = "Payment:OrderAmountInvalid";

    /// <summary>不支持的支付渠道。</summary>
    public const string PaymentChannelNotSupported = "Payment:PaymentChannelNotSupported";

    /// <summary>调用第三方支付创建会话失败。</summary>
    public const string PaymentFailed = "Payment:PaymentFailed";

    /// <summary>支付通知验签失败 / 参数无效。</summary>
    public const string PaymentNotifyInvalid = "Payment:PaymentNotifyInvalid";

    /// <summary>支付渠道未配置或不可用。</summary>
    public const string PaymentChannelNotConfigured = "Payment:PaymentChannelNotConfigured";
}
