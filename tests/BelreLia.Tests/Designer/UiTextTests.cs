using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Views;
using Microsoft.Extensions.DependencyInjection;

namespace BelreLia.Tests.Designer;

/// <summary>
/// The designer's texts through the app's own localizer and the embedded language files.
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

            // Japanese ships its own texts.
            await texts.SetLanguageAsync("ja");
            Assert.Equal(("準備完了", "更新に失敗しました：x"), (status, failed));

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

    [Fact]
    public void Every_key_the_views_and_the_code_use_has_a_text_in_every_shipped_language()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "BelreLia.sln")))
            root = root.Parent!;
        var languages = Directory.GetFiles(Path.Combine(root.FullName, "008_BelreLia/src/Localization/BelreLia"), "*.json")
            .ToDictionary(Path.GetFileName, f => JsonDocument.Parse(File.ReadAllText(f)).RootElement.GetProperty("texts")
                .EnumerateObject().Select(p => p.Name).ToHashSet());
        Assert.Equal(7, languages.Count);
        var prefixes = string.Join("|", languages["zh-Hans.json"].Where(k => k.Contains(':')).Select(k => k[..k.IndexOf(':')]).Distinct());
        var used = new HashSet<string>();
        foreach (var file in new[] { "008_BelreLia/src", "005_BelreLiaDesktop/src" }
                     .SelectMany(d => Directory.EnumerateFiles(Path.Combine(root.FullName, d), "*", SearchOption.AllDirectories)))
        {
            var source = File.ReadAllText(file);
            // {l:L Key} in any prefix, {Binding Localizer[Key]}; in code Loc.T / L / T calls (every literal of
            // the argument, e.g. both sides of a ?:), the localizer's indexer and key literals handed around.
            var patterns = file.EndsWith(".axaml")
                ? new[] { @"\{\w+:L\s+'?([^'}\s]+)'?\s*\}", @"Localizer\[([^\]]+)\]" }
                : file.EndsWith(".cs")
                    ? new[] { @"\b(?:Loc\.T|L|T)\(([^()]*)\)", @"ocalizer\[(""[^""]+"")\]", $@"(""(?:{prefixes}):\w+"")" }
                    : [];
            foreach (var match in patterns.SelectMany(p => Regex.Matches(source, p)))
            {
                var argument = match.Groups[1].Value;
                used.UnionWith(file.EndsWith(".cs") ? Regex.Matches(argument, "\"([^\"]+)\"").Select(m => m.Groups[1].Value) : [argument]);
            }
        }

        Assert.Contains("Ui:AlignLeft", used);
        Assert.Empty(languages.SelectMany(l => used.Except(l.Value).Select(key => $"{l.Key}: {key}")));
    }

    [Fact]
    public void A_language_picked_in_the_menu_holds_for_the_views_opened_afterwards() => Ui.RunAsync(async () =>
    {
        await using var session = await DesktopSession.StartAsync();
        await session.SignInAsync();
        var texts = session.Get<IUiLocalizer>();
        Button Tipped(string tip) => session.Designer.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == tip);
        var userButton = Tipped("剩余积分：0");
        try
        {
            // Settings → Language (which borrows the user menu's button), then English, as a user clicks it.
            await session.Click(userButton);
            await ClickText(session, "设置");
            await ClickText(session, "语言");
            await ClickText(session, "English");
            await session.Until(() => texts.CurrentCulture == "en");

            // Views created after the switch are in English: the settings and the sign-out confirm.
            await session.Click(userButton);
            await ClickText(session, "Settings");
            await session.Until(() => Shown<SettingsDialog>(session) is not null);
            Assert.Contains("Label settings", TextsOf(Shown<SettingsDialog>(session)!));
            session.Window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            await session.Click(userButton);
            await ClickText(session, "Sign out");
            await session.Until(() => Shown<ConfirmDialogControl>(session) is not null);
            var confirm = TextsOf(Shown<ConfirmDialogControl>(session)!);
            Assert.Contains("Cancel", confirm);
            Assert.DoesNotContain(confirm, t => t.Any(c => c is >= '\u4e00' and <= '\u9fff'));
        }
        finally
        {
            await texts.SetLanguageAsync("zh-Hans");
        }
    });

    private static T? Shown<T>(DesktopSession session) where T : Control =>
        session.Window.GetVisualDescendants().OfType<T>().FirstOrDefault(c => c.IsEffectivelyVisible);

    private static List<string> TextsOf(Control view) =>
        view.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible && !string.IsNullOrEmpty(t.Text)).Select(t => t.Text!).ToList();

    /// <summary>Waits for a shown button that reads the text, then clicks it.</summary>
    private static async Task ClickText(DesktopSession session, string text)
    {
        Button? Find() => session.Window.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible
            && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));
        await session.Until(() => Find() is not null);
        await session.Click(Find()!);
    }
}
