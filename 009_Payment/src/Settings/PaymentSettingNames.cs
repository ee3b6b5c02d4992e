/*
 * Holds the setting keys for payment configuration, grouped into general options, web Alipay,
 * Alipay app payment and WeChat Pay. Every key is built by joining GroupName and a suffix with a
 * dot, so general keys read like "Payment.PointsPerYuan" and channel keys like
 * "Payment.Alipay.AppId". All gathers them into one flat array for code that needs to walk every
 * key together.
 */
namespace Payment.Settings;

/// <summary>
/// 支付相关系统设置项名称（存储于 AbpSettings 表）。
/// 值优先取 MySQL 中保存的配置，未保存时回退到配置文件 Payment:* 段。
/// </summary>
public static class PaymentSettingNames
{
    public const string GroupName = "Payment";

    /// <summary>通用设置。</summary>
    public static class General
    {
        public const string PublicBaseUrl = GroupName + ".PublicBaseUrl";
        public const string PointsPerYuan = GroupName + ".PointsPerYuan";
        public const string MinRechargeYuan = GroupName + ".MinRechargeYuan";
        public const string MaxRechargeYuan = GroupName + ".MaxRechargeYuan";
        public const string AllowCustomAmount = GroupName + ".AllowCustomAmount";
        public const string RechargePresets = GroupName + ".RechargePresets";

        /// <summary>支付宝/微信等真实渠道未就绪时，是否降级为模拟支付（默认开启）。</summary>
        public const string FallbackToMockWhenNotConfigured = GroupName + ".FallbackToMockWhenNotConfigured";
    }

    /// <summary>
    /// Web Alipay keys, kept apart from the AlipayApp keys below.
    /// </summary>
    public static class Alipay
    {
        public const string AppId = GroupName + ".Alipay.AppId";
        public const string PrivateKey = GroupName + ".Alipay.PrivateKey";
        public const string AlipayPublicKey = GroupName + ".Alipay.AlipayPublicKey";
        public const string Gateway = GroupName + ".Alipay.Gateway";
    }

    /// <summary>
    /// App 支付（客户端 SDK）使用的应用私钥与支付宝公钥。
    /// 与网页 PC 支付（<see cref="Alipay"/> 节）隔离。
    /// </summary>
    public static class AlipayApp
    {
        /// <summary>App 支付使用的应用 APPID。</summary>
        public const string AppId = GroupName + ".AlipayApp.AppId";
        /// <summary>
        /// App-payment keys live under "Payment.AlipayApp.", a separate prefix from
        /// "Payment.Alipay.", so the two sets never share a name.
        /// </summary>
        public const string PrivateKey = GroupName + ".AlipayApp.PrivateKey";
        public const string AlipayPublicKey = GroupName + ".AlipayApp.AlipayPublicKey";
    }

    public static class WeChat
    {
        public const string AppId = GroupName + ".WeChat.AppId";
        public const string MchId = GroupName + ".WeChat.MchId";
        public const string ApiV3Key = GroupName + ".WeChat.ApiV3Key";
        public const string MerchantSerialNo = GroupName + ".WeChat.MerchantSerialNo";
        public const string MerchantPrivateKey = GroupName + ".WeChat.MerchantPrivateKey";
        public const string PlatformCertificate = GroupName + ".WeChat.PlatformCertificate";
        public const string ApiBase = GroupName + ".WeChat.ApiBase";
    }

    /// <summary>
    /// Contains all 21 keys defined above: seven general, four Alipay, three Alipay app and seven
    /// WeChat; a key added to a nested class must also be appended here to be included.
    /// </summary>
    public static readonly string[] All =
    {
        General.PublicBaseUrl,
        General.PointsPerYuan,
        General.MinRechargeYuan,
        General.MaxRechargeYuan,
        General.AllowCustomAmount,
        General.RechargePresets,
        General.FallbackToMockWhenNotConfigured,
        Alipay.AppId, Alipay.PrivateKey, Alipay.AlipayPublicKey, Alipay.Gateway,
        AlipayApp.AppId, AlipayApp.PrivateKey, AlipayApp.AlipayPublicKey,
        WeChat.AppId, WeChat.MchId, WeChat.ApiV3Key,
        WeChat.MerchantSerialNo, WeChat.MerchantPrivateKey, WeChat.PlatformCertificate, WeChat.ApiBase
    };
}
