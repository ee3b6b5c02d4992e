// Stand-in for the backend's external data sources (Labeling module): data-source profiles (HTTP API
// or database) in memory, per user and enterprise space (Caller.OwnerKey), and their fetches, whose
// rows StandInDataSource computes from the request; no outside call is made. Every method needs
// the ExternalDataSources entitlement.
using System.Text.RegularExpressions;
using BelreLia.StandIn.Server.Rpc;
using Labeling.Integrations;
using Membership.Entitlements;
using Volo.Abp;
using Volo.Abp.Application.Dtos;

namespace BelreLia.StandIn.Server.Services.Labeling;

public sealed partial class ExternalIntegrationAppService(CurrentCall call, IMemberEntitlementGuard entitlements) : IExternalIntegrationAppService
{
    private static readonly string[] PageSizeParameters = ["limit", "pageSize", "page_size", "size", "count", "rows", "top"];

    private sealed class Profile
    {
        public required Guid Id { get; init; }
        public required string Owner { get; init; }
        public required Guid CreatorId { get; init; }
        public required DateTime CreationTime { get; init; }
        public DateTime? LastModificationTime { get; set; }
        public Guid? LastModifierId { get; set; }
        public CreateExternalIntegrationDto Settings { get; set; } = new();
        public DateTime? LastFetchedAt { get; set; }
    }

    private readonly object _gate = new();
    private readonly List<Profile> _profiles = [];

    public Task<PagedResultDto<ExternalIntegrationDto>> GetListAsync(GetExternalIntegrationListInput input) => throw new NotSupportedException();

