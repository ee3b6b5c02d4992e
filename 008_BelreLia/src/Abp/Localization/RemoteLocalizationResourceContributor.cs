/*
 * In-memory ABP localization contributor that holds one text dictionary per culture. SetTexts
 * fills it, and the localization system reads it through GetOrNull and Fill. Culture names match
 * case-insensitively. Key lookup uses whatever comparer the supplied dictionary has.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Volo.Abp.Localization;

namespace BelreLia.Abp.Localization
{
    public class RemoteLocalizationResourceContributor : ILocalizationResourceContributor
    {
        private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> _cultures =
            new(StringComparer.OrdinalIgnoreCase);

        public bool IsDynamic => true;

        public void Initialize(LocalizationResourceInitializationContext context) { }

        /// <summary>
        /// Replaces the whole dictionary for that culture, so keys missing from a later load
        /// disappear instead of keeping their old values.
        /// </summary>
        public void SetTexts(string cultureName, IReadOnlyDictionary<string, string> texts) => _cultures[cultureName] = texts;

        public LocalizedString? GetOrNull(string cultureName, string name)
        {
            if (_cultures.TryGetValue(cultureName, out var dict) && dict.TryGetValue(name, out var value))
                return new LocalizedString(name, value);
            return null;
        }

        public void Fill(string cultureName, Dictionary<string, LocalizedString> dictionary)
        {
            if (!_cultures.TryGetValue(cultureName, out var dict))
                return;
            foreach (var kv in dict)
                dictionary[kv.Key] = new LocalizedString(kv.Key, kv.Value);
        }

        public Task FillAsync(string cultureName, Dictionary<string, LocalizedString> dictionary)
        {
            Fill(cultureName, dictionary);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The contributor reports no cultures of its own.
        /// </summary>
        public Task<IEnumerable<string>> GetSupportedCulturesAsync() => Task.FromResult(Enumerable.Empty<string>());
    }
}
