using Avalonia.Controls;

namespace BelreLia.Views;

/// <summary>会员中心：浏览→建订单→扫码支付→取消</summary>
public partial class MembershipDialog : UserControl, BelreLia.Controls.IOverlayPageBack
{
}
