/*
 * Holds the designer preferences as a case-insensitive map of JSON values that is loaded once from
 * a remote preference service and written back after changes. Each Set call updates the map and
 * schedules a save with a 600 ms debounce, so several quick changes produce one upload. Reset,
 * used when the account changes, clears the map and bumps two counters: one makes an in-flight
 * load discard its result, the other cancels pending saves. Uploads are skipped until a load has
 * succeeded, so defaults never overwrite the stored preferences.
 */
using Labeling.Preferences;
using BelreLia.Hosting;
using System.Collections.Concurrent;
using System.Text.Json;

namespace BelreLia.Core.Preferences;

public static class DesignerPreferenceStore
{
    private static readonly Dictionary<string, JsonElement> Values = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();
    private static bool _loading;
    /// <summary>
    /// Bumped by every change and by Reset. A delayed save proceeds only if the value is still the
    /// one it captured.
    /// </summary>
    private static int _saveVersion;
    /// <summary>
    /// Bumped by Reset. LoadAsync compares it with the value captured at its start to detect that
    /// the account changed while it was waiting.
    /// </summary>
    private static int _resetCount;

    public static bool IsLoaded { get; private set; }
    public static event Action? Applied;

    /// <summary>
    /// Concurrent callers return immediately while a load runs. If no service is registered or the
    /// call throws, IsLoaded stays false, so a later call can retry and saves remain blocked.
    /// </summary>
    public static async Task LoadAsync()
    {
        if (IsLoaded || _loading)
            return;

        _loading = true;
        var resets = _resetCount;
        try
        {
            var service = ServiceLocator.TryGetService<IDesignerPreferenceAppService>();
            if (service is null)
                return;

            // ConfigureAwait(true) resumes on the captured context, if there is one, so Applied is
            // raised there.
            var dto = await service.GetAsync().ConfigureAwait(true);
            lock (Gate)
            {
                // A reset since the call began (another user signed in) makes this answer stale.
                if (resets != _resetCount)
                    return;
                Values.Clear();
                if (!string.IsNullOrWhiteSpace(dto?.Json))
                {
                    try
                    {
                        var loaded = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(dto.Json);
                        if (loaded is not null)
                        {
                            foreach (var pair in loaded)
                                Values[pair.Key] = pair.Value;
                        }
                    }
                    catch (JsonException)
                    {
                        // 服务器偏好格式异常时回到内置默认值，避免影响启动。
                    }
                }
                IsLoaded = true;
            }

            // Raised outside the lock, and only after a load that was not superseded by a Reset.
            Applied?.Invoke();
        }
        catch (Exception)
        {
            // 远端服务暂时不可用时，本次会话继续使用默认偏好。
        }
        finally
        {
            // If Reset ran meanwhile, it already cleared _loading, and a newer load may have set
            // it again. Leaving the flag alone here avoids clearing that newer load's flag.
            if (resets == _resetCount)
                _loading = false;
        }
    }

    public static string? GetString(string key, string? fallback = null)
    {
        lock (Gate)
        {
            // A value of another JSON kind (number, array, null) returns the fallback, just as a
            // missing key does.
            return Values.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : fallback;
        }
    }

    public static bool GetBool(string key, bool fallback = false)
    {
        lock (Gate)
        {
            if (!Values.TryGetValue(key, out var value)) return fallback;
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => fallback
            };
        }
    }

    public static IReadOnlyList<string> GetStringList(string key)
    {
        lock (Gate)
        {
            if (!Values.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.Array)
                return Array.Empty<string>();

            // Non-string items and blank strings are dropped. For example, ["a", 3, " ", "b"]
            // yields ["a", "b"].
            return value.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!)
                .ToArray();
        }
    }

    public static void Set(string key, bool value)
        => SetValue(key, value);

    public static void Set(string key, string? value)
        => SetValue(key, value);

    public static void Set(string key, IReadOnlyList<string> values)
        => SetValue(key, values);

    /// <summary>切换账号前清空偏好：清内存并推进版本，让已排队的旧保存任务跳过。</summary>
    public static void Reset()
    {
        lock (Gate)
        {
            Values.Clear();
            IsLoaded = false;
            // A load still running belongs to the previous user: the next load doesn't wait for it.
            _resetCount++;
            _loading = false;
        }
        // This cancels any debounced save already queued for the previous account.
        Interlocked.Increment(ref _saveVersion);
    }

    /// <summary>立即把当前偏好写到服务器（换账号前调用）。</summary>
    public static Task SaveNowAsync() => SaveAsync();

    private static void SetValue<T>(string key, T value)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;

        // Serialized before taking the lock. A value whose raw JSON text is unchanged leaves the
        // map as it is and does not schedule a save.
        var element = JsonSerializer.SerializeToElement(value);
        lock (Gate)
        {
            if (Values.TryGetValue(key, out var oldValue)
                && oldValue.ValueKind == element.ValueKind
                && oldValue.GetRawText() == element.GetRawText())
            {
                return;
            }
            Values[key] = element;
        }
        ScheduleSave();
    }

    private static void ScheduleSave()
    {
        // Debounce example: a change at 0 ms captures version 5 and a change at 300 ms captures 6.
        // The first task wakes at 600 ms, sees 6 and quits; the second saves at 900 ms.
        int version = Interlocked.Increment(ref _saveVersion);
        _ = Task.Run(async () =>
        {
            await Task.Delay(600).ConfigureAwait(false);
            if (Volatile.Read(ref _saveVersion) != version)
                return;
            await SaveAsync().ConfigureAwait(false);
        });
    }

    private static async Task SaveAsync()
    {
        try
        {
            var service = ServiceLocator.TryGetService<IDesignerPreferenceAppService>();
            if (service is null)
                return;

            string json;
            lock (Gate)
            {
                // 偏好尚未从服务器载入成功时不上传，免得近乎空的映射覆盖服务器上的那份。
                if (!IsLoaded)
                    return;
                // Snapshotted under the lock so concurrent Set calls cannot change the map during
                // serialization.
                json = JsonSerializer.Serialize(Values);
            }

            await service.UpdateAsync(new SaveDesignerPreferenceDto { Json = json }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // 偏好保存失败不影响当前编辑，下一次修改会自动重试。
        }
    }
}
