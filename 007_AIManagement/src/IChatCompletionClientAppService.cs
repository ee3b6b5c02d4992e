/*
 * Chat completion contract that picks the target workspace by its name rather than by id.
 */
using System.Threading.Tasks;
using AIManagement.Workspaces;

namespace AIManagement;

public interface IChatCompletionClientAppService
{
    Task<ChatCompletionResponseDto> ChatCompletionsAsync(
        string workspaceName,
        ChatCompletionRequestDto input);
}