    /// <summary>
    /// The space's profiles by name. kind: "database" (or "sql") gives database profiles, any other
    /// value API profiles, null all.
    /// </summary>
    public async Task<ListResultDto<ExternalIntegrationLookupDto>> GetLookupAsync(bool onlyActive = true, string? kind = null)
    {
        var owner = await EnsureAllowedAsync();
        string? wanted = string.IsNullOrWhiteSpace(kind) ? null
            : kind.Trim().Equals("sql", StringComparison.OrdinalIgnoreCase) ? ExternalIntegrationKinds.Database
            : ExternalIntegrationKinds.Normalize(kind);
        lock (_gate)
        {
            var items = _profiles
                .Where(p => p.Owner == owner && (!onlyActive || p.Settings.IsActive) && (wanted == null || p.Settings.Kind == wanted))
                .OrderBy(p => p.Settings.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(p => new ExternalIntegrationLookupDto { Id = p.Id, Name = p.Settings.Name, Kind = p.Settings.Kind, SupportsPaging = ToDto(p).SupportsPaging })
                .ToList();
            return new ListResultDto<ExternalIntegrationLookupDto>(items);
        }
    }

    public async Task<ExternalIntegrationDto> GetAsync(Guid id)
    {
        var owner = await EnsureAllowedAsync();
        lock (_gate)
        {
            return ToDto(Find(owner, id));
        }
    }

    public async Task<ExternalIntegrationDto> CreateAsync(CreateExternalIntegrationDto input)
    {
        var owner = await EnsureAllowedAsync();
        var settings = Checked(input, keptConnectionString: null);
        lock (_gate)
        {
            var profile = new Profile
            {
                Id = Guid.NewGuid(), Owner = owner, CreatorId = call.Caller.RequireUser().Id, CreationTime = DateTime.UtcNow, Settings = settings,
            };
            _profiles.Add(profile);
            return ToDto(profile);
        }
    }

    /// <summary>Replaces the settings; a null or empty connection string keeps the stored one.</summary>
    public async Task<ExternalIntegrationDto> UpdateAsync(Guid id, UpdateExternalIntegrationDto input)
    {
        var owner = await EnsureAllowedAsync();
        lock (_gate)
        {
            var profile = Find(owner, id);
            profile.Settings = Checked(input, profile.Settings.ConnectionString);
            profile.LastModificationTime = DateTime.UtcNow;
            profile.LastModifierId = call.Caller.RequireUser().Id;
            return ToDto(profile);
        }
    }

    public async Task DeleteAsync(Guid id)
    {
        var owner = await EnsureAllowedAsync();
        lock (_gate)
        {
            _profiles.Remove(Find(owner, id));
        }
    }

    /// <summary>
    /// API profile: the fields of FieldMappings (else "name" and the parameter names) keyed by
    /// KeyField (else "id"); parameters are the profile's ParametersJson overridden by the input's,
    /// and every {placeholder} of the address and body must have one. Database profile: the
    /// columns of its SELECT. At most MaxRows rows.
    /// </summary>
    public async Task<ExternalDataResultDto> FetchAsync(Guid id, FetchExternalDataInput input)
    {
        var page = await FetchRowsAsync(id, input.Parameters, cursor: null, paged: false);
        return new ExternalDataResultDto { Fields = page.Fields, Records = page.Records };
    }

    /// <summary>The rows after the cursor (a row key; null: from the start), MaxRows at a time.</summary>
    public Task<ExternalDataPageDto> FetchPageAsync(Guid id, FetchExternalDataPageInput input) =>
        FetchRowsAsync(id, parameters: null, input.Cursor, paged: true);

    /// <summary>
    /// One fetch from an address given in full: fields "id", "name" and the names of the query
    /// string's and Parameters' values (Parameters win); a limit/pageSize/size/count/rows/top value
    /// caps the rows.
    /// </summary>
    public async Task<ExternalDataResultDto> FetchUrlAsync(FetchExternalUrlInput input)
    {
        await EnsureAllowedAsync();
        if (!Uri.TryCreate(input.Url?.Trim(), UriKind.Absolute, out var url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
        {
            throw RemoteError.Invalid("Url must be an absolute http or https address.", nameof(input.Url));
        }

        var method = (input.HttpMethod ?? "GET").Trim().ToUpperInvariant();
        if (method is not ("GET" or "POST"))
        {
            throw RemoteError.Invalid("HttpMethod must be GET or POST.", nameof(input.HttpMethod));
        }

        CheckHeaders(input.HeadersText);
        if (!string.IsNullOrWhiteSpace(input.DataPath) && !DataPath().IsMatch(input.DataPath.Trim()))
        {
            throw RemoteError.Invalid("DataPath must be a dot path such as $.data.items.", nameof(input.DataPath));
        }

        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            parameters[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
        }

        foreach (var (name, value) in input.Parameters ?? [])
        {
            parameters[name] = value;
        }

        int limit = StandInDataSource.SourceRows;
        foreach (var name in PageSizeParameters)
        {
            if (parameters.TryGetValue(name, out var text) && int.TryParse(text, out var size) && size > 0)
            {
                limit = StandInDataSource.Limit(size);
                break;
            }
        }

        var page = StandInDataSource.Rows(["id", "name", .. parameters.Keys], "id", parameters, cursor: null, limit);
        return new ExternalDataResultDto { Fields = page.Fields, Records = page.Records };
    }

    private async Task<ExternalDataPageDto> FetchRowsAsync(Guid id, IReadOnlyDictionary<string, string>? parameters, string? cursor, bool paged)
    {
        var owner = await EnsureAllowedAsync();
        CreateExternalIntegrationDto settings;
        lock (_gate)
        {
            settings = Find(owner, id).Settings;
        }

        if (!settings.IsActive)
        {
            throw new BusinessException("LabelPrinting:IntegrationInactive", $"数据源档案「{settings.Name}」已停用。");
        }

        var dto = new ExternalIntegrationDto { Kind = settings.Kind, KeyField = settings.KeyField, CursorParam = settings.CursorParam };
        if (paged && !dto.SupportsPaging)
        {
            throw RemoteError.Invalid(ExternalIntegrationKinds.IsDatabase(settings.Kind)
                ? "This profile can't be fetched page by page: it has no KeyField."
                : "This profile can't be fetched page by page: it needs KeyField and CursorParam.");
        }

        ExternalDataPageDto page;
        if (ExternalIntegrationKinds.IsDatabase(settings.Kind))
        {
            if (string.IsNullOrEmpty(settings.ConnectionString))
            {
                throw RemoteError.Invalid("The profile has no connection string.", "ConnectionString");
            }

            var columns = StandInDataSource.SelectColumns(settings.Sql ?? throw RemoteError.Invalid("The profile has no SQL.", "Sql"), out var rowCap);
            page = StandInDataSource.Rows(columns, settings.KeyField, null, cursor, Math.Min(settings.MaxRows, rowCap ?? int.MaxValue));
        }
        else
        {
            var values = StandInDataSource.ParametersOf(settings.ParametersJson);
            foreach (var (name, value) in parameters ?? new Dictionary<string, string>())
            {
                values[name] = value;
            }

            var missing = Placeholder().Matches(settings.BaseUrl + settings.Path + settings.RequestBodyTemplate)
                .Select(m => m.Groups[1].Value).FirstOrDefault(name => !values.ContainsKey(name));
            if (missing != null)
            {
                throw RemoteError.Invalid($"The request needs a value for {{{missing}}}.", "Parameters");
            }

            var fields = StandInDataSource.MappedFields(settings.FieldMappings);
            if (fields.Count == 0)
            {
                fields = ["name", .. values.Keys];
            }

            page = StandInDataSource.Rows(fields, string.IsNullOrWhiteSpace(settings.KeyField) ? "id" : settings.KeyField, values, cursor, settings.MaxRows);
        }

        lock (_gate)
        {
            if (_profiles.FirstOrDefault(p => p.Id == id) is { } fetched)
            {
                fetched.LastFetchedAt = DateTime.UtcNow;
            }
        }

        return page;
    }

    private async Task<string> EnsureAllowedAsync()
    {
        var caller = call.Caller;
        await entitlements.EnsureAsync(EntitlementKeys.ExternalDataSources, caller.RequireUser().Id);
        return caller.OwnerKey;
    }

    private Profile Find(string owner, Guid id) =>
        _profiles.FirstOrDefault(p => p.Id == id && p.Owner == owner)
        ?? throw RemoteError.NotFound("LabelPrinting:IntegrationNotFound", $"There is no data-source profile with id {id}.");

    /// <summary>A copy of the input with Kind normalised; database profiles need a known DbType and a read-only SELECT.</summary>
    private static CreateExternalIntegrationDto Checked(CreateExternalIntegrationDto input, string? keptConnectionString)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
        {
            throw RemoteError.Invalid("The name must not be empty.", nameof(input.Name));
        }

        var kind = ExternalIntegrationKinds.Normalize(input.Kind);
        string? dbType = null;
        if (kind == ExternalIntegrationKinds.Database)
        {
            dbType = input.DbType?.Trim().ToLowerInvariant();
            if (dbType == null || !DatabaseTypes.Known.Contains(dbType))
            {
                throw RemoteError.Invalid($"DbType must be one of {string.Join(", ", DatabaseTypes.Known)}.", nameof(input.DbType));
            }

            if (!string.IsNullOrWhiteSpace(input.Sql))
            {
                StandInDataSource.SelectColumns(input.Sql, out _);
            }
        }
        else
        {
            CheckHeaders(input.HeadersText);
        }

        StandInDataSource.ParametersOf(input.ParametersJson);
        StandInDataSource.MappedFields(input.FieldMappings);
        return new CreateExternalIntegrationDto
        {
            Name = input.Name.Trim(), Kind = kind, DbType = dbType,
            ConnectionString = string.IsNullOrEmpty(input.ConnectionString) ? keptConnectionString : input.ConnectionString,
            Sql = input.Sql, KeyField = Blank(input.KeyField), CursorParam = Blank(input.CursorParam), NextCursorPath = Blank(input.NextCursorPath),
            SystemType = input.SystemType ?? "", LabelCategory = input.LabelCategory ?? "", LabelName = input.LabelName ?? "",
            BaseUrl = input.BaseUrl ?? "", Path = input.Path ?? "", HttpMethod = string.IsNullOrWhiteSpace(input.HttpMethod) ? "GET" : input.HttpMethod.Trim().ToUpperInvariant(),
            ContentType = input.ContentType, HeadersText = input.HeadersText, RequestBodyTemplate = input.RequestBodyTemplate,
            ParametersJson = input.ParametersJson, DataPath = input.DataPath, FieldMappings = input.FieldMappings,
            MaxRows = input.MaxRows, TimeoutSeconds = input.TimeoutSeconds, Remark = input.Remark, IsActive = input.IsActive,
        };
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Each non-blank line must be "Key: Value".</summary>
    private static void CheckHeaders(string? headersText)
    {
        foreach (var line in (headersText ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (line.IndexOf(':') <= 0)
            {
                throw RemoteError.Invalid($"The header line '{line}' is not 'Key: Value'.", "HeadersText");
            }
        }
    }

    private static ExternalIntegrationDto ToDto(Profile profile)
    {
        var s = profile.Settings;
        return new ExternalIntegrationDto
        {
            Id = profile.Id, CreationTime = profile.CreationTime, CreatorId = profile.CreatorId,
            LastModificationTime = profile.LastModificationTime, LastModifierId = profile.LastModifierId,
            Name = s.Name, Kind = s.Kind, DbType = s.DbType, Sql = s.Sql, KeyField = s.KeyField, CursorParam = s.CursorParam,
            NextCursorPath = s.NextCursorPath, HasConnectionString = !string.IsNullOrEmpty(s.ConnectionString),
            ConnectionStringPreview = Mask(s.ConnectionString), SystemType = s.SystemType!, LabelCategory = s.LabelCategory!,
            LabelName = s.LabelName!, BaseUrl = s.BaseUrl, Path = s.Path, HttpMethod = s.HttpMethod, ContentType = s.ContentType,
            HeadersText = s.HeadersText, RequestBodyTemplate = s.RequestBodyTemplate, ParametersJson = s.ParametersJson,
            DataPath = s.DataPath, FieldMappings = s.FieldMappings, MaxRows = s.MaxRows, TimeoutSeconds = s.TimeoutSeconds,
            LastFetchedAt = profile.LastFetchedAt, Remark = s.Remark, IsActive = s.IsActive,
        };
    }

    /// <summary>"Server=db;Password=secret" gives "Server=db;Password=******": secrets and user names are masked.</summary>
    private static string? Mask(string? connectionString)
    {
        if (string.IsNullOrEmpty(connectionString))
        {
            return null;
        }

        return string.Join(';', connectionString.Split(';').Select(part =>
        {
            var equals = part.IndexOf('=');
            if (equals <= 0)
            {
                return part;
            }

            var key = part[..equals].Trim().ToLowerInvariant();
            return key is "password" or "pwd" or "user id" or "uid" or "user" or "username" or "user name"
                ? part[..(equals + 1)] + "******"
                : part;
        }));
    }

    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex Placeholder();

    [GeneratedRegex(@"^\$?(\.?[\w-]+(\[\d+\])?)*$")]
    private static partial Regex DataPath();
}
