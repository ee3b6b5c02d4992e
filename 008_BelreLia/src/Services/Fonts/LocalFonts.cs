/*
 * Lists, reads, persists and restores local fonts through one static API. On desktop the list
 * comes from Avalonia's system fonts. In the browser, listing, reading, persisting and restoring
 * each use the delegate set on the matching override property. Without ListOverride, listing fails
 * with "unsupported". Without ReadOverride, reading returns null. Restored fonts are registered
 * through DesignerFonts on the UI thread, and failures are logged there instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;

namespace BelreLia.Services.Fonts;

public sealed record LocalFontListResult(IReadOnlyList<LocalFontInfo> Fonts, string? Error)
{
    public static LocalFontListResult Ok(IReadOnlyList<LocalFontInfo> fonts) => new(fonts, null);

    /// <summary>
    /// A failure carries a short code, such as "unsupported" or "failed", together with an empty
    /// font list.
    /// </summary>
    public static LocalFontListResult Fail(string error) => new(System.Array.Empty<LocalFontInfo>(), error);
}

public static class LocalFonts
{
    /// <summary>
    /// In the browser, null counts as unsupported. Other platforms ignore this value.
    /// </summary>
    public static bool? BrowserSupported { get; set; }

    public static Func<Task<LocalFontListResult>>? ListOverride { get; set; }

    public static Func<string, Task<byte[]?>>? ReadOverride { get; set; }

    public static Func<string, byte[], Task>? PersistOverride { get; set; }

    public static Func<Task<IReadOnlyList<(string Family, byte[] Content)>>>? RestoreOverride { get; set; }

    public static bool IsSupported =>
        OperatingSystem.IsBrowser()
            ? (BrowserSupported ?? false)
            : (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux());

    public static async Task<LocalFontListResult> ListAsync()
    {
        if (!IsSupported)
        {
            return LocalFontListResult.Fail("unsupported");
        }

        if (OperatingSystem.IsBrowser())
        {
            // Browser listing also needs ListOverride; without it the result matches the
            // unsupported case.
            return ListOverride is null
                ? LocalFontListResult.Fail("unsupported")
                : await ListOverride();
        }

        return ListDesktop();
    }

    public static Task<byte[]?> ReadAsync(string key)
    {
        // Reading has no desktop implementation, so without ReadOverride it yields null on every
        // platform.
        if (ReadOverride is not null)
        {
            return ReadOverride(key);
        }

        return Task.FromResult<byte[]?>(null);
    }

    public static Task PersistAsync(string family, byte[] content)
    {
        // Blank family names and empty content are skipped silently.
        if (PersistOverride is not null
            && !string.IsNullOrWhiteSpace(family)
            && content.Length > 0)
        {
            return PersistOverride(family, content);
        }

        return Task.CompletedTask;
    }

    public static async Task RestorePersistedAsync()
    {
        if (RestoreOverride is null)
        {
            return;
        }

        IReadOnlyList<(string Family, byte[] Content)> persisted;
        try
        {
            // When the restore delegate throws, the error is logged and the whole restore stops.
            persisted = await RestoreOverride();
        }
        catch (System.Exception ex)
        {
            DesignerFonts.LogFailure("restore local fonts failed: " + ex.Message);
            return;
        }

        foreach (var (family, content) in persisted)
        {
            try
            {
                // Each font is registered on the UI thread. A failing font is logged and the rest
                // still load.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    DesignerFonts.RegisterLocal(family, content));
            }
            catch (System.Exception ex)
            {
                DesignerFonts.LogFailure("restore local font '" + family + "' failed: " + ex.Message);
            }
        }
    }

    private static LocalFontListResult ListDesktop()
    {
        try
        {
            var fonts = FontManager.Current.SystemFonts;
            var names = new List<string>();
            // Duplicates are dropped ignoring case, keeping the first spelling seen.
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var family in fonts ?? Enumerable.Empty<Avalonia.Media.FontFamily>())
            {
                var name = family.Name;
                if (!string.IsNullOrWhiteSpace(name) && seen.Add(name))
                {
                    names.Add(name);
                }
            }

            // Names are sorted with the current culture ignoring case, so the order follows the
            // user's locale.
            names.Sort(System.StringComparer.CurrentCultureIgnoreCase);
            // Each entry uses the family name for both of its first two values and an empty string
            // for the third.
            return LocalFontListResult.Ok(
                names.Select(name => new LocalFontInfo(name, name, string.Empty)).ToList());
        }
        catch (System.Exception ex)
        {
            DesignerFonts.LogFailure("enumerate system fonts failed: " + ex.Message);
            return LocalFontListResult.Fail("failed");
        }
    }
}
