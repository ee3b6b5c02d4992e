namespace AIManagement.Workspaces;

/// <summary>
/// Tên các provider AI được hỗ trợ khi tạo Workspace.
/// </summary>
public static class AIProviderNames
{
    /// <summary>
    /// Providers are plain strings, so stored values must match these exact spellings.
    /// </summary>
    public const string OpenAI = "OpenAI";
    public const string Ollama = "Ollama";
    public const string DeepSeek = "DeepSeek";
}
