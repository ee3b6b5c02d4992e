// Stand-in for the backend's label library (Labeling module): label documents (DD JSON) and their
// folder tree, in memory, per user and enterprise space (Caller.OwnerKey).
using System.Text.Json;
using BelreLia.StandIn.Server.Rpc;
using Labeling.Documents;
using Volo.Abp;
using Volo.Abp.Application.Dtos;

namespace BelreLia.StandIn.Server.Services.Labeling;

public sealed class LabelDocumentAppService(CurrentCall call) : ILabelDocumentAppService
{
    private const string DefaultDocumentName = "未命名";
    private const string DefaultFolderName = "新建文件夹";

    private sealed class Document
    {
        public required Guid Id { get; init; }
        public required string Owner { get; init; }
        public required Guid CreatorId { get; init; }
        public required DateTime CreationTime { get; init; }
        public required string Name { get; set; }
        public required string ContentJson { get; set; }
        public Guid? FolderId { get; set; }
        public DateTime? LastModificationTime { get; set; }
        public Guid? LastModifierId { get; set; }
    }

    private sealed class Folder
    {
        public required Guid Id { get; init; }
        public required string Owner { get; init; }
        public required string Name { get; set; }
        public Guid? ParentId { get; set; }
        public int SortOrder { get; set; }
    }

    private readonly object _gate = new();
    private readonly List<Document> _documents = [];
    private readonly List<Folder> _folders = [];

