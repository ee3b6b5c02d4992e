namespace BelreLia.Core.Persistence;

/// <summary>
/// 会话 / 草稿的外部存储（按账号隔离）。logicalName 是逻辑文件名，如 "designer-session.json"。
/// </summary>
public interface IDesignerSessionStorage
{
    /// <summary>没有存过时返回 null。</summary>
    string? Read(string logicalName);

    void Write(string logicalName, string text);

    void Delete(string logicalName);
}
