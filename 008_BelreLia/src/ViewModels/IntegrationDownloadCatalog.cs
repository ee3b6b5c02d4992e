/*
 * Builds the download list once from the assembly's embedded resources. Each item holds a resolver
 * that reads its bytes on demand, and the resources are found by name suffix. The SDK source item
 * is a zip assembled from every resource carrying the SdkSource marker, and it is built at most
 * once. Items turn resolver failures into null, which drives IsAvailable and SizeText.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace BelreLia.ViewModels;

/// <summary>
/// 「集成对接」下载弹窗的数据目录：枚举程序集内 <c>Integration</c> 相关的嵌入资源，
/// 组装出 Web SDK / 对接手册 / NuGet 源码包 / NuGet 成品包 / 示例包等下载项。
/// </summary>
public static class IntegrationDownloadCatalog
{
    private const string ResourceMarker = ".Integration.";
    private const string SourceMarker = ".Integration.SdkSource.";
    private const string SourceFolder = "BelreLia.Integration.Sdk";

    /// <summary>解析一次即缓存。</summary>
    public static IReadOnlyList<IntegrationDownloadItem> Items { get; } = Build();

    private static IReadOnlyList<IntegrationDownloadItem> Build()
    {
        var asm = typeof(IntegrationDownloadCatalog).Assembly;
        var names = asm.GetManifestResourceNames();

        // Each lookup takes the first name with that suffix, or null when none matches, in which
        // case that item's resolver yields null.
        var jsName = FindBySuffix(names, ".belrelia-sdk.js");
        var manualName = FindBySuffix(names, ".Enterprise-Integration-Manual.md");
        var nupkgName = FindBySuffix(names, ".nupkg");
        var samplesName = FindBySuffix(names, ".Integration-Samples.zip");

        return
        [
            new("Web JS SDK", "网页 / 企业系统里调用设计器与打印落点服务的 JavaScript SDK。",
                "belrelia-sdk.js", "text/javascript", () => jsName is null ? null : ReadResource(asm, jsName)),
            new("企业系统集成对接手册（完整版）", "三种对接形态（Web JS SDK / 桌面桥 + CLI / NuGet SDK）、REST 接口规范与打印落点方案。",
                "企业系统集成对接手册.md", "text/markdown; charset=utf-8", () => manualName is null ? null : ReadResource(asm, manualName)),
            new("NuGet SDK 源码包", "SDK 工程源码（.cs + .csproj），需要改 SDK 或接进自己的解决方案时下载。",
                "LabelDesigner.Integration.Sdk-1.0.0-src.zip", "application/zip", () => SourceZip.Value),
            new("NuGet SDK 成品包（.nupkg）", "可直接 dotnet add package / 私有源引用的打包产物。",
                nupkgName is null ? "LabelDesigner.Integration.Sdk.nupkg" : ResourceFileName(nupkgName), "application/octet-stream", () => nupkgName is null ? null : ReadResource(asm, nupkgName)),
            new("对接源码示例包", ".NET 控制台 / Web HTML+JS / curl 三种最小可运行示例，外加后端接口自检脚本。",
                "Integration-Samples.zip", "application/zip", () => samplesName is null ? null : ReadResource(asm, samplesName)),
        ];
    }

    /// <summary>
    /// Lazy builds the zip on first use and caches the result, including a null result when no
    /// source resources exist.
    /// </summary>
    private static readonly Lazy<byte[]?> SourceZip = new(BuildSourceZip);

    private static byte[]? BuildSourceZip()
    {
        var asm = typeof(IntegrationDownloadCatalog).Assembly;
        // Ordinal ordering by path gives a stable entry order in the archive.
        var entries = asm.GetManifestResourceNames()
            .Where(n => n.Contains(SourceMarker, StringComparison.Ordinal))
            .Select(n => (Path: ResourceFileName(n, SourceMarker), Name: n))
            .OrderBy(e => e.Path, StringComparer.Ordinal)
            .ToList();
        if (entries.Count == 0) return null;

        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed. The using block must
        // close before ToArray so the archive finishes writing its data into the buffer.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in entries)
            {
                // Example: "X.Integration.SdkSource.Sdk.csproj" becomes the entry
                // "BelreLia.Integration.Sdk/Sdk.csproj".
                using var target = zip.CreateEntry($"{SourceFolder}/{entry.Path}", CompressionLevel.Optimal).Open();
                using var source = asm.GetManifestResourceStream(entry.Name);
                if (source is null) continue;
                source.CopyTo(target);
            }
        }
        return buffer.ToArray();
    }

    private static string? FindBySuffix(IEnumerable<string> names, string suffix)
        => names.FirstOrDefault(n => n.EndsWith(suffix, StringComparison.Ordinal));

    /// <summary>取资源逻辑名中标记之后的部分作为文件名；找不到标记时原样返回。</summary>
    private static string ResourceFileName(string resourceName, string marker = ResourceMarker)
    {
        var index = resourceName.IndexOf(marker, StringComparison.Ordinal);
        // With the default marker, "X.Integration.Pkg.nupkg" yields "Pkg.nupkg".
        return index < 0 ? resourceName : resourceName[(index + marker.Length)..];
    }

    private static byte[] ReadResource(Assembly assembly, string resourceName)
    {
        // A missing stream throws here, and GetBytes turns that into null.
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"嵌入资源 {resourceName} 打不开。");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}

/// <summary>集成对接下载弹窗里的一项。</summary>
public sealed record IntegrationDownloadItem(
    string Title,
    string Description,
    string FileName,
    string MimeType,
    Func<byte[]?> Resolve)
{
    /// <summary>字节数据；资源缺失时返回 null。</summary>
    public byte[]? GetBytes()
    {
        // Any exception from the resolver is reported as null, the same as missing content.
        try { return Resolve(); }
        catch { return null; }
    }

    public bool IsAvailable
    {
        // Every call resolves again and re-reads the resource, except for the source zip, which
        // Lazy caches.
        get { var b = GetBytes(); return b is { Length: > 0 }; }
    }

    public string SizeText
    {
        get
        {
            var b = GetBytes();
            if (b is not { Length: > 0 }) return "随包内容缺失";
            // Integer division gives 500 bytes → 0 → shown as "1 KB". 2,621,440 bytes → 2560 KB,
            // which is at least 1024, so it is shown as "2.5 MB".
            var kb = b.Length / 1024;
            return kb < 1024 ? $"{Math.Max(1, kb)} KB" : $"{b.Length / 1024.0 / 1024.0:0.#} MB";
        }
    }
}
