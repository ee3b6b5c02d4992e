// Stand-in for the backend's template library (Labeling module): seeded categories and templates
// (DD JSON), listed and searched, with PNG previews drawn from each design; applying a template
// creates a label document for the caller. The admin CRUD is not served.
using System.Collections.Concurrent;
using System.Text.Json;
using BelreLia.StandIn.Server.Rpc;
using Labeling.Documents;
using Labeling.Templates;
using Volo.Abp.Application.Dtos;

namespace BelreLia.StandIn.Server.Services.Labeling;

public sealed class LabelTemplateAppService : ILabelTemplateAppService
{
    private const double PxPerMm = 96.0 / 25.4;

    private sealed record Category(Guid Id, string Code, string Name, string Icon, int SortOrder);

    private sealed record Template(Guid Id, string Code, string Name, Guid? CategoryId, string Description, string Tags, string ContentJson)
    {
        public LabelLayout Layout { get; } = LabelLayout.Parse(ContentJson);
    }

    private readonly ILabelDocumentAppService _documents;
    private readonly List<Category> _categories = [];
    private readonly List<Template> _templates = [];
    private readonly ConcurrentDictionary<(Guid, int), string> _pngCache = new();

    public LabelTemplateAppService(LabelDocumentAppService documents)
    {
        _documents = documents;
        var food = AddCategory("food", "食品", "restaurant");
        var logistics = AddCategory("logistics", "物流", "local_shipping");
        var retail = AddCategory("retail", "零售", "sell");

        AddTemplate("FD-001", "食品标签 60×40", food, "品名、配料、保质期", "食品,保质期", 60, 40,
            ("Text", "品名：", 3, 3, 54, 8), ("Text", "配料：", 3, 13, 54, 12), ("Barcode", "6901234567892", 3, 27, 40, 10));
        AddTemplate("FD-002", "烘焙价签 50×30", food, "烘焙店价签", "烘焙,价格", 50, 30,
            ("Text", "面包", 3, 3, 44, 10), ("Text", "¥ 12.00", 3, 16, 30, 10));
        AddTemplate("LG-001", "快递面单 100×150", logistics, "收件人、寄件人与运单条码", "快递,面单,物流", 100, 150,
            ("Text", "收件人", 5, 5, 90, 25), ("Text", "寄件人", 5, 35, 90, 20), ("Barcode", "SF1234567890", 5, 60, 90, 30), ("Text", "备注", 5, 95, 90, 50));
        AddTemplate("LG-002", "箱唛 100×60", logistics, "外箱标识", "箱唛,外箱", 100, 60,
            ("Text", "箱号", 5, 5, 60, 12), ("Barcode", "(00)123456789012345675", 5, 22, 90, 30));
        AddTemplate("RT-001", "货架价签 70×38", retail, "商品名与价格", "价签,货架", 70, 38,
            ("Text", "商品名", 3, 3, 64, 9), ("Text", "¥ 9.90", 3, 14, 40, 14), ("Barcode", "6901234567892", 45, 14, 22, 20));
    }

    public Task<ListResultDto<LabelTemplateCategoryDto>> GetCategoriesAsync() =>
        Task.FromResult(new ListResultDto<LabelTemplateCategoryDto>(_categories.OrderBy(c => c.SortOrder).Select(c => new LabelTemplateCategoryDto
        {
            Id = c.Id, Code = c.Code, Name = c.Name, Icon = c.Icon, SortOrder = c.SortOrder,
            TemplateCount = _templates.Count(t => t.CategoryId == c.Id),
        }).ToList()));

    /// <summary>
    /// CategoryId and Keyword (in name, code, tags or description, ignoring case) filter; ordered by
    /// code ("Name" sorts by name); paged (default 120, at most 1000).
    /// </summary>
    public Task<PagedResultDto<LabelTemplateDto>> GetListAsync(GetLabelTemplateListInput input)
    {
        var query = _templates.AsEnumerable();
        if (input.CategoryId is { } categoryId)
        {
            query = query.Where(t => t.CategoryId == categoryId);
        }

        if (!string.IsNullOrWhiteSpace(input.Keyword))
        {
            var keyword = input.Keyword.Trim();
            query = query.Where(t => new[] { t.Name, t.Code, t.Tags, t.Description }.Any(s => s.Contains(keyword, StringComparison.OrdinalIgnoreCase)));
        }

        var byName = input.Sorting?.TrimStart().StartsWith("name", StringComparison.OrdinalIgnoreCase) == true;
        var matches = (byName ? query.OrderBy(t => t.Name) : query.OrderBy(t => t.Code, StringComparer.Ordinal)).ToList();
        int take = input.MaxResultCount <= 0 ? LabelTemplateConsts.DefaultPageSize : Math.Min(input.MaxResultCount, 1000);
        var page = matches.Skip(Math.Max(0, input.SkipCount)).Take(take).Select(ToDto).ToList();
        return Task.FromResult(new PagedResultDto<LabelTemplateDto>(matches.Count, page));
    }

