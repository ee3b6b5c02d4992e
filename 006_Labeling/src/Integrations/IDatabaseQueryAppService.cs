using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;

namespace Labeling.Integrations;

/// <summary>
/// 数据库类型（Sql 形态）对接的数据预览服务契约。
///
/// 调用方显式传入数据库连接（SqlServer/MySql）+ 受控 SELECT 模板 + 分页方式；
/// 行数硬截断在扁平结果集合大小，不会把整库拖回业务模块。
/// </summary>
public interface IDatabaseQueryAppService : IApplicationService
{
    /// <summary>
    /// Rows default to ExternalIntegrationConsts.DefaultMaxRows (200) and are held to MaxMaxRows
    /// (1000).
    /// </summary>
    Task<DatabaseQueryResultDto> QueryAsync(QueryDatabaseInput input);
}
