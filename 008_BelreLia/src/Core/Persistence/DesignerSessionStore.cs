/*
 * Keeps two small pieces of designer state: a session pointer saying which label and template were
 * last in use, and a local draft snapshot that can be recovered after a crash. Reads, writes and
 * deletes of both go through TryReadText, WriteText and DeleteText. These call ExternalStorage
 * when it is set and no test override is active, and otherwise use files whose folder FilePath
 * picks once from a list of platform candidates. The session is cached in memory after its first
 * load, so later reads do not touch storage again. Storage errors are swallowed and reported as
 * "nothing stored".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelreLia.Core.Persistence;

/// <summary>
/// 标签设计器的会话记忆：只记「上次操作的是哪一个标签、当前在编辑哪个模板」这两条指针，
/// 另外保存一份本地草稿，用于保存前崩溃后的恢复。
///
/// <para>设置了 <see cref="ExternalStorage"/> 时读写走外部存储（按账号隔离）；
/// 否则落在平台默认目录。读取失败或内容无效时静默忽略。</para>
/// </summary>
public static class DesignerSessionStore
{
    private const string FolderName = "BelreLia";
    private const string FileName = "designer-session.json";
    private const string DraftFileName = "designer-draft.json";

    /// <summary>防止异常大文档把设置目录撑爆；超过此值不写草稿（属于极端情况）。</summary>
    private const int MaxDraftChars = 8 * 1024 * 1024;

    /// <summary>
    /// Guards _cached, _loaded and the path-resolution fields; draft I/O runs outside this lock.
    /// </summary>
    private static readonly object Gate = new();
    private static DesignerSession? _cached;
    /// <summary>
    /// When true, _cached is authoritative even if null, so TryLoad does not read storage again
    /// (for example after ClearSession).
    /// </summary>
    private static bool _loaded;
    private static string? _filePathOverride;
    /// <summary>
    /// _resolved also records a failed resolution: once set, FilePath returns _resolvedPath even
    /// when that is null.
    /// </summary>
    private static bool _resolved;
    private static string? _resolvedPath;

    /// <summary>
    /// Reading this can trigger FilePath resolution, which may create a directory.
    /// </summary>
    public static bool IsAvailable => ExternalStorage is not null || FilePath is not null;

    /// <summary>
    /// 可选的外部存储抽象（按账号隔离）。设计器负责按当前账号设置 / 清除它；
    /// 未设置时本类回退到平台默认目录。
    /// </summary>
    public static IDesignerSessionStorage? ExternalStorage { get; set; }

    private static string? FilePath
    {
        get
        {
            lock (Gate)
            {
                if (_filePathOverride is not null)
                    return _filePathOverride;
                if (_resolved)
                    return _resolvedPath;
                // Set before probing, so a resolution that finds no usable candidate is cached as
                // null and is not retried unless UseFileForTests resets it.
                _resolved = true;

                var candidates = CandidatePaths();
                if (candidates.Count == 0)
                    return null;

                // 优先返回已经存在的文件；其次返回可写的第一个候选。
                foreach (var path in candidates)
                {
                    try
                    {
                        if (File.Exists(path))
                        {
                            _resolvedPath = path;
                            return path;
                        }
                    }
                    catch { }
                }
                // Second pass: no candidate file exists yet, so the first candidate whose
                // directory can be created wins, without checking whether the file itself is
                // writable.
                foreach (var path in candidates)
                {
                    try
                    {
                        var dir = Path.GetDirectoryName(path);
                        if (!string.IsNullOrEmpty(dir))
                            Directory.CreateDirectory(dir!);
                        _resolvedPath = path;
                        return path;
                    }
                    catch { }
                }
                return null;
            }
        }
    }

    /// <summary>
    /// The draft lives beside the session file, so it follows whichever folder FilePath chose,
    /// including a test override.
    /// </summary>
    private static string? DraftPath
    {
        get
        {
            var main = FilePath;
            if (main is null) return null;
            var dir = Path.GetDirectoryName(main);
            return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, DraftFileName);
        }
    }

    /// <summary>
    /// Candidates are tried in order: roaming app data, local app data, HOME, then the temp folder.
    /// Each yields root/BelreLia/designer-session.json, and duplicates that differ only in case are
    /// dropped. For example, if HOME and ApplicationData resolve to the same path, it appears only
    /// once.
    /// </summary>
    private static List<string> CandidatePaths()
    {
        var result = new List<string>(4);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Try(string? root)
        {
            if (string.IsNullOrWhiteSpace(root))
                return;
            try
            {
                var p = Path.Combine(root, FolderName, FileName);
                if (seen.Add(p))
                    result.Add(p);
            }
            catch { }
        }

        try { Try(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)); } catch { }
        try { Try(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)); } catch { }
        try { Try(Environment.GetEnvironmentVariable("HOME")); } catch { }
        try { Try(Path.GetTempPath()); } catch { }

        return result;
    }

    /// <summary>
    /// An empty labelId is ignored. If the label ID, label name and template name all match the
    /// cached session, only the cache (with its new timestamp) is updated and storage is not
    /// written. So the stored SavedAtUtc can be older than the cached one.
    /// </summary>
    public static void Remember(Guid labelId, string? labelName, string? activeTemplateName)
    {
        if (labelId == Guid.Empty)
            return;

        var session = new DesignerSession
        {
            LabelId = labelId,
            LabelName = labelName,
            ActiveTemplateName = activeTemplateName,
            SavedAtUtc = DateTimeOffset.UtcNow
        };

        lock (Gate)
        {
            if (_cached is { } previous
                && previous.LabelId == session.LabelId
                && string.Equals(previous.LabelName, session.LabelName, StringComparison.Ordinal)
                && string.Equals(previous.ActiveTemplateName, session.ActiveTemplateName, StringComparison.Ordinal))
            {
                _cached = session;
                _loaded = true;
                return;
            }
            _cached = session;
            _loaded = true;
        }

        WriteToDisk(session);
    }

    /// <summary>读取上次记忆的会话；本机没有记忆（全新环境）时返回 null。</summary>
    public static DesignerSession? TryLoad()
    {
        // The first call loads from storage; a stored session with an empty LabelId is reported as
        // null.
        lock (Gate)
        {
            if (!_loaded)
            {
                _loaded = true;
                _cached = ReadFromDisk();
            }
            var s = _cached;
            return s is not null && s.LabelId != Guid.Empty ? s : null;
        }
    }

    public static void Clear()
    {
        ClearSession();
        ClearDraft();
    }

    /// <summary>
    /// 清掉会话指针（保留草稿）。账号切换时调用，否则上一账号的记忆会被本机遗留，
    /// 下一个登录的账号会带着不属于自己的标签 ID 去恢复。
    /// </summary>
    public static void ClearSession()
    {
        lock (Gate)
        {
            // Marking the cache as loaded with null keeps TryLoad from reading the session back,
            // even if the delete below fails.
            _cached = null;
            _loaded = true;
        }

        DeleteText(FileName);
    }

    /// <summary>
    /// 持久化当前设计中的标签快照，防止保存前崩溃丢失编辑。
    /// </summary>
    public static void SaveDraft(Guid labelId, string? labelName, string? activeTemplateName, string json)
    {
        // Blank or oversized JSON is skipped without touching storage, so any earlier draft stays
        // in place.
        if (string.IsNullOrWhiteSpace(json)) return;
        if (json.Length > MaxDraftChars) return; // 极端大文档不写本地草稿
        var draft = new DesignerDraft
        {
            LabelId = labelId == Guid.Empty ? Guid.Empty : labelId,
            LabelName = labelName,
            ActiveTemplateName = activeTemplateName,
            Json = json,
            SavedAtUtc = DateTimeOffset.UtcNow
        };
        WriteText(DraftFileName, JsonSerializer.Serialize(draft));
    }

    public static DesignerDraft? TryLoadDraft()
    {
        // A draft that fails to parse, or that has a blank Json payload, counts as no draft.
        if (!TryReadText(DraftFileName, out var text) || string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            var draft = JsonSerializer.Deserialize<DesignerDraft>(text);
            if (draft is null || string.IsNullOrWhiteSpace(draft.Json))
                return null;
            return draft;
        }
        catch
        {
            return null;
        }
    }

    public static void ClearDraft() => DeleteText(DraftFileName);

    /// <summary>仅供测试代码使用：把记忆文件重定向到临时目录。</summary>
    internal static void UseFileForTests(string? path)
    {
        // Clears every cache so the next access re-resolves the path and reloads. Passing null
        // returns to normal candidate resolution.
        lock (Gate)
        {
            _filePathOverride = path;
            _resolved = false;
            _resolvedPath = null;
            _cached = null;
            _loaded = false;
        }
    }

    private static void WriteToDisk(DesignerSession session)
    {
        var text = JsonSerializer.Serialize(session);
        WriteText(FileName, text);
    }

    private static DesignerSession? ReadFromDisk()
    {
        if (!TryReadText(FileName, out var text) || string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            return JsonSerializer.Deserialize<DesignerSession>(text);
        }
        catch
        {
            return null;
        }
    }

    private static bool TryReadText(string logicalName, out string? text)
    {
        text = null;
        var external = ExternalStorage;
        // A test override always forces file I/O, even when external storage is set. A null return
        // from external storage means nothing is stored.
        if (external is not null && _filePathOverride is null)
        {
            try
            {
                text = external.Read(logicalName);
                return text is not null;
            }
            catch
            {
                return false;
            }
        }
        var path = ResolvePath(logicalName);
        if (path is null)
            return false;
        try
        {
            if (!File.Exists(path))
                return false;
            text = File.ReadAllText(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Failures are swallowed in both branches; the caller gets no signal that nothing was written.
    /// </summary>
    private static void WriteText(string logicalName, string text)
    {
        var external = ExternalStorage;
        if (external is not null && _filePathOverride is null)
        {
            try { external.Write(logicalName, text); } catch { }
            return;
        }
        var path = ResolvePath(logicalName);
        if (path is null)
            return;
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(path, text);
        }
        catch { }
    }

    private static void DeleteText(string logicalName)
    {
        var external = ExternalStorage;
        if (external is not null && _filePathOverride is null)
        {
            try { external.Delete(logicalName); } catch { }
            return;
        }
        var path = ResolvePath(logicalName);
        if (path is null)
            return;
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// Any logical name other than FileName maps to the draft path.
    /// </summary>
    private static string? ResolvePath(string logicalName)
        => string.Equals(logicalName, FileName, StringComparison.Ordinal) ? FilePath : DraftPath;

    /// <summary>
    /// Serialized with the default System.Text.Json options, so the stored property names match
    /// these property names.
    /// </summary>
    public sealed class DesignerSession
    {
        public Guid LabelId { get; set; }
        public string? LabelName { get; set; }
        public string? ActiveTemplateName { get; set; }
        public DateTimeOffset SavedAtUtc { get; set; }
    }

    public sealed class DesignerDraft
    {
        public Guid LabelId { get; set; }
        public string? LabelName { get; set; }
        public string? ActiveTemplateName { get; set; }
        public string Json { get; set; } = string.Empty;
        public DateTimeOffset SavedAtUtc { get; set; }
    }
}
