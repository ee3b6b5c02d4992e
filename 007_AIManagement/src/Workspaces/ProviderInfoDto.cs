/*
 * Describes an AI provider: its key, display name and whether it supports embeddings.
 */
namespace AIManagement.Workspaces;

public class ProviderInfoDto
{
    public string Name { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
    public bool SupportsEmbeddings { get; set; }
}
