/*
 * Defines a permission tree for managing language texts: one group, a LanguageTexts parent and
 * Create, Update and Delete children. Display names come from the Languages resource.
 */
using Languages.Localization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;

namespace Languages.Permissions;

public class LanguagesPermissionDefinitionProvider : PermissionDefinitionProvider
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var myGroup = context.AddGroup(LanguagesPermissions.GroupName, L("Permission:Languages"));
        var languageTexts = myGroup.AddPermission(LanguagesPermissions.LanguageTexts.Default, L("Permission:LanguageTexts"));
        // Each child is marked MultiTenancySides.Both, so it applies on host and tenant sides,
        // while the parent and group pass no side argument.
        languageTexts.AddChild(LanguagesPermissions.LanguageTexts.Create, L("Permission:LanguageTexts.Create"), multiTenancySide: MultiTenancySides.Both);
        languageTexts.AddChild(LanguagesPermissions.LanguageTexts.Update, L("Permission:LanguageTexts.Update"), multiTenancySide: MultiTenancySides.Both);
        languageTexts.AddChild(LanguagesPermissions.LanguageTexts.Delete, L("Permission:LanguageTexts.Delete"), multiTenancySide: MultiTenancySides.Both);
    }
    /// <summary>
    /// Builds a display name as a key into LanguagesResource, resolved when the name is shown.
    /// </summary>
    private static LocalizableString L(string name)
    {
        return LocalizableString.Create<LanguagesResource>(name);
    }
}
