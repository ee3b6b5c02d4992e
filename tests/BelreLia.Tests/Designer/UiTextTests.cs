using BelreLia.Abp.Localization;
using Microsoft.Extensions.DependencyInjection;

namespace BelreLia.Tests.Designer;

/// <summary>
/// The designer's texts through the app's own localizer: the embedded zh-Hans and en texts.
/// </summary>
public class UiTextTests
{
    [Fact]
    public async Task Texts_are_Chinese_by_default_and_English_after_the_language_switch()
    {
        var host = await AppHost.BuildAsync("http://127.0.0.1:9", new AppHost.NoBrowser());
        var texts = host.ServiceProvider.GetRequiredService<IUiLocalizer>();
        // The views re-read their texts when the language changes, the way the designer does.
        string status = "", failed = "", missing = "";
        LocalizedDefaults.Apply(texts, () =>
        {
            status = texts["StatusReady"];
            failed = string.Format(texts["Msg:AppUpdateFailed"], "x");
            missing = texts["No:SuchKey"];
        });
        try
        {
            await texts.SetLanguageAsync("zh-Hans");
            Assert.Equal(("就绪", "更新失败：x"), (status, failed));

            // No Japanese texts are shipped: they fall back to the default culture.
            await texts.SetLanguageAsync("ja");
            Assert.Equal("就绪", status);

            await texts.SetLanguageAsync("en");
            Assert.Equal("en", texts.CurrentCulture);
            Assert.Equal(("Ready", "Update failed: x", "No:SuchKey"), (status, failed, missing));
        }
        finally
        {
            await texts.SetLanguageAsync("zh-Hans");
            await host.ShutdownAsync();
        }
    }
}
