/*
 * Fetches localization texts from the backend language-text service and hands them to the remote
 * contributor, so database texts sit alongside the built-in resources. It collects culture names,
 * sends one request, stores each returned culture's texts and then sets LoadedFromServer. Any
 * failure is logged, and texts loaded earlier stay in place.
 */
using Languages.LanguageTexts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Localization;

namespace BelreLia.Abp.Localization
{
    public class LocalizationTextPreloader
    {
        private readonly RemoteLocalizationResourceContributor _contributor;
        private readonly AbpLocalizationOptions _options;
        private readonly IServiceProvider _services;
        private readonly ILogger<LocalizationTextPreloader>? _logger;

        public LocalizationTextPreloader(
            IServiceProvider services,
            RemoteLocalizationResourceContributor contributor,
            IOptions<AbpLocalizationOptions> options,
            ILogger<LocalizationTextPreloader>? logger = null)
        {
            _services = services;
            _contributor = contributor;
            _options = options.Value;
            _logger = logger;
        }

        public bool LoadedFromServer { get; private set; }

        public async Task LoadAsync()
        {
            try
            {
                var appService = _services.GetService<ILanguageTextAppService>();
                // When the service is not registered, the load does nothing and LoadedFromServer
                // keeps its value.
                if (appService == null)
                    return;

                // The set is case-insensitive, so a resource default "zh-hans" and a chain entry
                // "zh-Hans" are requested once.
                var list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Walks the parent chain, e.g. zh-Hans-CN → zh-Hans → zh, and stops at the
                // invariant culture, whose empty name is never sent.
                for (var culture = CultureInfo.CurrentUICulture; culture != CultureInfo.InvariantCulture; culture = culture.Parent)
                {
                    if (!string.IsNullOrEmpty(culture.Name))
                        list.Add(culture.Name);
                }
                foreach (var resource in _options.Resources.Values)
                {
                    if (!string.IsNullOrWhiteSpace(resource.DefaultCultureName))
                        list.Add(resource.DefaultCultureName);
                }
                if (list.Count == 0)
                    return;

                // All culture names go in one comma-separated string, e.g. "zh-Hans,zh,en".
                var all = await appService.GetByCulturesAsync(string.Join(",", list));
                foreach (var item in all)
                    _contributor.SetTexts(item.CultureName, item.Texts);
                LoadedFromServer = true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "预加载数据库本地化文本失败，回退到内置 JSON。");
            }
        }
    }
}
