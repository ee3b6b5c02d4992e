/*
 * Registers the LabelLibrary permission group with two parent permissions, Documents and Folders.
 * Each parent has Create, Update and Delete children, and every display name is resolved through
 * LabelLibraryResource.
 */
using Labeling.Localization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Localization;

namespace Labeling.Permissions;

/// <summary>
/// 标签库相关权限定义。
///
/// 仅定义权限，不做任何授权检查。
/// </summary>
public class LabelLibraryPermissionDefinitionProvider : PermissionDefinitionProvider
{
    /// <summary>
    /// Children are attached to their parent permission object, so each action appears beneath its
    /// Documents or Folders entry.
    /// </summary>
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = context.AddGroup("LabelLibrary", L("Permission:LabelLibrary"));

        var documents = group.AddPermission("LabelLibrary.Documents", L("Permission:Documents"));
        documents.AddChild("LabelLibrary.Documents.Create", L("Permission:Create"));
        documents.AddChild("LabelLibrary.Documents.Update", L("Permission:Update"));
        documents.AddChild("LabelLibrary.Documents.Delete", L("Permission:Delete"));

        var folders = group.AddPermission("LabelLibrary.Folders", L("Permission:Folders"));
        folders.AddChild("LabelLibrary.Folders.Create", L("Permission:Create"));
        folders.AddChild("LabelLibrary.Folders.Update", L("Permission:Update"));
        folders.AddChild("LabelLibrary.Folders.Delete", L("Permission:Delete"));
    }

    /// <summary>
    /// Child keys such as Permission:Create are shared by Documents and Folders, so one resource
    /// entry labels both sets of children.
    /// </summary>
    private static LocalizableString L(string name) =>
        LocalizableString.Create<LabelLibraryResource>(name);
}
