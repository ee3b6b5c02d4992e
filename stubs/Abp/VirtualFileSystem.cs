// Stand-in for Volo.Abp.VirtualFileSystem (not served here): embedded files of an assembly, found
// by their virtual path. An embedded file's LogicalName is its virtual path (e.g.
// "/Localization/BelreLia/en.json"); the JSON localization contributor reads them.
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp.Modularity;
using Volo.Abp.VirtualFileSystem;

namespace Volo.Abp.VirtualFileSystem
{
    public class AbpVirtualFileSystemModule : AbpModule
    {
    }

    public class AbpVirtualFileSystemOptions
    {
        public VirtualFileSetList FileSets { get; } = [];

        /// <summary>Reads every embedded file whose virtual path lies under the folder.</summary>
        public IEnumerable<(string Path, Stream Content)> GetFiles(string folder)
        {
            string prefix = folder.TrimEnd('/') + "/";
            foreach (var assembly in FileSets.Select(set => set.Assembly).Distinct())
            {
                foreach (string name in assembly.GetManifestResourceNames())
                {
                    if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        yield return (name, assembly.GetManifestResourceStream(name)!);
                    }
                }
            }
        }
    }

    public record VirtualFileSetInfo(Assembly Assembly, string? BaseNamespace, string? BaseFolder);

    public class VirtualFileSetList : List<VirtualFileSetInfo>
    {
    }

    public static class VirtualFileSetListExtensions
    {
        public static void AddEmbedded<T>(this VirtualFileSetList list, string? baseNamespace = null, string? baseFolder = null)
        {
            list.Add(new VirtualFileSetInfo(typeof(T).Assembly, baseNamespace, baseFolder));
        }
    }
}

namespace Volo.Abp.Localization
{
    /// <summary>Texts of ABP's JSON form <c>{"culture": "..", "texts": {..}}</c> under a virtual folder.</summary>
    public class VirtualJsonLocalizationResourceContributor(string virtualPath) : ILocalizationResourceContributor
    {
        private readonly Dictionary<string, Dictionary<string, string>> _cultures = new(StringComparer.OrdinalIgnoreCase);

        public bool IsDynamic => false;

        public void Initialize(LocalizationResourceInitializationContext context)
        {
            var options = context.ServiceProvider.GetRequiredService<IOptions<AbpVirtualFileSystemOptions>>().Value;
            foreach (var (path, content) in options.GetFiles(virtualPath))
            {
                if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using var document = JsonDocument.Parse(content);
                string culture = document.RootElement.GetProperty("culture").GetString()!;
                var texts = _cultures.TryGetValue(culture, out var known) ? known : _cultures[culture] = new();
                foreach (var text in document.RootElement.GetProperty("texts").EnumerateObject())
                {
                    texts[text.Name] = text.Value.GetString() ?? string.Empty;
                }
            }
        }

        public LocalizedString? GetOrNull(string cultureName, string name) =>
            _cultures.TryGetValue(cultureName, out var texts) && texts.TryGetValue(name, out var value)
                ? new LocalizedString(name, value)
                : null;

        public void Fill(string cultureName, Dictionary<string, LocalizedString> dictionary)
        {
            if (_cultures.TryGetValue(cultureName, out var texts))
            {
                foreach (var (name, value) in texts)
                {
                    dictionary[name] = new LocalizedString(name, value);
                }
            }
        }

        public Task FillAsync(string cultureName, Dictionary<string, LocalizedString> dictionary)
        {
            Fill(cultureName, dictionary);
            return Task.CompletedTask;
        }

        public Task<IEnumerable<string>> GetSupportedCulturesAsync() => Task.FromResult<IEnumerable<string>>(_cultures.Keys.ToList());
    }
}
