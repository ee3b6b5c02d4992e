/*
 * Holds the status code and memo from the app payment call; IsSuccess and IsCanceled compare
 * Status ordinally with the two constants, and any other code is neither.
 */
namespace BelreLia.Services.Payments;

//
// 支付宝支付结果。
//
// alipay.trade.app.pay 把状态拼成一条 URL 编码串交回 App；支付宝官方文档明确
// 「此字段值不可作为支付是否成功的判断标准，最终支付结果以异步通知为准」。
//
public sealed record AlipayPayResult(
    string Status,
    string? Memo)
{
    public const string SuccessStatus = "9000";
    public const string CanceledStatus = "6001";

    public bool IsSuccess => string.Equals(Status, SuccessStatus, StringComparison.Ordinal);
    public bool IsCanceled => string.Equals(Status, CanceledStatus, StringComparison.Ordinal);
}
