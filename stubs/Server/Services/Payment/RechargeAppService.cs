// Stand-in for the backend's recharge and payment (009_Payment): the wallet of the caller (free level,
// the points MembershipState holds) and recharge orders kept in memory per user. Orders are created
// and STAY UNPAID: the payment session carries a text computed from the order and its QR code, no
// channel is asked, and nothing marks an order paid (mock pay is refused). A pending order closes when it
// expires or is cancelled.
using System.Collections.Concurrent;
using BelreLia.StandIn.Server.Rpc;
using BelreLia.StandIn.Server.Services.Labeling;
using BelreLia.StandIn.Server.Services.Membership;
using Membership;
using Payment;
using Payment.Recharge;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using ZXing;
using ZXing.Common;

namespace BelreLia.StandIn.Server.Services.Payment;

public sealed class RechargeAppService(CurrentCall call, MembershipState membership, MembershipPlanAppService plans) : IRechargeAppService
{
    /// <summary>The channels the wallet offers; Mock is not among them (the stand-in takes no payment).</summary>
    public static readonly IReadOnlyList<string> Channels = [PaymentChannels.Alipay, PaymentChannels.WeChatPay];

    public const decimal MinRechargeYuan = 1m;
    public const decimal MaxRechargeYuan = 100000m;

    private readonly ConcurrentDictionary<Guid, RechargeOrderDto> _orders = new();
    private int _sequence;

    public Task<MyWalletDto> GetMyWalletAsync()
    {
        var account = membership.Snapshot(call.Caller.RequireUser().Id);
        return Task.FromResult(new MyWalletDto
        {
            Balance = account.Balance, TotalRecharged = account.TotalRecharged, TotalConsumed = account.TotalConsumed,
            TotalExpired = account.TotalExpired, MemberLevel = account.MemberLevel, MemberExpireTime = account.MemberExpireTime,
            PointsPerYuan = PaymentConsts.DefaultPointsPerYuan,
            AvailableChannels = Channels.ToList(),
            RechargePresets = PaymentConsts.DefaultRechargePresets.ToList(),
            AllowCustomAmount = true, MinRechargeYuan = MinRechargeYuan, MaxRechargeYuan = MaxRechargeYuan,
        });
    }

    /// <summary>
    /// A plan order (PlanId) costs the plan's price and brings its bonus points; a point recharge
    /// costs AmountYuan (within the wallet's limits) and brings PointsPerYuan points a yuan.
    /// </summary>
    public Task<PaymentSessionDto> CreateOrderAsync(CreateRechargeOrderDto input)
    {
        var user = call.Caller.RequireUser();
        var channel = PaymentChannels.All.FirstOrDefault(c => c.Equals(input.Channel?.Trim(), StringComparison.OrdinalIgnoreCase))
                      ?? throw new BusinessException(PaymentErrorCodes.PaymentChannelNotSupported, $"不支持的支付渠道：{input.Channel}");
        if (!Channels.Contains(channel))
        {
            throw new BusinessException(PaymentErrorCodes.PaymentChannelNotConfigured, $"「{PaymentChannels.GetDisplayName(channel)}」未配置：替身服务不支持模拟支付。");
        }

        var now = DateTime.UtcNow;
        var order = new RechargeOrderDto
        {
            Id = Guid.NewGuid(), UserId = user.Id, UserName = user.UserName, Channel = channel, Status = OrderStatus.Pending,
            OrderNo = $"R{now:yyyyMMddHHmmss}{Interlocked.Increment(ref _sequence) % 10000:D4}",
            ExpireTime = now.AddMinutes(PaymentConsts.OrderExpireMinutes), CreationTime = now,
        };
        if (input.PlanId is { } planId)
        {
            var plan = plans.Find(planId) ?? throw new BusinessException(MembershipErrorCodes.MembershipPlanNotFound, "会员方案不存在。");
            if (!plan.IsActive)
            {
                throw new BusinessException(MembershipErrorCodes.MembershipPlanInactive, $"会员方案「{plan.Name}」已停用，不可购买。");
            }

            if (plan.Level >= MemberLevels.Enterprise && membership.Options.EnterpriseRequiresContact)
            {
                throw new BusinessException(MembershipErrorCodes.MembershipPlanRequiresContact, $"「{plan.Name}」需联系销售开通。")
                    .WithData("salesContactPath", membership.Options.SalesContactPath);
            }

            order.OrderType = OrderTypes.Membership;
            order.PlanId = plan.Id;
            order.PlanName = plan.Name;
            order.AmountYuan = plan.PriceYuan;
            order.Points = plan.BonusPoints;
            order.Subject = $"{plan.Name}（{plan.LevelDisplayName}，{plan.DurationDays} 天）";
        }
        else
        {
            var amount = decimal.Round(input.AmountYuan, 2);
            if (amount < MinRechargeYuan || amount > MaxRechargeYuan)
            {
                throw new BusinessException(PaymentErrorCodes.OrderAmountInvalid, $"充值金额须在 {MinRechargeYuan:0.##}–{MaxRechargeYuan:0.##} 元之间。");
            }

            order.OrderType = OrderTypes.PointRecharge;
            order.AmountYuan = amount;
            order.Points = (int)(amount * PaymentConsts.DefaultPointsPerYuan);
            order.Subject = $"积分充值 {order.Points:N0} 积分";
        }

        order.AmountCents = (int)(order.AmountYuan * 100);
        _orders[order.Id] = order;
        return Task.FromResult(Session(order));
    }

