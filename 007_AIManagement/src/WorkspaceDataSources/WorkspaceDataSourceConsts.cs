/*
 * Length limits for data source fields; the name allows 256, twice the 128 set for content type
 * and blob name.
 */
namespace AIManagement.WorkspaceDataSources;

public static class WorkspaceDataSourceConsts
{
    public const int MaxNameLength = 256;
    public const int MaxContentTypeLength = 128;
    public const int MaxBlobNameLength = 128;
    public const int MaxErrorMessageLength = 1024;
}
