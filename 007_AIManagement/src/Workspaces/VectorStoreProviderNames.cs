namespace AIManagement.Workspaces;

/// <summary>
/// Tên các Vector Store provider được hỗ trợ.
/// </summary>
public static class VectorStoreProviderNames
{
    /// <summary>
    /// Qdrant — vector database open-source.
    /// </summary>
    public const string Qdrant = "Qdrant";
}
