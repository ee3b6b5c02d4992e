using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Volo.Abp.Localization;

namespace BelreLia.Abp.Localization
{
    /// <summary>
    /// 界面文字的查找入口：按 key 取当前语言的文字，切换语言时发出 Item[] / CurrentCulture 变更。
    /// </summary>
    public interface IUiLocalizer : INotifyPropertyChanged
    {
        IReadOnlyList<LanguageInfo> Languages { get; }

        string CurrentCulture { get; }

        string this[string key] { get; }

        Task InitializeAsync();

        Task SetLanguageAsync(string cultureName);

        void Refresh();
    }
}
