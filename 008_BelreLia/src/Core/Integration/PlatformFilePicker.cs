using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace BelreLia.Core.Integration;

/// <summary>
/// 宿主的文件选择钩子。浏览器 / 移动端宿主可以装上各个 *Override 委托；
/// 桌面端不装，选择走 Avalonia 的 StorageProvider，读取直接用预读的字节或本地路径。
/// </summary>
public static class PlatformFilePicker
{
    /// <summary>宿主的文件选择。Null on the desktop.</summary>
    public static Func<FilePickRequest, Task<IReadOnlyList<PickedFile>>>? PickOverride { get; set; }

    /// <summary>宿主读取没有预读内容的文件。</summary>
    public static Func<PickedFile, Task<byte[]?>>? ReadOverride { get; set; }

    /// <summary>宿主选择导出文件的保存位置（默认扩展名、类型、建议文件名）。</summary>
    public static Func<string, (string label, string[] patterns)[], string, Task<string?>>? SaveOverride { get; set; }

    /// <summary>宿主释放为这个文件保留的内容。</summary>
    public static Action<PickedFile>? ReleaseOverride { get; set; }

    /// <summary>True once the host has installed its file picker.</summary>
    public static bool HasOverride => PickOverride is not null;

    /// <summary>需求文档默认允许的类型（平台没给上传选项时使用）。</summary>
    public static IReadOnlyList<string> DefaultRequirementPatterns { get; } = new[] { "*.pdf", "*.docx" };

    public static string DefaultRequirementPatternsText => string.Join(" / ", DefaultRequirementPatterns);

    /// <summary>宿主收到粘贴的文件时调用它。</summary>
    public static Func<PickedFile, Task>? PasteHandler { get; private set; }

    /// <summary>宿主收到的粘贴里没有文件时调用它。</summary>
    public static Action? PasteWithoutFileHandler { get; set; }

    public static void RegisterPasteHandler(Func<PickedFile, Task> handler) => PasteHandler = handler;

    /// <summary>Empty when no override is installed or nothing was picked.</summary>
    public static Task<IReadOnlyList<PickedFile>> PickManyAsync(FilePickRequest request) =>
        PickOverride?.Invoke(request) ?? Task.FromResult<IReadOnlyList<PickedFile>>(Array.Empty<PickedFile>());

    public static async Task<PickedFile?> PickAsync(FilePickRequest request)
    {
        var files = await PickManyAsync(request with { AllowMultiple = false });
        return files.Count > 0 ? files[0] : null;
    }

    /// <summary>
    /// Preloaded bytes win, then the host, then the local path. Null when none of them gives
    /// the content.
    /// </summary>
    public static async Task<byte[]?> ReadAsync(PickedFile file)
    {
        if (file.Preloaded is { } bytes) return bytes;
        if (ReadOverride is { } read) return await read(file);
        if (!string.IsNullOrEmpty(file.LocalPath) && File.Exists(file.LocalPath))
            return await File.ReadAllBytesAsync(file.LocalPath);
        return null;
    }

    public static void Release(PickedFile file) => ReleaseOverride?.Invoke(file);

    /// <summary>
    /// 选择导出文件的保存位置，返回本地路径；取消或拿不到路径时为 null。
    /// Without SaveOverride the save dialog of the application's main window or view is used.
    /// </summary>
    public static async Task<string?> SaveExportFileAsync(
        string defaultExt, (string label, string[] patterns)[] types, string suggestedFileName)
    {
        if (SaveOverride is { } save)
            return await save(defaultExt, types, suggestedFileName);

        var topLevel = Application.Current?.ApplicationLifetime switch
        {
            IClassicDesktopStyleApplicationLifetime desktop => desktop.MainWindow,
            ISingleViewApplicationLifetime single => TopLevel.GetTopLevel(single.MainView),
            _ => null,
        };
        if (topLevel is null) return null;

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            DefaultExtension = defaultExt,
            SuggestedFileName = suggestedFileName,
            FileTypeChoices = types.Select(t => new FilePickerFileType(t.label) { Patterns = t.patterns }).ToArray(),
        });
        return file?.TryGetLocalPath();
    }
}
