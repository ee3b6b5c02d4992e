// Stand-in for Volo.Abp.Localization (+ .Abstractions) and Volo.Abp.Validation (not served here):
// resources registered by type and culture, their contributors, the language list, and the
// IStringLocalizer<TResource> that looks texts up through them.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;

namespace Volo.Abp.Localization
{
    public class AbpLocalizationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // IStringLocalizer<T> (Microsoft's StringLocalizer<T>) asks the factory for typeof(T).
            context.Services.Replace(ServiceDescriptor.Singleton<IStringLocalizerFactory, AbpStringLocalizerFactory>());
            context.Services.Replace(ServiceDescriptor.Transient(typeof(IStringLocalizer<>), typeof(StringLocalizer<>)));
        }
    }

    /// <summary>
    /// Localizers over AbpLocalizationOptions.Resources; each resource's contributors are initialized
    /// once, when the resource is first used.
    /// </summary>
    public class AbpStringLocalizerFactory(IOptions<AbpLocalizationOptions> options, IServiceProvider serviceProvider)
        : IStringLocalizerFactory
    {
        private readonly ConcurrentDictionary<LocalizationResourceBase, Lazy<bool>> _initialized = new();

        public IStringLocalizer Create(Type resourceSource) => Create(LocalizationResourceNameAttribute.GetName(resourceSource));

        public IStringLocalizer Create(string baseName, string location) => Create(baseName);

        private AbpStringLocalizer Create(string resourceName) => new(this, resourceName);

        /// <summary>The resource of that name with its contributors initialized, or null.</summary>
        internal LocalizationResourceBase? GetResourceOrNull(string resourceName)
        {
            if (!options.Value.Resources.TryGetValue(resourceName, out var resource))
            {
                return null;
            }

            _ = _initialized.GetOrAdd(resource, r => new Lazy<bool>(() =>
            {
                var context = new LocalizationResourceInitializationContext(r, serviceProvider);
                foreach (var contributor in r.Contributors)
                {
                    contributor.Initialize(context);
                }

                return true;
            })).Value;
            return resource;
        }
    }

    /// <summary>
    /// Looks a name up in the current UI culture, its parents, then the resource's default culture,
    /// then in the base resources the same way. Later contributors win over earlier ones.
    /// </summary>
    public class AbpStringLocalizer(AbpStringLocalizerFactory factory, string resourceName) : IStringLocalizer
    {
        public LocalizedString this[string name] =>
            Find(resourceName, name, []) is { } value
                ? new LocalizedString(name, value, resourceNotFound: false, searchedLocation: resourceName)
                : new LocalizedString(name, name, resourceNotFound: true, searchedLocation: resourceName);

        public LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                var text = this[name];
                return text.ResourceNotFound
                    ? text
                    : new LocalizedString(name, string.Format(CultureInfo.CurrentCulture, text.Value, arguments), false, resourceName);
            }
        }

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
        {
            var all = new Dictionary<string, LocalizedString>();
            Fill(resourceName, all, includeParentCultures, []);
            return all.Values.Select(s => new LocalizedString(s.Name, s.Value, false, resourceName)).ToList();
        }

        private string? Find(string name, string key, HashSet<string> visited)
        {
            if (!visited.Add(name) || factory.GetResourceOrNull(name) is not { } resource)
            {
                return null;
            }

            foreach (string culture in CultureChain(resource, includeParentCultures: true))
            {
                for (int i = resource.Contributors.Count - 1; i >= 0; i--)
                {
                    if (resource.Contributors[i].GetOrNull(culture, key) is { ResourceNotFound: false } found)
                    {
                        return found.Value;
                    }
                }
            }

            return resource.BaseResourceNames.Select(baseName => Find(baseName, key, visited)).FirstOrDefault(v => v != null);
        }

        // Fills from the weakest source to the strongest, so stronger texts overwrite weaker ones.
        private void Fill(string name, Dictionary<string, LocalizedString> all, bool includeParentCultures, HashSet<string> visited)
        {
            if (!visited.Add(name) || factory.GetResourceOrNull(name) is not { } resource)
            {
                return;
            }

            foreach (string baseName in Enumerable.Reverse(resource.BaseResourceNames))
            {
                Fill(baseName, all, includeParentCultures, visited);
            }

            foreach (string culture in Enumerable.Reverse(CultureChain(resource, includeParentCultures)))
            {
                foreach (var contributor in resource.Contributors)
                {
                    contributor.Fill(culture, all);
                }
            }
        }

        private static List<string> CultureChain(LocalizationResourceBase resource, bool includeParentCultures)
        {
            var chain = new List<string>();
            for (var culture = CultureInfo.CurrentUICulture; !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
            {
                chain.Add(culture.Name);
                if (!includeParentCultures)
                {
                    return chain;
                }
            }

            if (!string.IsNullOrEmpty(resource.DefaultCultureName)
                && !chain.Contains(resource.DefaultCultureName, StringComparer.OrdinalIgnoreCase))
            {
                chain.Add(resource.DefaultCultureName);
            }

            return chain;
        }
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