    /// <summary>
    /// Keyword: part of the name, ignoring case. FolderId: only that folder's documents (null: all).
    /// Sorting: "Name", "CreationTime", "LastModificationTime" or "Size", then "asc"/"desc"
    /// (default: last change, newest first). Items carry no content.
    /// </summary>
    public Task<PagedResultDto<LabelDocumentDto>> GetListAsync(GetLabelDocumentListInput input)
    {
        var owner = call.Caller.OwnerKey;
        lock (_gate)
        {
            var query = _documents.Where(d => d.Owner == owner);
            if (!string.IsNullOrWhiteSpace(input.Keyword))
            {
                var keyword = input.Keyword.Trim();
                query = query.Where(d => d.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            }

            if (input.FolderId is { } folderId)
            {
                query = query.Where(d => d.FolderId == folderId);
            }

            var matches = Sort(query, input.Sorting).ToList();
            int take = input.MaxResultCount <= 0 ? LabelLibraryConsts.DefaultPageSize : Math.Min(input.MaxResultCount, 1000);
            var page = matches.Skip(Math.Max(0, input.SkipCount)).Take(take).Select(d => Fill(new LabelDocumentDto(), d)).ToList();
            return Task.FromResult(new PagedResultDto<LabelDocumentDto>(matches.Count, page));
        }
    }

    public Task<LabelDocumentWithContentDto> GetWithContentAsync(Guid id)
    {
        lock (_gate)
        {
            var document = FindDocument(id);
            var dto = Fill(new LabelDocumentWithContentDto(), document);
            dto.ContentJson = document.ContentJson;
            return Task.FromResult(dto);
        }
    }

    public Task<ListResultDto<LabelFolderDto>> GetFoldersAsync()
    {
        var owner = call.Caller.OwnerKey;
        lock (_gate)
        {
            var folders = _folders.Where(f => f.Owner == owner)
                .OrderBy(f => f.ParentId).ThenBy(f => f.SortOrder)
                .Select(ToDto).ToList();
            return Task.FromResult(new ListResultDto<LabelFolderDto>(folders));
        }
    }

    public Task<LabelFolderDto> CreateFolderAsync(CreateLabelFolderDto input)
    {
        var owner = call.Caller.OwnerKey;
        var name = FolderName(input.Name, allowBlank: true);
        lock (_gate)
        {
            if (input.ParentId is { } parentId)
            {
                FindFolder(parentId);
            }

            var folder = new Folder
            {
                Id = Guid.NewGuid(), Owner = owner, Name = name, ParentId = input.ParentId,
                SortOrder = Siblings(owner, input.ParentId).Select(f => f.SortOrder + 1).DefaultIfEmpty(0).Max(),
            };
            _folders.Add(folder);
            return Task.FromResult(ToDto(folder));
        }
    }

    public Task<LabelFolderDto> RenameFolderAsync(Guid id, RenameLabelFolderDto input)
    {
        var name = FolderName(input.Name, allowBlank: false);
        lock (_gate)
        {
            var folder = FindFolder(id);
            folder.Name = name;
            return Task.FromResult(ToDto(folder));
        }
    }

    /// <summary>Only an empty folder (no documents, no subfolders) is deleted.</summary>
    public Task DeleteFolderAsync(Guid id)
    {
        lock (_gate)
        {
            var folder = FindFolder(id);
            if (_documents.Any(d => d.Owner == folder.Owner && d.FolderId == id) || _folders.Any(f => f.Owner == folder.Owner && f.ParentId == id))
            {
                throw new BusinessException("LabelLibrary:FolderNotEmpty", "文件夹不为空：请先移走或删除其中的标签和子文件夹。");
            }

            _folders.Remove(folder);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Puts the folder under ParentId (null: the root), just before the sibling BeforeId or last;
    /// the siblings are renumbered 0, 1, 2...
    /// </summary>
    public Task<LabelFolderDto> MoveFolderAsync(Guid id, MoveLabelFolderDto input)
    {
        lock (_gate)
        {
            var folder = FindFolder(id);
            for (var ancestor = input.ParentId; ancestor is { } a; ancestor = FindFolder(a).ParentId)
            {
                if (a == id)
                {
                    throw RemoteError.Invalid("A folder can't be moved into itself or one of its subfolders.", nameof(input.ParentId));
                }
            }

            var siblings = Siblings(folder.Owner, input.ParentId).Where(f => f.Id != id).OrderBy(f => f.SortOrder).ToList();
            int index = siblings.Count;
            if (input.BeforeId is { } beforeId)
            {
                index = siblings.FindIndex(f => f.Id == beforeId);
                if (index < 0)
                {
                    throw RemoteError.Invalid("BeforeId is not a folder beside the new place.", nameof(input.BeforeId));
                }
            }

            siblings.Insert(index, folder);
            folder.ParentId = input.ParentId;
            for (int i = 0; i < siblings.Count; i++)
            {
                siblings[i].SortOrder = i;
            }

            return Task.FromResult(ToDto(folder));
        }
    }

    /// <summary>A new document at the root; a blank name becomes "未命名".</summary>
    public Task<LabelDocumentDto> CreateAsync(CreateLabelDocumentDto input)
    {
        var caller = call.Caller;
        var name = DocumentName(input.Name, allowBlank: true);
        var content = Content(input.ContentJson);
        lock (_gate)
        {
            var document = new Document
            {
                Id = Guid.NewGuid(), Owner = caller.OwnerKey, CreatorId = caller.RequireUser().Id, CreationTime = DateTime.UtcNow,
                Name = name, ContentJson = content,
            };
            _documents.Add(document);
            return Task.FromResult(Fill(new LabelDocumentDto(), document));
        }
    }

    /// <summary>Applies Name and ContentJson when given, and FolderId when ChangeFolder is set.</summary>
    public Task<LabelDocumentDto> UpdateAsync(Guid id, UpdateLabelDocumentDto input)
    {
        var userId = call.Caller.RequireUser().Id;
        var name = input.Name == null ? null : DocumentName(input.Name, allowBlank: false);
        var content = input.ContentJson == null ? null : Content(input.ContentJson);
        lock (_gate)
        {
            var document = FindDocument(id);
            if (input.ChangeFolder && input.FolderId is { } folderId)
            {
                FindFolder(folderId);
            }

            document.Name = name ?? document.Name;
            document.ContentJson = content ?? document.ContentJson;
            if (input.ChangeFolder)
            {
                document.FolderId = input.FolderId;
            }

            document.LastModificationTime = DateTime.UtcNow;
            document.LastModifierId = userId;
            return Task.FromResult(Fill(new LabelDocumentDto(), document));
        }
    }

    /// <summary>A new document with the same content; name "… 副本" and the same folder unless given.</summary>
    public Task<LabelDocumentDto> CopyAsync(Guid id, CopyLabelDocumentDto input)
    {
        var caller = call.Caller;
        lock (_gate)
        {
            var source = FindDocument(id);
            var name = string.IsNullOrWhiteSpace(input.Name) ? source.Name + " 副本" : input.Name.Trim();
            var folderId = input.FolderId ?? source.FolderId;
            if (folderId is { } f)
            {
                FindFolder(f);
            }

            var copy = new Document
            {
                Id = Guid.NewGuid(), Owner = source.Owner, CreatorId = caller.RequireUser().Id, CreationTime = DateTime.UtcNow,
                Name = name.Length > LabelLibraryConsts.MaxNameLength ? name[..LabelLibraryConsts.MaxNameLength] : name,
                ContentJson = source.ContentJson, FolderId = folderId,
            };
            _documents.Add(copy);
            return Task.FromResult(Fill(new LabelDocumentDto(), copy));
        }
    }

    public Task DeleteAsync(Guid id)
    {
        lock (_gate)
        {
            _documents.Remove(FindDocument(id));
            return Task.CompletedTask;
        }
    }

    private static IEnumerable<Document> Sort(IEnumerable<Document> documents, string? sorting)
    {
        var parts = (sorting ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool descending = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
        Func<Document, object>? key = parts.FirstOrDefault()?.ToLowerInvariant() switch
        {
            "name" => d => d.Name,
            "creationtime" => d => d.CreationTime,
            "size" => d => d.ContentJson.Length,
            "lastmodificationtime" => d => d.LastModificationTime ?? d.CreationTime,
            _ => null,
        };
        if (key == null)
        {
            (key, descending) = (d => d.LastModificationTime ?? d.CreationTime, true);
        }

        return descending ? documents.OrderByDescending(key) : documents.OrderBy(key);
    }

    private Document FindDocument(Guid id)
    {
        var owner = call.Caller.OwnerKey;
        return _documents.FirstOrDefault(d => d.Id == id && d.Owner == owner)
               ?? throw RemoteError.NotFound("LabelLibrary:DocumentNotFound", $"There is no label document with id {id}.");
    }

    private Folder FindFolder(Guid id)
    {
        var owner = call.Caller.OwnerKey;
        return _folders.FirstOrDefault(f => f.Id == id && f.Owner == owner)
               ?? throw RemoteError.NotFound("LabelLibrary:FolderNotFound", $"There is no label folder with id {id}.");
    }

    private IEnumerable<Folder> Siblings(string owner, Guid? parentId) => _folders.Where(f => f.Owner == owner && f.ParentId == parentId);

    private LabelFolderDto ToDto(Folder folder) => new()
    {
        Id = folder.Id, Name = folder.Name, ParentId = folder.ParentId, SortOrder = folder.SortOrder,
        DocumentCount = _documents.Count(d => d.Owner == folder.Owner && d.FolderId == folder.Id),
    };

    private static T Fill<T>(T dto, Document document) where T : LabelDocumentDto
    {
        dto.Id = document.Id;
        dto.Name = document.Name;
        dto.FolderId = document.FolderId;
        dto.Size = document.ContentJson.Length;
        dto.CreationTime = document.CreationTime;
        dto.CreatorId = document.CreatorId;
        dto.LastModificationTime = document.LastModificationTime;
        dto.LastModifierId = document.LastModifierId;
        return dto;
    }

    private static string DocumentName(string? name, bool allowBlank) =>
        CheckedName(name, allowBlank ? DefaultDocumentName : null, LabelLibraryConsts.MaxNameLength, "Name");

    private static string FolderName(string? name, bool allowBlank) =>
        CheckedName(name, allowBlank ? DefaultFolderName : null, LabelLibraryConsts.MaxFolderNameLength, "Name");

    private static string CheckedName(string? name, string? fallback, int maxLength, string member)
    {
        name = name?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return fallback ?? throw RemoteError.Invalid("The name must not be empty.", member);
        }

        return name.Length <= maxLength ? name : throw RemoteError.Invalid($"The name is longer than {maxLength} characters.", member);
    }

    /// <summary>The DD content: a JSON object of at most MaxContentLength characters.</summary>
    private static string Content(string? json)
    {
        if (string.IsNullOrEmpty(json) || json.Length > LabelLibraryConsts.MaxContentLength)
        {
            throw RemoteError.Invalid($"ContentJson must be given and at most {LabelLibraryConsts.MaxContentLength} characters.", "ContentJson");
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                return json;
            }
        }
        catch (JsonException)
        {
        }

        throw RemoteError.Invalid("ContentJson is not a JSON object.", "ContentJson");
    }
}
