/*
 * Holds constant names for this module's remote service and its module route name.
 */
namespace AIManagement;

public class AIManagementRemoteServiceConsts
{
    public const string RemoteServiceName = "Default";

    public const string ModuleName = "ai-management";
}
