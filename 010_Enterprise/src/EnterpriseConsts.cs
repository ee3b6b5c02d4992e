/*
 * Length limits for enterprise fields, and the request header name a client uses to pick its
 * current enterprise.
 */
namespace Enterprise;

public static class EnterpriseConsts
{
    public const int MaxNameLength = 128;
    public const int MaxRoleLength = 32;
    public const int MaxStatusLength = 16;
    public const int MaxRemarkLength = 512;

    // 客户端通过此 header 指定本次请求代表哪个企业（企业不是租户，是用户的身份维度）
    public const string CurrentEnterpriseHeaderName = "X-Enterprise-Id";
}
