namespace Payment.Recharge;

/// <summary>
/// Allowed values for PaymentSessionDto.Mode; the client dispatches on these exact strings.
/// </summary>
public static class PaymentModes
{
    public const string QrCode = "QrCode";
    public const string Redirect = "Redirect";
    public const string App = "App";
}

/// <summary>支付方法会话信息（前端按 Mode 分发）。</summary>
public class PaymentSessionDto
{
    /// <summary>
    /// The null! only silences the nullable warning; whoever builds the session must set Order.
    /// </summary>
    public RechargeOrderDto Order { get; set; } = null!;

    /// <summary>二维码文本（如 weixin://wxpay/bizpayurl?pr=...）。</summary>
    public string? QrCodeContent { get; set; }

    /// <summary>已渲染好的二维码 SVG（data URI 形式）。</summary>
    public string? QrCodeImage { get; set; }

    /// <summary>跳转支付地址（页面支付表单 / H5 支付地址）。</summary>
    public string? PayUrl { get; set; }

    /// <summary>模式：QrCode / Redirect / App。</summary>
    public string Mode { get; set; } = PaymentModes.QrCode;

    /// <summary>给用户的提示信息。</summary>
    public string? Hint { get; set; }
}
