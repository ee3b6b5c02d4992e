namespace BelreLia.Services.Payments;

//
// 支付宝 App 支付：把服务端签好的 orderInfo 交给支付宝客户端，交回客户端给的状态。
// 只在装有支付宝客户端的平台注册；桌面端没有，会员对话框改走扫码支付。
//
public interface IAlipayAppPayer
{
    Task<AlipayPayResult> PayAsync(string orderInfo, CancellationToken cancellationToken);
}
