/*
 * Central UI localizer. It resolves keys against the app resource or, for keys prefixed
 * "Backend:", against the backend resource, and returns the key itself when no text exists.
 * InitializeAsync runs once services are ready: it refreshes the language list from the
 * application-configuration service, picks the saved culture if that culture is listed (else
 * zh-Hans) and switches to it. A switch sets the thread and default cultures, saves the choice,
 * reloads backend texts through the preloader, then raises the change notifications that bindings
 * and LocalizedDefaults listen to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using BelreLia.Core.Preferences;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.AspNetCore.Mvc.ApplicationConfigurations;
using Volo.Abp.Localization;
namespace BelreLia.Abp.Localization
{
    public class UiLocalizer : IUiLocalizer
    {
        public const string DefaultCultureName = "zh-Hans";
        public const string CulturePreferenceKey = "ui.culture";
        public const string BackendPrefix = "Backend:";

        /// <summary>
        /// Set in the constructor, so a later instance replaces an earlier one for Loc and the
        /// markup extension.
        /// </summary>
        public static UiLocalizer? Current { get; private set; }

        private readonly IStringLocalizer<BelreLiaResource> _localizer;
        private readonly IStringLocalizer<BackendResource> _backendLocalizer;
        private readonly IOptions<AbpLocalizationOptions> _options;
        private readonly IServiceProvider _services;
        private readonly ILogger<UiLocalizer>? _logger;
        private readonly List<LanguageInfo> _languages = new();
        private string _currentCulture = DefaultCultureName;

        public UiLocalizer(
            IStringLocalizer<BelreLiaResource> localizer,
            IStringLocalizer<BackendResource> backendLocalizer,
            IOptions<AbpLocalizationOptions> options,
            IServiceProvider services,
            ILogger<UiLocalizer>? logger = null)
        {
            _localizer = localizer;
            _backendLocalizer = backendLocalizer;
            _options = options;
            _services = services;
            _logger = logger;
            // Starts from the locally configured languages; RefreshLanguagesAsync may replace them
            // with the server's list.
            _languages.AddRange(options.Value.Languages);
            Current = this;
            // Until InitializeAsync picks a culture, every thread formats values and looks up
            // texts as zh-Hans. Only the defaults are set: a culture set here would stay in the
            // caller's flow and in every thread and operation started from it.
            var defaultCulture = CultureInfo.GetCultureInfo(DefaultCultureName);
            CultureInfo.DefaultThreadCurrentCulture = defaultCulture;
            CultureInfo.DefaultThreadCurrentUICulture = defaultCulture;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public IReadOnlyList<LanguageInfo> Languages => _languages;

        public string CurrentCulture => _currentCulture;

        public string this[string key]
        {
            get
            {
                // Blank keys give an empty string rather than echoing whitespace back.
                if (string.IsNullOrWhiteSpace(key))
                    return string.Empty;
                if (key.StartsWith(BackendPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // E.g. "Backend:Save" is looked up as "Save"; if no text is found, the full
                    // "Backend:Save" is returned, so the missing key is visible.
                    var backendKey = key[BackendPrefix.Length..];
                    return Resolve(_backendLocalizer, backendKey) ?? key;
                }
                return Resolve(_localizer, key) ?? key;
            }
        }

        private static string? Resolve(IStringLocalizer localizer, string key)
        {
            var result = localizer[key];
            // ResourceNotFound separates a missing entry from a real text, which lets the indexer
            // fall back to the key.
            return result.ResourceNotFound ? null : result.Value;
        }

        public async Task InitializeAsync()
        {
            await RefreshLanguagesAsync();
            var saved = DesignerPreferenceStore.GetString(CulturePreferenceKey);
            // A saved culture that is absent from the language list is ignored, and zh-Hans is
            // used instead.
            var cultureName = !string.IsNullOrWhiteSpace(saved) && IsKnownCulture(saved) ? saved : DefaultCultureName;
            await SetLanguageAsync(cultureName);
        }

        private bool IsKnownCulture(string cultureName)
            => _languages.Any(l => string.Equals(l.CultureName, cultureName, StringComparison.OrdinalIgnoreCase));

        public Task SetLanguageAsync(string cultureName)
        {
            // Blank or unknown culture names leave the culture, the preference and the texts
            // unchanged.
            if (string.IsNullOrWhiteSpace(cultureName))
                return Task.CompletedTask;
            CultureInfo culture;
            try
            {
                culture = CultureInfo.GetCultureInfo(cultureName);
            }
            catch (CultureNotFoundException)
            {
                _logger?.LogWarning("未知的 culture：{Culture}，忽略切换。", cultureName);
                return Task.CompletedTask;
            }
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            // A culture set here stays in the calling async flow, while the UI thread keeps the
            // culture its last dispatched operation ended with; so it is set in one such operation.
            // Before the app is set up there is no UI thread yet, and touching it would claim this one.
            if (Avalonia.Application.Current is not null)
                Dispatcher.UIThread.Post(() => { CultureInfo.CurrentCulture = culture; CultureInfo.CurrentUICulture = culture; });
            _currentCulture = culture.Name;
            // The choice is saved only when the preference store is loaded; otherwise the switch
            // still happens but is not remembered.
            if (DesignerPreferenceStore.IsLoaded)
                DesignerPreferenceStore.Set(CulturePreferenceKey, culture.Name);
            // Texts for the new culture are reloaded before Refresh notifies listeners, so
            // bindings read again after the backend texts arrive.
            return ReloadTextsAsync();
        }

        private async Task ReloadTextsAsync()
        {
            try
            {
                // Errors here are logged and Refresh still runs, so the UI switches language with
                // the built-in texts.
                var preloader = _services.GetService<LocalizationTextPreloader>();
                if (preloader != null)
                    await preloader.LoadAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "加载后端数据库本地化文本失败，沿用内置 JSON。");
            }
            Refresh();
        }

        private async Task RefreshLanguagesAsync()
        {
            try
            {
                var appConfigService = _services.GetService<IAbpApplicationConfigurationAppService>();
                if (appConfigService == null) return;
                var config = await appConfigService.GetAsync(new ApplicationConfigurationRequestOptions());
                var remoteLanguages = config.Localization.Languages;
                if (remoteLanguages != null && remoteLanguages.Count > 0)
                {
                    // Both the local list and the shared ABP options are replaced, so
                    // IsKnownCulture and other readers of the options see the server's list. A
                    // null or empty remote list keeps the local one.
                    _languages.Clear();
                    _languages.AddRange(remoteLanguages);
                    _options.Value.Languages.Clear();
                    _options.Value.Languages.AddRange(remoteLanguages);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Languages)));
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "无法从后端获取语言列表，沿用本地配置。");
            }
        }

        public void Refresh()
        {
            // Raised under "Item[]", "Item" and CurrentCulture, because indexer bindings and
            // LocalizedDefaults check these names; each new read of the indexer picks up the new
            // culture.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentCulture)));
        }
    }
}
