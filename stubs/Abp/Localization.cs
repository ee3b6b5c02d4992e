// Stand-in for Volo.Abp.Localization (+ .Abstractions) and Volo.Abp.Validation (not served here):
// resources registered by type and culture, their contributors, and the language list.
using System.Reflection;
using Microsoft.Extensions.Localization;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;

namespace Volo.Abp.Localization
{
    public class AbpLocalizationModule : AbpModule
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class LocalizationResourceNameAttribute(string name) : Attribute
    {
        public string Name { get; } = name;

        public static string GetName(Type resourceType) =>
            resourceType.GetCustomAttribute<LocalizationResourceNameAttribute>()?.Name ?? resourceType.FullName!;
    }

    public interface ILocalizableString
    {
    }

    public class LocalizableString(Type? resourceType, string name) : ILocalizableString
    {
        public Type? ResourceType { get; } = resourceType;

        public string Name { get; } = name;

        public static LocalizableString Create<TResource>(string name) => new(typeof(TResource), name);
    }

    public class LanguageInfo
    {
        public LanguageInfo()
        {
        }

        public LanguageInfo(string cultureName, string? uiCultureName = null, string? displayName = null)
        {
            CultureName = cultureName;
            UiCultureName = uiCultureName ?? cultureName;
            DisplayName = displayName ?? cultureName;
        }

        public string CultureName { get; set; } = string.Empty;

        public string UiCultureName { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;
    }

    public class AbpLocalizationOptions
    {
        public LocalizationResourceDictionary Resources { get; } = new();

        public Type? DefaultResourceType { get; set; }

        public List<LanguageInfo> Languages { get; } = [];
    }

    public class LocalizationResourceDictionary : Dictionary<string, LocalizationResourceBase>
    {
        public LocalizationResource Add<TResource>(string? defaultCultureName = null)
        {
            var resource = new LocalizationResource(typeof(TResource), defaultCultureName);
            this[resource.ResourceName] = resource;
            return resource;
        }

        public LocalizationResourceBase Get<TResource>() => this[LocalizationResourceNameAttribute.GetName(typeof(TResource))];
    }

    public abstract class LocalizationResourceBase(string resourceName, string? defaultCultureName)
    {
        public string ResourceName { get; } = resourceName;

        public string? DefaultCultureName { get; set; } = defaultCultureName;

        public LocalizationResourceContributorList Contributors { get; } = [];

        public List<string> BaseResourceNames { get; } = [];
    }

    public class LocalizationResource(Type resourceType, string? defaultCultureName)
        : LocalizationResourceBase(LocalizationResourceNameAttribute.GetName(resourceType), defaultCultureName)
    {
        public Type ResourceType { get; } = resourceType;
    }

    public class LocalizationResourceContributorList : List<ILocalizationResourceContributor>
    {
    }

    public static class LocalizationResourceExtensions
    {
        public static TResource AddBaseTypes<TResource>(this TResource resource, params Type[] types)
            where TResource : LocalizationResourceBase
        {
            resource.BaseResourceNames.AddRange(types.Select(LocalizationResourceNameAttribute.GetName));
            return resource;
        }

        public static TResource AddVirtualJson<TResource>(this TResource resource, string virtualPath)
            where TResource : LocalizationResourceBase
        {
            resource.Contributors.Add(new VirtualJsonLocalizationResourceContributor(virtualPath));
            return resource;
        }
    }

    public interface ILocalizationResourceContributor
    {
        bool IsDynamic { get; }

        void Initialize(LocalizationResourceInitializationContext context);

        LocalizedString? GetOrNull(string cultureName, string name);

        void Fill(string cultureName, Dictionary<string, LocalizedString> dictionary);

        Task FillAsync(string cultureName, Dictionary<string, LocalizedString> dictionary);

        Task<IEnumerable<string>> GetSupportedCulturesAsync();
    }

    public class LocalizationResourceInitializationContext(LocalizationResourceBase resource, IServiceProvider serviceProvider)
    {
        public LocalizationResourceBase Resource { get; } = resource;

        public IServiceProvider ServiceProvider { get; } = serviceProvider;
    }
}

namespace Volo.Abp.Localization.ExceptionHandling
{
    public class AbpExceptionLocalizationOptions
    {
        public Dictionary<string, Type> ErrorCodeNamespaceMappings { get; } = new();

        public void MapCodeNamespace(string errorCodeNamespace, Type type)
        {
            ErrorCodeNamespaceMappings[errorCodeNamespace] = type;
        }
    }
}

namespace Volo.Abp.Validation
{
    public class AbpValidationModule : AbpModule
    {
    }
}

namespace Volo.Abp.Validation.Localization
{
    [LocalizationResourceName("AbpValidation")]
    public class AbpValidationResource
    {
    }
}
