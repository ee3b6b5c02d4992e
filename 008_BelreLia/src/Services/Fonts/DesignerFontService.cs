/*
 * Keeps the app's view of server-hosted fonts in step with DesignerFonts. ImportAsync uploads a
 * font and registers it locally at once. RefreshAsync only records server ids and lists the names
 * as pending, and EnsureLoadedAsync later downloads one pending font on first use. _remoteIds
 * links each prefixed font name to its server id; import and refresh fill it and the lazy load
 * reads it, so a name can only be fetched after one of them has seen it. Registration and list
 * changes go through the UI dispatcher, and both dictionaries are guarded by _gate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia.Threading;
using FontManagement.Fonts;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Volo.Abp.DependencyInjection;

namespace BelreLia.Services.Fonts;

//
// 服务端字体的上传、列表与按需下载。
//
public class DesignerFontService : ISingletonDependency
{
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Maps prefixed names such as fonts:designer#Foo to server ids, ignoring case; entries are
    /// overwritten but not removed here.
    /// </summary>
    private readonly Dictionary<string, Guid> _remoteIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Downloads in flight, one per font name, so concurrent callers asking for the same font share
    /// one task.
    /// </summary>
    private readonly Dictionary<string, Task<bool>> _loading = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public DesignerFontService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    //
    // 上传字体文件，按服务端返回的家族名登记，返回字体名。
    //
    public async Task<string> ImportAsync(byte[] content, string fileName, CancellationToken cancellationToken = default)
    {
        if (content is null || content.Length == 0)
            throw new ArgumentException("font file is empty", nameof(content));

        var proxy = _serviceProvider.GetService<IFontAppService>()
            ?? throw new InvalidOperationException("font proxy unavailable");

        using var stream = new System.IO.MemoryStream(content, writable: false);
        // A blank file name is sent as font.ttf; the family name used afterwards comes from the
        // server reply, not from the file name.
        var name = string.IsNullOrWhiteSpace(fileName) ? "font.ttf" : fileName;
        var uploadInput = new RemoteStreamContent(stream, name, "application/octet-stream", content.Length);
        var dto = await proxy.UploadAsync(uploadInput, null, null);

        if (dto is null || string.IsNullOrWhiteSpace(dto.FamilyName))
            throw new InvalidOperationException("font upload returned no family name");

        // Registration changes FontFamilyNames and the font manager, so it runs on the UI thread
        // and its bool is awaited back here.
        var registered = await Dispatcher.UIThread.InvokeAsync(
            () => DesignerFonts.Register(dto.FamilyName, content));
        if (registered)
        {
            lock (_gate)
            {
                _remoteIds[DesignerFonts.ToFontFamilyName(dto.FamilyName)] = dto.Id;
            }
            DesignerFonts.FontLibraryLocked = false;
        }

        if (!registered)
        {
            // 本地登记失败时删除服务端副本。
            try { await proxy.DeleteAsync(dto.Id); }
            catch { }

            // The result of the delete is ignored; the caller still gets an exception naming the
            // family and the byte count.
            throw new InvalidOperationException(
                $"font register failed: {dto.FamilyName} ({content.Length} bytes)");
        }

        // Returns the prefixed name, e.g. family Foo gives fonts:designer#Foo.
        return DesignerFonts.ToFontFamilyName(dto.FamilyName);
    }

    //
    // 登录后从服务端列出字体，首次写入只填满名单，避免一次性下载全部字体。
    //
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var proxy = _serviceProvider.GetService<IFontAppService>();
        // A missing proxy is only logged, and the current list and lock state stay as they were.
        if (proxy is null) { DesignerFonts.LogFailure("font proxy unavailable"); return; }

        ListResultDto<DesignerFontDto> list;
        try
        {
            list = await proxy.GetListAsync(new GetDesignerFontListInput());
        }
        catch (Volo.Abp.Http.Client.AbpRemoteCallException restricted)
            when (restricted.Error?.Code == "Membership:MemberLevelRequired")
        {
            // 字体库需要会员等级：锁住字体库并移除待下载的远端字体名。
            DesignerFonts.FontLibraryLocked = true;
            await Dispatcher.UIThread.InvokeAsync(DesignerFonts.RemovePendingRemoteNames);
            DesignerFonts.LogFailure("font library requires membership");
            return;
        }
        catch (Exception ex) { DesignerFonts.LogFailure("get list failed: " + ex); return; }
        // Any successful list call unlocks the library, undoing an earlier membership lock.
        DesignerFonts.FontLibraryLocked = false;

        // An empty list returns before the collection is registered, so nothing becomes pending.
        if (list?.Items is null || list.Items.Count == 0) return;
        await Dispatcher.UIThread.InvokeAsync(DesignerFonts.EnsureCollectionRegistered);

        // Names are added in one pass on the UI thread; cancellation stops the loop between items
        // and keeps the names already added.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var dto in list.Items)
            {
                if (cancellationToken.IsCancellationRequested) return;
                if (string.IsNullOrWhiteSpace(dto.FamilyName)) continue;

                var name = DesignerFonts.ToFontFamilyName(dto.FamilyName);
                lock (_gate)
                    _remoteIds[name] = dto.Id;
                // Only the name is listed here; the font bytes are not fetched.
                DesignerFonts.AddRemoteName(dto.FamilyName);
            }
        });
    }

    //
    // 首次使用时按字体名对应的 Id 下载并登记远端字体。
    //
    public async Task<bool> EnsureLoadedAsync(string fontName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(fontName)) return false;
        // For a name that is not pending, the result is true for a registered font or any
        // unprefixed name such as Arial, and false for a prefixed name that is neither pending nor
        // registered.
        if (!DesignerFonts.IsRemotePending(fontName))
            // 不是待下载的远端字体（系统字体、本地导入字体）或已经登记过。
            return DesignerFonts.IsRegistered(fontName)
                || !fontName.StartsWith(DesignerFonts.Prefix, StringComparison.Ordinal);

        Task<bool>? inflight;
        // The lookup and the insert share one lock, so two callers cannot both start a download
        // for the same name.
        lock (_gate)
        {
            if (!_loading.TryGetValue(fontName, out inflight))
            {
                inflight = LoadRemoteAsync(fontName, cancellationToken);
                _loading[fontName] = inflight;
            }
        }

        return await inflight;
    }

    /// <summary>
    /// Downloads by the id held in _remoteIds and registers under the family name returned with the
    /// file; if that family differs from the requested name, the requested name stays pending.
    /// </summary>
    private async Task<bool> LoadRemoteAsync(string fontName, CancellationToken cancellationToken)
    {
        try
        {
            Guid id;
            lock (_gate)
            {
                // No id means neither refresh nor import has seen this name; the miss is logged
                // and the result is false.
                if (!_remoteIds.TryGetValue(fontName, out id))
                {
                    DesignerFonts.LogFailure("remote font id not found: " + fontName);
                    return false;
                }
            }

            var proxy = _serviceProvider.GetService<IFontAppService>();
            if (proxy is null) { DesignerFonts.LogFailure("font proxy unavailable (lazy load)"); return false; }

            var file = await proxy.GetFileAsync(id);
            if (file?.Content is null || file.Content.Length == 0)
            {
                DesignerFonts.LogFailure("empty font file: " + fontName);
                return false;
            }

            var ok = await Dispatcher.UIThread.InvokeAsync(
                () => DesignerFonts.Register(file.FamilyName, file.Content));
            if (!ok) DesignerFonts.LogFailure("lazy register returned false: " + fontName);
            return ok;
        }
        catch (Exception ex)
        {
            // Errors are logged and turned into false, so awaiting callers get false rather than
            // an exception.
            DesignerFonts.LogFailure("lazy load " + fontName + " failed: " + ex.Message);
            return false;
        }
        finally
        {
            // Dropping the entry lets a later call try the download again after a failure.
            lock (_gate)
                _loading.Remove(fontName);
        }
    }
}
