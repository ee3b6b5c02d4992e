/*
 * Remote service name and route module name for this module.
 */
namespace Languages;

public class LanguagesRemoteServiceConsts
{
    public const string RemoteServiceName = "Languages";

    public const string ModuleName = "languages";
}
