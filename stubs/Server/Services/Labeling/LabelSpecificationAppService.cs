// Stand-in for the backend's label specifications (006_Labeling, Specifications): specification
// documents uploaded per owner scope (the user, or the enterprise space of X-Enterprise-Id), their
// files kept in memory. There is no AI: parsing (gated by
// AiSpecificationParse, charged PointChargeRates.SpecificationParse points) marks the specification
// parsed with a summary of its files, and its design (GetLdprojJsonAsync) is one label that lists
// the files by name and size.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using BelreLia.StandIn.Server.Rpc;
using BelreLia.StandIn.Server.Services.Enterprise;
using BelreLia.StandIn.Server.Services.Membership;
using Labeling.Specifications;
using Membership.Entitlements;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;

namespace BelreLia.StandIn.Server.Services.Labeling;

public sealed class LabelSpecificationAppService(
    CurrentCall call, MembershipState membership, EnterpriseSpaces spaces, LabelTemplateAssistantAppService assistant)
    : ILabelSpecificationAppService
{
    public const int MaxFileSize = 20 * 1024 * 1024;
    public const int MaxFiles = 20;
    public static readonly IReadOnlyList<string> Extensions = [".pdf", ".docx", ".xlsx", ".png", ".jpg", ".jpeg"];

    private const double PxPerMm = 96 / 25.4;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private sealed record SpecFile(string FileName, string? ContentType, byte[] Content);

    private sealed class Specification
    {
        public required Guid Id { get; init; }
        public required string Owner { get; init; }
        public required string Name { get; init; }
        public List<SpecFile> Files { get; } = [];
        public string ParseStatus { get; set; } = LabelSpecificationParseStatus.Pending;
        public string? ErrorMessage { get; set; }
        public string? LdprojJson { get; set; }
    }

    private readonly List<Specification> _specifications = [];

    public Task<LabelSpecificationUploadOptionsDto> GetUploadOptionsAsync() => Task.FromResult(new LabelSpecificationUploadOptionsDto
    {
        Accept = string.Join(",", Extensions),
        AllowedExtensionsDisplay = "PDF、Word、Excel、图片（PNG/JPG）",
        MaxFileSizeDisplay = $"{MaxFileSize / 1024 / 1024} MB",
    });

    /// <summary>A new specification named after the file (without its extension), pending parse.</summary>
    public async Task<LabelSpecificationDto> UploadAsync(IRemoteStreamContent file)
    {
        var owner = Owner();
        var specFile = await ReadAsync(file);
        var name = Path.GetFileNameWithoutExtension(specFile.FileName).Trim();
        var specification = new Specification
        {
            Id = Guid.NewGuid(), Owner = owner,
            Name = name.Length == 0 ? "未命名规范" : name.Length > LabelSpecificationConsts.MaxNameLength ? name[..LabelSpecificationConsts.MaxNameLength] : name,
        };
        specification.Files.Add(specFile);
        lock (_specifications)
        {
            _specifications.Add(specification);
            return ToDto(specification);
        }
    }

    /// <summary>One more file; a parsed specification goes back to pending.</summary>
    public async Task<LabelSpecificationDto> AddFileAsync(Guid id, IRemoteStreamContent file)
    {
        var specFile = await ReadAsync(file);
        lock (_specifications)
        {
            var specification = Find(id);
            if (specification.Files.Count >= MaxFiles)
            {
                throw RemoteError.Invalid($"A specification holds at most {MaxFiles} files.", nameof(file));
            }

            specification.Files.Add(specFile);
            (specification.ParseStatus, specification.ErrorMessage, specification.LdprojJson) = (LabelSpecificationParseStatus.Pending, null, null);
            return ToDto(specification);
        }
    }

    public Task<LabelSpecificationDto> GetAsync(Guid id)
    {
        lock (_specifications)
        {
            return Task.FromResult(ToDto(Find(id)));
        }
    }

    /// <summary>Null until the specification is parsed.</summary>
    public Task<string?> GetLdprojJsonAsync(Guid id)
    {
        lock (_specifications)
        {
            return Task.FromResult(Find(id).LdprojJson);
        }
    }

    /// <summary>
    /// Gated and charged; then parsed at once: the summary (in ErrorMessage, which the app shows as a
    /// note) and the design are computed from the file names and sizes.
    /// </summary>
    public Task<LabelSpecificationDto> ParseAsync(Guid id, Guid workspaceId)
    {
        var userId = call.Caller.RequireUser().Id;
        membership.Ensure(EntitlementKeys.AiSpecificationParse, userId);
        if (workspaceId != Guid.Empty && workspaceId != assistant.Workspace.Id)
        {
            throw RemoteError.NotFound("Labeling:AssistantWorkspaceNotFound", $"There is no assistant workspace with id {workspaceId}.");
        }

        lock (_specifications)
        {
            var specification = Find(id);
            if (specification.ParseStatus == LabelSpecificationParseStatus.Parsed)
            {
                return Task.FromResult(ToDto(specification));
            }

            membership.Charge(userId, membership.Options.Points.SpecificationParse, "AI 规格解析");
            long total = specification.Files.Sum(f => (long)f.Content.Length);
            specification.ErrorMessage =
                $"替身服务没有 AI：未识别文件内容，只按 {specification.Files.Count} 个文件（共 {Size(total)}）的名称生成了一张清单标签。";
            specification.LdprojJson = Design(specification);
            specification.ParseStatus = LabelSpecificationParseStatus.Parsed;
            return Task.FromResult(ToDto(specification));
        }
    }

    public Task DeleteAsync(Guid id)
    {
        lock (_specifications)
        {
            _specifications.Remove(Find(id));
            return Task.CompletedTask;
        }
    }

    public Task<PagedResultDto<LabelSpecificationDto>> GetListAsync(GetLabelSpecificationListInput input) => throw new NotSupportedException();

    public Task<string?> GetParsedJsonAsync(Guid id) => throw new NotSupportedException();

    public Task<LabelSpecificationDto> UpdateAsync(Guid id, UpdateLabelSpecificationDto input) => throw new NotSupportedException();

    /// <summary>
    /// A DocumentFile of one 100 mm wide label: the specification's name in bold, then one line per
    /// file, "name (size)".
    /// </summary>
    private static string Design(Specification specification)
    {
        const double width = 100, margin = 4, line = 7;
        var elements = new JsonArray { TextElement(specification.Name, margin, margin, width - 2 * margin, 9, 14, bold: true) };
        for (int i = 0; i < specification.Files.Count; i++)
        {
            var file = specification.Files[i];
            elements.Add(TextElement($"{i + 1}. {file.FileName}（{Size(file.Content.Length)}）", margin, margin + 10 + i * line, width - 2 * margin, line - 1, 9, bold: false));
        }

        double height = Math.Max(60, margin * 2 + 10 + specification.Files.Count * line);
        var design = new JsonObject
        {
            ["Version"] = 1,
            ["ActiveDocumentIndex"] = 0,
            ["Documents"] = new JsonArray
            {
                new JsonObject
                {
                    ["Name"] = specification.Name,
                    ["ActiveTemplateIndex"] = 0,
                    ["Templates"] = new JsonArray
                    {
                        new JsonObject { ["Name"] = "主标签", ["WidthMm"] = width, ["HeightMm"] = height, ["GridSpacingMm"] = 5, ["Elements"] = elements },
                    },
                },
            },
        };
        return design.ToJsonString(Json);
    }

    /// <summary>A text element; positions in millimetres, stored in the designer's pixels (96 dpi).</summary>
    private static JsonObject TextElement(string text, double xMm, double yMm, double widthMm, double heightMm, double fontSize, bool bold) => new()
    {
        ["Kind"] = "Text", ["X"] = Math.Round(xMm * PxPerMm, 2), ["Y"] = Math.Round(yMm * PxPerMm, 2),
        ["Width"] = Math.Round(widthMm * PxPerMm, 2), ["Height"] = Math.Round(heightMm * PxPerMm, 2),
        ["Text"] = text, ["FontSize"] = fontSize, ["Bold"] = bold, ["Foreground"] = "#000000",
    };

    private static string Size(long bytes) =>
        bytes >= 1024 * 1024 ? $"{bytes / 1024d / 1024:0.#} MB" : bytes >= 1024 ? $"{bytes / 1024d:0.#} KB" : $"{bytes} B";

    /// <summary>An accepted file (extension of Extensions, 1 byte to MaxFileSize) read into memory.</summary>
    private static async Task<SpecFile> ReadAsync(IRemoteStreamContent? file)
    {
        if (file == null)
        {
            throw RemoteError.Invalid("A file is required.", nameof(file));
        }

        var fileName = Path.GetFileName(file.FileName ?? "");
        if (!Extensions.Contains(Path.GetExtension(fileName).ToLowerInvariant()) || fileName.Length > LabelSpecificationConsts.MaxFileNameLength)
        {
            throw RemoteError.Invalid($"Only {string.Join(", ", Extensions)} files are accepted ('{fileName}').", nameof(file));
        }

        using var buffer = new MemoryStream();
        await file.GetStream().CopyToAsync(buffer);
        if (buffer.Length == 0 || buffer.Length > MaxFileSize)
        {
            throw RemoteError.Invalid($"The file must have 1 byte to {MaxFileSize / 1024 / 1024} MB.", nameof(file));
        }

        return new SpecFile(fileName, file.ContentType, buffer.ToArray());
    }

    private Specification Find(Guid id)
    {
        var owner = Owner();
        return _specifications.FirstOrDefault(s => s.Id == id && s.Owner == owner)
               ?? throw RemoteError.NotFound("Labeling:SpecificationNotFound", $"There is no label specification with id {id}.");
    }

    /// <summary>The owner key, once an X-Enterprise-Id is checked (the caller an Active member).</summary>
    private string Owner()
    {
        spaces.CheckScope(call.Caller);
        return call.Caller.OwnerKey;
    }

    private static LabelSpecificationDto ToDto(Specification s) => new()
    {
        Id = s.Id, Name = s.Name, FileCount = s.Files.Count, ParseStatus = s.ParseStatus, ErrorMessage = s.ErrorMessage,
        IsParsed = s.ParseStatus == LabelSpecificationParseStatus.Parsed,
    };
}
