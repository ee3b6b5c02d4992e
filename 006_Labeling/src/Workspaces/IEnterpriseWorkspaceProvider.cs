using System;
using System.Threading.Tasks;

namespace Labeling.Workspaces;

/// <summary>
/// 企业工作区提供者（宿主实现）。
/// 按当前登录用户解析其所属企业，供标签模块归集单一资源池。
/// </summary>
public interface IEnterpriseWorkspaceProvider
{
    /// <summary>
    /// 当前登录用户所属企业的 Id；企业未绑定/解析失败时返回 null。
    /// </summary>
    Task<Guid?> GetCurrentEnterpriseIdAsync();

    /// <summary>
    /// AI 用量配额归口租户（企业）。
    /// 企业未绑定时返回其本人。
    /// </summary>
    Task<Guid> GetQuotaOwnerIdAsync();
}
