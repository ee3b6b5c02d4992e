/*
 * Contract for help documents: an index read, plus content read, save and delete for each
 * document, keyed by a string id rather than a Guid.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Labeling.HelpDocuments;

/// <summary>
/// 帮助文档服务：目录索引、内容读取 / 保存与删除。
/// </summary>
public interface IHelpDocumentAppService : IApplicationService
{
    Task<HelpDocumentIndexDto> GetIndexAsync();

    Task<HelpDocumentContentDto> GetContentAsync(string id);

    Task SaveContentAsync(string id, SaveHelpDocumentContentDto input);

    Task DeleteAsync(string id);
}
