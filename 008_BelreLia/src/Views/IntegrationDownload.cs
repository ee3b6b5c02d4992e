/*
 * Reads an item's bundled bytes and tries a registered sharer first, falling back to a save-file
 * dialog if no sharer is present, it reports false, or it throws. Every outcome, including missing
 * content, cancellation and errors, comes back as a user-facing status string rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using BelreLia.Controls;
using BelreLia.Core.Integration;
using BelreLia.Hosting;
using BelreLia.Models;
using BelreLia.Services.Sharing;
using BelreLia.ViewModels;

namespace BelreLia.Views;

/// <summary>
/// 随包资源文件下载 — 从随包资源读出 bytes，优先经 <see cref="IOutputSharer"/> 交付，
/// 缺席或失败则弹系统「另存为」。
/// </summary>
internal static class IntegrationDownload
{
    public static async Task<string> SaveAsync(Visual anchor, IntegrationDownloadItem item)
    {
        var bytes = item.GetBytes();
        // Null or empty content stops here, before any sharer or dialog is involved.
        if (bytes is null || bytes.Length == 0)
            return $"「{item.Title}」随包内容缺失，请重新安装或联系研发。";

        var sharer = ServiceLocator.TryGetService<IOutputSharer>();
        if (sharer is not null)
        {
            try
            {
                // A false result or a swallowed exception falls through to the save dialog below.
                if (await sharer.ShareAsync(item.FileName, item.MimeType, bytes, item.Title))
                {
                    return $"已交付：{item.FileName}（{item.SizeText}）";
                }
            }
            catch { }   // 分享链路异常则退回「另存为」兜底
        }

        // 兜底：弹「另存为」 + 写文件
        try
        {
            // Throwing here lands in the catch below, so a host without a dialog becomes a "下载失败"
            // message.
            var topLevel = DialogHost.Resolve(anchor) ?? throw new InvalidOperationException("当前宿主不支持文件选择");
#pragma warning disable CA2000
            // Keeps the leading dot, e.g. "a.pdf" gives ".pdf", so the default extension is "pdf"
            // and the pattern is "*.pdf"; with no extension the pattern is just "*".
            var ext = Path.GetExtension(item.FileName);
            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "保存「" + item.Title + "」",
                SuggestedFileName = item.FileName,
                DefaultExtension = ext.TrimStart('.'),
                FileTypeChoices = new[]
                {
                    new FilePickerFileType(item.Title)
                    {
                        Patterns = new List<string>(new[] { "*" + ext })
                    }
                }
            });
#pragma warning restore CA2000
            if (file is null) return "已取消。";
            var localPath = file.TryGetLocalPath();
            // Without a local path, the picked storage item's own write stream is used instead.
            if (localPath is not null)
            {
                await File.WriteAllBytesAsync(localPath, bytes);
                return "已保存：" + localPath;
            }

            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(bytes);
            return $"已保存：{item.FileName}（{item.SizeText}）";
        }
        catch (Exception ex)
        {
            return "下载失败：" + UserFacingError.Describe(ex);
        }
    }
}
