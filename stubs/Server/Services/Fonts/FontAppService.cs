// Stand-in for the backend's font library (FontManagement): font files uploaded per owner scope (the
// user, or the enterprise space of X-Enterprise-Id), kept in memory with the family name read from the
// font's name table (else from the file name). Every call is gated by the DesignerFonts entitlement.
using BelreLia.StandIn.Server.Rpc;
using BelreLia.StandIn.Server.Services.Enterprise;
using BelreLia.StandIn.Server.Services.Membership;
using FontManagement.Fonts;
using Membership.Entitlements;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;

namespace BelreLia.StandIn.Server.Services.Fonts;

public sealed class FontAppService(CurrentCall call, MembershipState membership, EnterpriseSpaces spaces) : IFontAppService
{
    public const int MaxFileSize = 20 * 1024 * 1024;
    public const int MaxFamilyNameLength = 128;
    public static readonly IReadOnlyList<string> Extensions = [".ttf", ".otf", ".ttc"];

    private sealed record Font(Guid Id, string Owner, string FamilyName, string FileName, byte[] Content, string? Remark, DateTime CreationTime);

    private readonly List<Font> _fonts = [];

    /// <summary>
    /// A .ttf/.otf/.ttc of at most 20 MB. The family is the given one, else the font's, else the file
    /// name's; a font of the same family in the same scope is replaced (its id is kept).
    /// </summary>
    public async Task<DesignerFontDto> UploadAsync(IRemoteStreamContent file, string? familyName, string? remark)
    {
        var owner = Gate();
        if (file == null)
        {
            throw RemoteError.Invalid("A font file is required.", nameof(file));
        }

        var fileName = Path.GetFileName(file.FileName ?? "");
        if (!Extensions.Contains(Path.GetExtension(fileName).ToLowerInvariant()))
        {
            throw RemoteError.Invalid($"Only {string.Join(", ", Extensions)} files are accepted ('{fileName}').", nameof(file));
        }

        using var buffer = new MemoryStream();
        await file.GetStream().CopyToAsync(buffer);
        if (buffer.Length == 0 || buffer.Length > MaxFileSize)
        {
            throw RemoteError.Invalid($"The font file must have 1 byte to {MaxFileSize / 1024 / 1024} MB.", nameof(file));
        }

        var content = buffer.ToArray();
        var family = familyName?.Trim();
        if (string.IsNullOrEmpty(family))
        {
            family = FontNameReader.FamilyName(content) ?? Path.GetFileNameWithoutExtension(fileName).Trim();
        }

        if (family.Length == 0 || family.Length > MaxFamilyNameLength)
        {
            throw RemoteError.Invalid($"The family name must have 1 to {MaxFamilyNameLength} characters.", nameof(familyName));
        }

        lock (_fonts)
        {
            var existing = _fonts.FindIndex(f => f.Owner == owner && f.FamilyName.Equals(family, StringComparison.OrdinalIgnoreCase));
            var font = new Font(existing >= 0 ? _fonts[existing].Id : Guid.NewGuid(), owner, family, fileName, content, remark, DateTime.UtcNow);
            if (existing >= 0)
            {
                _fonts[existing] = font;
            }
            else
            {
                _fonts.Add(font);
            }

            return new DesignerFontDto { Id = font.Id, FamilyName = font.FamilyName };
        }
    }

    /// <summary>The scope's fonts by family name.</summary>
    public Task<ListResultDto<DesignerFontDto>> GetListAsync(GetDesignerFontListInput input)
    {
        var owner = Gate();
        lock (_fonts)
        {
            var fonts = _fonts.Where(f => f.Owner == owner)
                .OrderBy(f => f.FamilyName, StringComparer.CurrentCultureIgnoreCase)
                .Select(f => new DesignerFontDto { Id = f.Id, FamilyName = f.FamilyName })
                .ToList();
            return Task.FromResult(new ListResultDto<DesignerFontDto>(fonts));
        }
    }

    public Task<DesignerFontFileDto> GetFileAsync(Guid id)
    {
        var font = Find(Gate(), id);
        return Task.FromResult(new DesignerFontFileDto { FamilyName = font.FamilyName, Content = font.Content });
    }

    public Task DeleteAsync(Guid id)
    {
        var font = Find(Gate(), id);
        lock (_fonts) _fonts.Remove(font);
        return Task.CompletedTask;
    }

    /// <summary>The entitlement and enterprise-membership checks; answers the owner key.</summary>
    private string Gate()
    {
        var caller = call.Caller;
        membership.Ensure(EntitlementKeys.DesignerFonts, caller.RequireUser().Id);
        spaces.CheckScope(caller);
        return caller.OwnerKey;
    }

    private Font Find(string owner, Guid id)
    {
        lock (_fonts)
        {
            return _fonts.FirstOrDefault(f => f.Id == id && f.Owner == owner)
                   ?? throw RemoteError.NotFound("FontManagement:FontNotFound", $"There is no font with id {id}.");
        }
    }
}
