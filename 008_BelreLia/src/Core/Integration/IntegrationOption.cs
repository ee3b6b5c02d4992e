/*
 * A record of id, name and address whose string form is the name.
 */
namespace BelreLia.Core.Integration;

/// <summary>界面拿到的业务列表投影。</summary>
public sealed record IntegrationOption(Guid Id, string Name, string? Address)
{
    public override string ToString() => Name;
}
