// Stand-in for the backend's direct database query (Labeling module): no database is opened. The
// rows are StandInDataSource's table with the columns of the SELECT list, after the cursor on the
// key field, up to the limit. Needs the ExternalDataSources entitlement.
using BelreLia.StandIn.Server.Rpc;
using Labeling.Integrations;
using Membership.Entitlements;

namespace BelreLia.StandIn.Server.Services.Labeling;

public sealed class DatabaseQueryAppService(CurrentCall call, IMemberEntitlementGuard entitlements) : IDatabaseQueryAppService
{
    /// <summary>
    /// DbType must be one of DatabaseTypes.Known (any case); the SQL one read-only SELECT. Limit:
    /// 0 or less gives 200, at most 1000, and a TOP/LIMIT/FETCH FIRST in the SQL caps it too.
    /// </summary>
    public async Task<DatabaseQueryResultDto> QueryAsync(QueryDatabaseInput input)
    {
        await entitlements.EnsureAsync(EntitlementKeys.ExternalDataSources, call.Caller.RequireUser().Id);

        var dbType = input.DbType?.Trim().ToLowerInvariant();
        if (dbType == null || !DatabaseTypes.Known.Contains(dbType))
        {
            throw RemoteError.Invalid($"DbType must be one of {string.Join(", ", DatabaseTypes.Known)}.", nameof(input.DbType));
        }

        if (string.IsNullOrWhiteSpace(input.ConnectionString))
        {
            throw RemoteError.Invalid("The connection string must not be empty.", nameof(input.ConnectionString));
        }

        var columns = StandInDataSource.SelectColumns(input.Sql ?? "", out var rowCap);
        var limit = Math.Min(StandInDataSource.Limit(input.Limit), rowCap ?? int.MaxValue);
        var rows = StandInDataSource.Rows(columns, input.KeyField, null, input.Cursor, limit);
        return new DatabaseQueryResultDto { Fields = rows.Fields, Records = rows.Records, Provider = "stand-in " + dbType };
    }
}
