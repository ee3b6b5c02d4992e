// Stand-in for the backend's language texts (Languages module): the "Backend" resource texts per
// culture, which the app preloads before sign-in (so they are served anonymously). Only
// GetByCulturesAsync is called; the admin CRUD is not served.
using BelreLia.StandIn.Server.Rpc;
using Languages;
using Languages.LanguageTexts;
using Volo.Abp.Application.Dtos;

namespace BelreLia.StandIn.Server.Services.Languages;

[AnonymousCalls]
public sealed class LanguageTextAppService : ILanguageTextAppService
{
    private readonly List<LanguageTextDto> _texts = [];

    public LanguageTextAppService()
    {
        Seed("zh-Hans", ("Welcome", "欢迎使用 BelreLia"), ("StandInServer", "本地替身服务"));
        Seed("en", ("Welcome", "Welcome to BelreLia"), ("StandInServer", "Local stand-in server"));
        Seed("zh-Hant", ("Welcome", "歡迎使用 BelreLia"), ("StandInServer", "本地替身服務"));
        Seed("ja", ("Welcome", "BelreLia へようこそ"), ("StandInServer", "ローカル代替サーバー"));
        Seed("ko", ("Welcome", "BelreLia에 오신 것을 환영합니다"), ("StandInServer", "로컬 대체 서버"));
        Seed("de", ("Welcome", "Willkommen bei BelreLia"), ("StandInServer", "Lokaler Ersatzserver"));
        Seed("vi", ("Welcome", "Chào mừng đến với BelreLia"), ("StandInServer", "Máy chủ thay thế cục bộ"));
    }

    /// <summary>
    /// Comma-separated culture names, trimmed and de-duplicated ignoring case (null or blank: all);
    /// one entry per requested culture that has texts.
    /// </summary>
    public Task<List<GetLocalizationTextsOutput>> GetByCulturesAsync(string? cultureNames = null)
    {
        var requested = string.IsNullOrWhiteSpace(cultureNames)
            ? _texts.Select(t => t.CultureName).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : cultureNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var result = new List<GetLocalizationTextsOutput>();
        lock (_texts)
        {
            foreach (var culture in requested)
            {
                var texts = _texts
                    .Where(t => t.ResourceName == LanguagesConsts.HostResourceName && string.Equals(t.CultureName, culture, StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(t => t.Name, t => t.Value);
                if (texts.Count > 0)
                {
                    result.Add(new GetLocalizationTextsOutput { CultureName = culture, Texts = texts });
                }
            }
        }

        return Task.FromResult(result);
    }

    public Task<LanguageTextDto> GetAsync(Guid id) => throw new NotSupportedException();

    public Task<PagedResultDto<LanguageTextDto>> GetListAsync(GetLanguageTextListInput input) => throw new NotSupportedException();

    public Task<LanguageTextDto> CreateAsync(CreateLanguageTextDto input) => throw new NotSupportedException();

    public Task<LanguageTextDto> UpdateAsync(Guid id, UpdateLanguageTextDto input) => throw new NotSupportedException();

    public Task DeleteAsync(Guid id) => throw new NotSupportedException();

    private void Seed(string culture, params (string Name, string Value)[] texts)
    {
        foreach (var (name, value) in texts)
        {
            _texts.Add(new LanguageTextDto
            {
                Id = Guid.NewGuid(), ResourceName = LanguagesConsts.HostResourceName, CultureName = culture, Name = name, Value = value,
            });
        }
    }
}
