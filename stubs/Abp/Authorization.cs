// Stand-in for Volo.Abp.Authorization and Volo.Abp.MultiTenancy.Abstractions (not served here):
// the module and the permission definition API that the contract parts' providers call.
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.MultiTenancy
{
    [Flags]
    public enum MultiTenancySides : byte
    {
        Tenant = 1,
        Host = 2,
        Both = Tenant | Host
    }
}

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationModule : AbpModule
    {
    }
}

namespace Volo.Abp.Authorization.Permissions
{
    public abstract class PermissionDefinitionProvider
    {
        public abstract void Define(IPermissionDefinitionContext context);
    }

    public interface IPermissionDefinitionContext
    {
        PermissionGroupDefinition AddGroup(string name, ILocalizableString? displayName = null);
    }

    public class PermissionGroupDefinition(string name, ILocalizableString? displayName)
    {
        public string Name { get; } = name;

        public ILocalizableString? DisplayName { get; } = displayName;

        public List<PermissionDefinition> Permissions { get; } = [];

        // 010 names the side argument "multiTenancySides", 001 "multiTenancySide"; both are taken.
        public PermissionDefinition AddPermission(
            string name,
            ILocalizableString? displayName = null,
            MultiTenancySides multiTenancySide = MultiTenancySides.Both,
            bool isEnabled = true,
            MultiTenancySides? multiTenancySides = null)
        {
            var permission = new PermissionDefinition(name, displayName, multiTenancySides ?? multiTenancySide, isEnabled);
            Permissions.Add(permission);
            return permission;
        }
    }

    public class PermissionDefinition(string name, ILocalizableString? displayName, MultiTenancySides multiTenancySide, bool isEnabled)
    {
        public string Name { get; } = name;

        public ILocalizableString? DisplayName { get; } = displayName;

        public MultiTenancySides MultiTenancySide { get; } = multiTenancySide;

        public bool IsEnabled { get; set; } = isEnabled;

        public List<PermissionDefinition> Children { get; } = [];

        public PermissionDefinition AddChild(
            string name,
            ILocalizableString? displayName = null,
            MultiTenancySides multiTenancySide = MultiTenancySides.Both,
            bool isEnabled = true,
            MultiTenancySides? multiTenancySides = null)
        {
            var child = new PermissionDefinition(name, displayName, multiTenancySides ?? multiTenancySide, isEnabled);
            Children.Add(child);
            return child;
        }
    }
}
