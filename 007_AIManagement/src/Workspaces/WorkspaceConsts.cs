/*
 * Length limits for workspace fields, from 64 for the provider up to 8000 for the system prompt,
 * the same as the agent limit. Vector store settings are capped at 2048.
 */
namespace AIManagement.Workspaces;

public static class WorkspaceConsts
{
    public const int MaxNameLength = 128;
    public const int MaxProviderLength = 64;
    public const int MaxModelNameLength = 128;
    public const int MaxApiKeyLength = 1024;
    public const int MaxApiBaseUrlLength = 512;
    public const int MaxSystemPromptLength = 8000;
    public const int MaxDescriptionLength = 512;
    public const int MaxApplicationNameLength = 128;
    public const int MaxRequiredPermissionNameLength = 256;
    public const int MaxVectorStoreSettingsLength = 2048;
}
