using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Payment.Recharge;

/// <summary>充值业务应用服务接口（前后台共用）。</summary>
public interface IRechargeAppService : IApplicationService
{
    // ===== 前台 =====

    /// <summary>获取当前用户钱包概览（余额 + 支付配置）。</summary>
    Task<MyWalletDto> GetMyWalletAsync();

    /// <summary>创建充值订单并返回支付会话（二维码/跳转）。</summary>
    Task<PaymentSessionDto> CreateOrderAsync(CreateRechargeOrderDto input);

    // ===== 通用 =====

    /// <summary>获取订单详情（前台仅本人，后台任意）。</summary>
    Task<RechargeOrderDto> GetOrderAsync(Guid id);

    /// <summary>按业务单号获取订单（用于支付结果页轮询）。</summary>
    Task<RechargeOrderDto> GetOrderByNoAsync(string orderNo);

    /// <summary>获取待支付订单的支付会话（二维码内容）。</summary>
    Task<PaymentSessionDto> GetPaymentSessionAsync(Guid id);

    /// <summary>取消待支付订单。</summary>
    Task<RechargeOrderDto> CancelOrderAsync(Guid id);

    // ===== 前台（Mock 调试） =====

    /// <summary>模拟支付成功（仅 Mock 渠道，调试用）。</summary>
    Task<RechargeOrderDto> MockPayAsync(Guid id);

    // ===== 后台 =====

    /// <summary>分页查询充值订单。</summary>
    Task<PagedResultDto<RechargeOrderDto>> GetListAsync(GetRechargeOrderListInput input);

    /// <summary>人工标记订单已支付（补单场景）。</summary>
    Task<RechargeOrderDto> MarkPaidAsync(Guid id);

    /// <summary>查询充值统计。</summary>
    Task<RechargeStatsDto> GetStatsAsync(GetRechargeStatsInput input);
}
