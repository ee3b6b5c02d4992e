/*
 * Data shapes for recharge orders: the order as returned to clients, the input for creating one,
 * the paged list filter and a refund reason. Type, channel and status travel as the code strings
 * from PaymentConsts, and each has a read-only display name derived from it.
 */
using Volo.Abp.Application.Dtos;

namespace Payment.Recharge;

/// <summary>充值订单。</summary>
public class RechargeOrderDto : EntityDto<Guid>
{
    public Guid UserId { get; set; }
    public string? UserName { get; set; }

    public string OrderNo { get; set; } = string.Empty;

    public string OrderType { get; set; } = string.Empty;

    /// <summary>
    /// Returns the Chinese label for a known order type; like the channel and status labels below,
    /// an unrecognized string is shown as is.
    /// </summary>
    public string OrderTypeDisplayName => Payment.OrderTypes.GetDisplayName(OrderType);

    /// <summary>会员方案 ID（购买会员时填列）。</summary>
    public Guid? PlanId { get; set; }

    /// <summary>会员方案名称。</summary>
    public string? PlanName { get; set; }

    public decimal AmountYuan { get; set; }

    public int AmountCents { get; set; }

    public int Points { get; set; }

    public string Channel { get; set; } = string.Empty;

    public string ChannelDisplayName => Payment.PaymentChannels.GetDisplayName(Channel);

    public string Status { get; set; } = string.Empty;

    public string StatusDisplayName => Payment.OrderStatus.GetDisplayName(Status);

    public string Subject { get; set; } = string.Empty;

    public string? ExternalTradeNo { get; set; }

    public DateTime? PaidAt { get; set; }

    public DateTime ExpireTime { get; set; }

    public string? Remark { get; set; }

    public DateTime CreationTime { get; set; }
}

/// <summary>创建充值订单输入。</summary>
public class CreateRechargeOrderDto
{
    /// <summary>
    /// A new input starts with Channel set to Mock and UseAppPay false, so a request that leaves
    /// them out asks for mock payment.
    /// </summary>
    public decimal AmountYuan { get; set; }

    /// <summary>命中档位时使用档位 ID。</summary>
    public Guid? PlanId { get; set; }

    /// <summary>支付渠道：Mock / Alipay / WeChatPay。</summary>
    public string Channel { get; set; } = PaymentChannels.Mock;

    /// <summary>是否使用 App 支付。</summary>
    public bool UseAppPay { get; set; }
}

/// <summary>充值订单查询输入。</summary>
public class GetRechargeOrderListInput : PagedAndSortedResultRequestDto
{
    /// <summary>
    /// Paging and sorting fields come from PagedAndSortedResultRequestDto; this class adds optional
    /// text, status and channel filters and the MineOnly flag.
    /// </summary>
    public string? Filter { get; set; }

    public string? Status { get; set; }

    public string? Channel { get; set; }

    /// <summary>为 true 时仅返回当前登录用户的订单。</summary>
    public bool MineOnly { get; set; }
}

/// <summary>退款请求。</summary>
public class RefundOrderDto
{
    /// <summary>退款原因。</summary>
    public string? Remark { get; set; }
}