    /// <summary>List thumbnails (96 dpi, long side at most 480 px) of the known ids.</summary>
    public Task<ListResultDto<LabelTemplateThumbnailDto>> GetThumbnailsAsync(GetLabelTemplateThumbnailsInput input)
    {
        if (input.Ids.Count > LabelTemplateConsts.MaxThumbnailBatchSize)
        {
            throw RemoteError.Invalid($"At most {LabelTemplateConsts.MaxThumbnailBatchSize} ids per call.", nameof(input.Ids));
        }

        var items = input.Ids.Distinct()
            .Select(id => _templates.FirstOrDefault(t => t.Id == id))
            .OfType<Template>()
            .Select(t => new LabelTemplateThumbnailDto
            {
                TemplateId = t.Id,
                PngBase64 = Png(t, (int)Math.Min(480, Math.Max(t.Layout.WidthMm, t.Layout.HeightMm) * LabelTemplateConsts.ThumbnailDpi / 25.4)),
            })
            .ToList();
        return Task.FromResult(new ListResultDto<LabelTemplateThumbnailDto>(items));
    }

    /// <summary>The large preview: long side PreviewTargetPixels.</summary>
    public Task<LabelTemplateThumbnailDto> GetPreviewAsync(Guid id)
    {
        var template = Find(id);
        return Task.FromResult(new LabelTemplateThumbnailDto { TemplateId = id, PngBase64 = Png(template, LabelTemplateConsts.PreviewTargetPixels) });
    }

    /// <summary>A new label document of the caller, named after the template, with its design.</summary>
    public Task<LabelDocumentDto> ApplyAsync(Guid id, ApplyLabelTemplateDto input)
    {
        var template = Find(id);
        return _documents.CreateAsync(new CreateLabelDocumentDto { Name = template.Name, ContentJson = template.ContentJson });
    }

    public Task<LabelTemplateDetailDto> GetAsync(Guid id) => throw new NotSupportedException();

    public Task<LabelTemplateDetailDto> CreateAsync(CreateLabelTemplateDto input) => throw new NotSupportedException();

    public Task<LabelTemplateDetailDto> UpdateAsync(Guid id, UpdateLabelTemplateDto input) => throw new NotSupportedException();

    public Task DeleteAsync(Guid id) => throw new NotSupportedException();

    public Task<LabelTemplateDetailDto> RegenerateThumbnailAsync(Guid id) => throw new NotSupportedException();

    public Task<LabelTemplateDetailDto> RefreshMetadataAsync(Guid id) => throw new NotSupportedException();

    public Task<LabelTemplateCategoryDto> CreateCategoryAsync(CreateLabelTemplateCategoryDto input) => throw new NotSupportedException();

    public Task<LabelTemplateCategoryDto> UpdateCategoryAsync(Guid id, UpdateLabelTemplateCategoryDto input) => throw new NotSupportedException();

    public Task DeleteCategoryAsync(Guid id) => throw new NotSupportedException();

    private Template Find(Guid id) =>
        _templates.FirstOrDefault(t => t.Id == id) ?? throw RemoteError.NotFound("LabelTemplate:TemplateNotFound", $"There is no label template with id {id}.");

    private string Png(Template template, int longSidePx) =>
        _pngCache.GetOrAdd((template.Id, longSidePx), _ => Convert.ToBase64String(LabelThumbnail.Render(template.Layout, Math.Max(16, longSidePx))));

    private LabelTemplateDto ToDto(Template t) => new()
    {
        Id = t.Id, Name = t.Name,
        CategoryName = _categories.FirstOrDefault(c => c.Id == t.CategoryId)?.Name,
        WidthMm = t.Layout.WidthMm, HeightMm = t.Layout.HeightMm, ElementCount = t.Layout.ElementsMm.Count,
        HasThumbnail = true,
    };

    private Guid AddCategory(string code, string name, string icon)
    {
        var category = new Category(Guid.NewGuid(), code, name, icon, _categories.Count);
        _categories.Add(category);
        return category.Id;
    }

    /// <summary>A one-page DD document (PascalCase, as the app saves it); element boxes in mm.</summary>
    private void AddTemplate(string code, string name, Guid categoryId, string description, string tags, double widthMm, double heightMm,
        params (string Kind, string Text, double X, double Y, double W, double H)[] elements)
    {
        var content = new
        {
            Version = 1,
            Documents = new[]
            {
                new
                {
                    Name = name,
                    Templates = new[]
                    {
                        new
                        {
                            Name = "主标签", WidthMm = widthMm, HeightMm = heightMm, GridSpacingMm = 5.0,
                            Elements = elements.Select((e, i) => new Dictionary<string, object>
                            {
                                ["Kind"] = e.Kind, ["X"] = e.X * PxPerMm, ["Y"] = e.Y * PxPerMm,
                                ["Width"] = e.W * PxPerMm, ["Height"] = e.H * PxPerMm, ["ZIndex"] = i, ["Visible"] = true,
                                [e.Kind == "Text" ? "Text" : "Value"] = e.Text,
                            }).ToList(),
                        },
                    },
                    ActiveTemplateIndex = 0,
                },
            },
            ActiveDocumentIndex = 0,
        };
        _templates.Add(new Template(Guid.NewGuid(), code, name, categoryId, description, tags, JsonSerializer.Serialize(content)));
    }
}