    public Task<RechargeOrderDto> GetOrderAsync(Guid id) => Task.FromResult(Current(FindOwn(id)));

    /// <summary>Only a pending order is cancelled (closed).</summary>
    public Task<RechargeOrderDto> CancelOrderAsync(Guid id)
    {
        var order = FindOwn(id);
        lock (order)
        {
            if (Current(order).Status != OrderStatus.Pending)
            {
                throw new BusinessException(PaymentErrorCodes.OrderNotPayable, $"订单 {order.OrderNo} 不是待支付状态（{order.StatusDisplayName}），不能取消。");
            }

            order.Status = OrderStatus.Closed;
            order.Remark = "用户取消";
            return Task.FromResult(Copy(order));
        }
    }

    /// <summary>Refused for every order: the stand-in never pays one.</summary>
    public Task<RechargeOrderDto> MockPayAsync(Guid id)
    {
        var order = FindOwn(id);
        throw new BusinessException(PaymentErrorCodes.PaymentChannelNotConfigured, $"替身服务不支持模拟支付：订单 {order.OrderNo} 保持待支付。");
    }

    public Task<RechargeOrderDto> GetOrderByNoAsync(string orderNo) => throw new NotSupportedException();

    public Task<PaymentSessionDto> GetPaymentSessionAsync(Guid id) => throw new NotSupportedException();

    public Task<PagedResultDto<RechargeOrderDto>> GetListAsync(GetRechargeOrderListInput input) => throw new NotSupportedException();

    public Task<RechargeOrderDto> MarkPaidAsync(Guid id) => throw new NotSupportedException();

    public Task<RechargeStatsDto> GetStatsAsync(GetRechargeStatsInput input) => throw new NotSupportedException();

    /// <summary>A QR text that names the channel, order number and amount, and its QR code as a PNG data URL; no pay URL.</summary>
    private static PaymentSessionDto Session(RechargeOrderDto order)
    {
        var content = $"standin-pay://{order.Channel.ToLowerInvariant()}/{order.OrderNo}?amountCents={order.AmountCents}&points={order.Points}";
        var qr = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new EncodingOptions { Width = 240, Height = 240, Margin = 1 } }.Write(content);
        return new PaymentSessionDto
        {
            Order = Copy(order),
            Mode = PaymentModes.QrCode,
            QrCodeContent = content,
            QrCodeImage = "data:image/png;base64," + Convert.ToBase64String(LabelThumbnail.EncodePng(qr.Pixels, qr.Width, qr.Height)),
            Hint = $"替身服务不收款：订单 {order.OrderNo}（¥{order.AmountYuan:0.##}）保持待支付，{order.ExpireTime:HH:mm} (UTC) 后关闭。",
        };
    }

    private RechargeOrderDto FindOwn(Guid id)
    {
        var userId = call.Caller.RequireUser().Id;
        return _orders.TryGetValue(id, out var order) && order.UserId == userId
            ? order
            : throw RemoteError.NotFound(PaymentErrorCodes.OrderNotFound, $"There is no recharge order with id {id}.");
    }

    /// <summary>The order as it stands now: a pending order past its expiry is closed.</summary>
    private static RechargeOrderDto Current(RechargeOrderDto order)
    {
        lock (order)
        {
            if (order.Status == OrderStatus.Pending && order.ExpireTime <= DateTime.UtcNow)
            {
                order.Status = OrderStatus.Closed;
                order.Remark = "超时未支付";
            }

            return Copy(order);
        }
    }

    private static RechargeOrderDto Copy(RechargeOrderDto o) => new()
    {
        Id = o.Id, UserId = o.UserId, UserName = o.UserName, OrderNo = o.OrderNo, OrderType = o.OrderType, PlanId = o.PlanId,
        PlanName = o.PlanName, AmountYuan = o.AmountYuan, AmountCents = o.AmountCents, Points = o.Points, Channel = o.Channel,
        Status = o.Status, Subject = o.Subject, ExpireTime = o.ExpireTime, Remark = o.Remark, CreationTime = o.CreationTime,
    };
}
