/*
 * Carries the whole payment configuration between the settings service and its clients, flattening
 * the PaymentSettingNames keys into one property each and adding read-only checks that report
 * whether each channel has the credentials it needs.
 */
namespace Payment.Settings;

/// <summary>
/// 系统设置中的支付配置（敏感字段脱敏）。
/// </summary>
public class PaymentSettingsDto
{
    // ===== 通用 =====
    /// <summary>支付回调对外可访问的基础地址。</summary>
    public string? PublicBaseUrl { get; set; }

    /// <summary>1 元兑换积分数。</summary>
    public int PointsPerYuan { get; set; }

    /// <summary>用户自助充值：可自定义任意金额。</summary>
    public bool AllowCustomAmount { get; set; } = true;
    public decimal MinRechargeYuan { get; set; }
    public decimal MaxRechargeYuan { get; set; }

    /// <summary>勾选：支付宝、微信等渠道未配置时静默降级模拟支付。</summary>
    public bool FallbackToMockWhenNotConfigured { get; set; } = true;

    // ===== 支付宝 =====
    public string? AlipayAppId { get; set; }
    public string? AlipayPrivateKey { get; set; }
    public string? AlipayPublicKey { get; set; }

    public string? AlipayAppAppId { get; set; }

    public string? AlipayAppPrivateKey { get; set; }

    public string? AlipayAppPublicKey { get; set; }

    /// <summary>
    /// The Alipay gateway and WeChat API base start with default endpoint addresses, so on a new
    /// instance they are never null.
    /// </summary>
    public string AlipayGateway { get; set; } = "https://openapi.alipay.com/gateway.do";

    // ===== 微信 =====
    public string? WeChatAppId { get; set; }
    public string? WeChatMchId { get; set; }
    public string? WeChatApiV3Key { get; set; }
    public string? WeChatMerchantSerialNo { get; set; }
    public string? WeChatMerchantPrivateKey { get; set; }
    public string? WeChatPlatformCertificate { get; set; }
    public string WeChatApiBase { get; set; } = "https://api.mch.weixin.qq.com";

    /// <summary>
    /// Only the app id, private key and public key count; whitespace-only values count as missing,
    /// and Gateway is not checked.
    /// </summary>
    public bool AlipayIsConfigured =>
        !string.IsNullOrWhiteSpace(AlipayAppId) &&
        !string.IsNullOrWhiteSpace(AlipayPrivateKey) &&
        !string.IsNullOrWhiteSpace(AlipayPublicKey);

    /// <summary>
    /// Unlike the web check, app payment needs only the app id and private key; AlipayAppPublicKey
    /// is not required.
    /// </summary>
    public bool AlipayAppIsConfigured =>
        !string.IsNullOrWhiteSpace(AlipayAppAppId) &&
        !string.IsNullOrWhiteSpace(AlipayAppPrivateKey);

    /// <summary>
    /// Requires five fields; the platform certificate and API base are not checked, so WeChat
    /// counts as configured without a certificate.
    /// </summary>
    public bool WeChatIsConfigured =>
        !string.IsNullOrWhiteSpace(WeChatAppId) &&
        !string.IsNullOrWhiteSpace(WeChatMchId) &&
        !string.IsNullOrWhiteSpace(WeChatApiV3Key) &&
        !string.IsNullOrWhiteSpace(WeChatMerchantSerialNo) &&
        !string.IsNullOrWhiteSpace(WeChatMerchantPrivateKey);

    /// <summary>内置充值档位（元，逗号分隔）。</summary>
    public string RechargePresets { get; set; } = string.Empty;

    /// <summary>MySQL 中未保存、实际来自配置文件的键。</summary>
    public List<string> InheritedFromConfiguration { get; set; } = new();
}
