/*
 * CRUD service for language texts keyed by Guid, wired to the create, update, list and result
 * DTOs, plus a bulk read that groups texts per culture.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Languages.LanguageTexts;

public interface ILanguageTextAppService : ICrudAppService<LanguageTextDto, System.Guid, GetLanguageTextListInput, CreateLanguageTextDto, UpdateLanguageTextDto>
{
    Task<List<GetLocalizationTextsOutput>> GetByCulturesAsync(string? cultureNames = null);
}
