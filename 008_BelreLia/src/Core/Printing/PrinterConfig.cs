/*
 * Keeps printer settings in preferences as a JSON array of profiles plus a current-profile id, and
 * copies the chosen profile into five older single-value keys. The first read of Printers migrates
 * those older keys and the saved network addresses into profiles if the profile key has never been
 * written, then parses the stored JSON. Select, Save, Delete and SetDefault each write the list
 * and/or the current id, then call SyncCurrentFromProfiles so the older keys follow the current
 * profile. Save and Delete repair the default flag so a non-empty list keeps at least one default.
 */
using BelreLia.Core.Preferences;

namespace BelreLia.Core.Printing;

/// <summary>
/// 打印机连接配置。全局一次设置，各设计分页共用，持久化于首选项。
/// 多打印机用配置文件表达：每条一种连接方式、机型语言、波特率与 DPI；当前选中项决定打印走哪台。
/// 设备 ID / 名称 / 语言 / 波特率 / DPI 五个旧键仍在此处读写，并随当前选中项同步。
/// </summary>
public static class PrinterConfig
{
    /// <summary>
    /// The first five keys hold the single-printer values that SyncCurrentFromProfiles writes and
    /// that EnsureMigratedProfiles reads when no profile list exists yet.
    /// </summary>
    private const string KeyDeviceId = "printer.device.id";
    private const string KeyDeviceName = "printer.device.name";
    private const string KeyLanguage = "printer.language";
    private const string KeyBaudRate = "printer.baud";
    private const string KeyDpi = "printer.dpi";
    /// <summary>
    /// Holds a plain string list of addresses, not JSON; see NetworkPrinters and AddNetworkPrinter.
    /// </summary>
    private const string KeyNetworkPrinters = "printer.network";
    /// <summary>
    /// Holds the JSON array written by StoreProfiles; once this key is non-null, even as "[]",
    /// migration never runs again.
    /// </summary>
    private const string KeyProfiles = "printer.profiles";
    private const string KeyCurrentId = "printer.current.id";

    /// <summary>常用波特率档位。</summary>
    public static readonly int[] BaudRates = [9600, 19200, 38400, 57600, 115200];

    /// <summary>所有已配置打印机；首次读取时由旧版单机配置迁移而来。</summary>
    public static IReadOnlyList<PrinterProfile> Printers
    {
        // Each access re-reads and re-parses the stored JSON, so the returned list is a snapshot
        // that later saves do not change.
        get { EnsureMigratedProfiles(); return LoadProfiles(); }
    }

    /// <summary>当前选中打印机的 Id；空表示尚未选择。</summary>
    public static string? CurrentId => DesignerPreferenceStore.GetString(KeyCurrentId);

    /// <summary>当前选中的配置文件；找不到时退回默认项或首项。</summary>
    public static PrinterProfile? CurrentProfile
    {
        get
        {
            var all = Printers;
            var id = CurrentId;
            // Fallback order, traced: if the stored id names a deleted profile, the default
            // profile is returned; with no default, the first; with an empty list, null. A null id
            // matches nothing, because loaded profiles always have a non-blank Id.
            return all.FirstOrDefault(p => string.Equals(p.Id, id, System.StringComparison.Ordinal))
                ?? all.FirstOrDefault(p => p.IsDefault)
                ?? all.FirstOrDefault();
        }
    }

    /// <summary>选中某台打印机（它须已在配置文件里）。</summary>
    public static void Select(string id)
    {
        // Blank or unknown ids are ignored without error, and the current selection stays as it
        // was.
        if (string.IsNullOrWhiteSpace(id)) { return; }
        if (!Printers.Any(p => string.Equals(p.Id, id, System.StringComparison.Ordinal))) { return; }
        DesignerPreferenceStore.Set(KeyCurrentId, id);
        SyncCurrentFromProfiles();
    }

    /// <summary>保存一台打印机配置（按 Id 覆盖或新增）。</summary>
    public static void Save(PrinterProfile profile)
    {
        if (profile is null || string.IsNullOrWhiteSpace(profile.Id)) { return; }
        // Uses LoadProfiles rather than Printers, so saving never triggers migration.
        var all = LoadProfiles().ToList();
        var index = all.FindIndex(p => string.Equals(p.Id, profile.Id, System.StringComparison.Ordinal));
        // A replaced profile keeps its position in the list; a new one is appended at the end.
        if (index >= 0) { all[index] = profile; } else { all.Add(profile); }
        // Records are immutable, so other profiles lose their default flag through `with` copies
        // that are put back into the list.
        if (profile.IsDefault)
        {
            for (var i = 0; i < all.Count; i++)
            {
                if (!string.Equals(all[i].Id, profile.Id, System.StringComparison.Ordinal) && all[i].IsDefault)
                {
                    all[i] = all[i] with { IsDefault = false };
                }
            }
        }
        // Example: saving a non-default profile into an empty list gives [A] with no default, so A
        // is marked default here.
        if (all.Count > 0 && !all.Any(p => p.IsDefault)) { all[0] = all[0] with { IsDefault = true }; }
        StoreProfiles(all);
        var currentId = CurrentId;
        // An existing valid selection is kept even when the saved profile has just become the
        // default; the id is re-pointed only when it is unset or no longer in the list.
        if (string.IsNullOrWhiteSpace(currentId) || !all.Any(p => p.Id == currentId))
        {
            // The list holds at least the saved profile here, so all[0] cannot be out of range.
            DesignerPreferenceStore.Set(KeyCurrentId, (all.FirstOrDefault(p => p.IsDefault) ?? all[0]).Id);
        }
        SyncCurrentFromProfiles();
    }

    /// <summary>删除一台打印机配置；删的是当前选中时改选默认项或首项。</summary>
    public static void Delete(string id)
    {
        // An unknown id removes nothing, but the list is still rewritten and its default flag
        // still repaired.
        var all = LoadProfiles().Where(p => !string.Equals(p.Id, id, System.StringComparison.Ordinal)).ToList();
        if (all.Count > 0 && !all.Any(p => p.IsDefault)) { all[0] = all[0] with { IsDefault = true }; }
        StoreProfiles(all);
        var currentId = CurrentId;
        // When the last profile is deleted, the lookup below yields null, so the current id is
        // cleared and the sync only clears DeviceId and DeviceName.
        if (string.Equals(currentId, id, System.StringComparison.Ordinal) || string.IsNullOrWhiteSpace(currentId)
            || !all.Any(p => p.Id == currentId))
        {
            DesignerPreferenceStore.Set(KeyCurrentId, (all.FirstOrDefault(p => p.IsDefault) ?? all.FirstOrDefault())?.Id);
        }
        SyncCurrentFromProfiles();
    }

    /// <summary>设默认打印机，并同时选中它。</summary>
    public static void SetDefault(string id)
    {
        // Afterwards exactly one profile is default; an unknown id returns before storing, so no
        // existing flag is lost.
        var all = LoadProfiles().Select(p => p with { IsDefault = p.Id == id }).ToList();
        if (!all.Any(p => p.Id == id)) { return; }
        StoreProfiles(all);
        DesignerPreferenceStore.Set(KeyCurrentId, id);
        SyncCurrentFromProfiles();
    }

    /// <summary>用读到的 DPI 覆盖当前配置；只有拿到有效且不同的 DPI 时才写。</summary>
    public static void UpdateCurrentDpi(int dpi)
    {
        var current = CurrentProfile;
        // Zero or negative readings, an unchanged value, or no current profile leave storage
        // untouched.
        if (current is null || current.Dpi == dpi || dpi <= 0) { return; }
        // Save keeps the current id, because this profile already exists in the list.
        Save(current with { Dpi = dpi });
    }

    /// <summary>把配置文件里的当前项镜像到旧键，兼容按键读取的地方。</summary>
    public static void SyncCurrentFromProfiles()
    {
        var current = CurrentProfile;
        // With no profile, only the device id and name are cleared; Language, BaudRate and Dpi
        // keep their last stored values.
        if (current is null)
        {
            DeviceId = null;
            DeviceName = null;
            return;
        }

        DeviceId = current.TransportDeviceId;
        DeviceName = current.Name;
        Language = current.Language;
        BaudRate = current.BaudRate;
        Dpi = current.Dpi;
    }

    private static void EnsureMigratedProfiles()
    {
        // Runs only while the profile key is absent; see also the early return when there is
        // nothing to migrate.
        if (DesignerPreferenceStore.GetString(KeyProfiles) is not null) { return; }
        var device = DeviceId;
        var profiles = new List<PrinterProfile>();
        PrinterProfile? selected = null;
        if (!string.IsNullOrWhiteSpace(device))
        {
            // Kind is chosen in order: an address recognised as a network device id gives Network;
            // otherwise Android or iOS gives Bluetooth; every other platform gives Usb.
            var kind = NetworkPrinterAddress.IsDeviceId(device)
                ? PrinterConnectionKind.Network
                : OperatingSystem.IsAndroid() || OperatingSystem.IsIOS()
                    ? PrinterConnectionKind.Bluetooth
                    : PrinterConnectionKind.Usb;
            // 旧版按键不分类型，网络打印机也只是 deviceId；迁移时按 IP:端口 派生连接方式。
            var address = NetworkPrinterAddress.TryParse(device, out var parsed) ? parsed.ToString() : device;
            // A migrated single device becomes both the default and the selected profile.
            selected = new PrinterProfile
            {
                Id = System.Guid.NewGuid().ToString("N"),
                Name = DeviceName ?? device,
                Kind = kind,
                DeviceId = kind == PrinterConnectionKind.Network ? address : device,
                Language = Language, BaudRate = BaudRate, Dpi = Dpi, IsDefault = true,
            };
            profiles.Add(selected);
        }
        foreach (var network in NetworkPrinters)
        {
            var address = network.ToString();
            // Each saved network address becomes a profile unless it matches the migrated network
            // device, compared case-insensitively.
            if (selected is null || selected.Kind != PrinterConnectionKind.Network
                || !string.Equals(selected.DeviceId, address, System.StringComparison.OrdinalIgnoreCase))
            {
                // Only the very first profile is default, for example with no old device and two
                // saved addresses, the first is default and the second is not.
                profiles.Add(new PrinterProfile
                {
                    Id = System.Guid.NewGuid().ToString("N"), Name = address,
                    Kind = PrinterConnectionKind.Network, DeviceId = address,
                    Language = Language, BaudRate = BaudRate, Dpi = Dpi, IsDefault = profiles.Count == 0,
                });
            }
        }
        // Nothing is stored when there is nothing to migrate, so the next read of Printers tries
        // again.
        if (profiles.Count == 0) { return; }
        StoreProfiles(profiles);
        // Selects the migrated device, or else the first network entry.
        DesignerPreferenceStore.Set(KeyCurrentId, (selected ?? profiles[0]).Id);
    }

    private static IReadOnlyList<PrinterProfile> LoadProfiles()
    {
        var raw = DesignerPreferenceStore.GetString(KeyProfiles);
        if (string.IsNullOrWhiteSpace(raw)) { return System.Array.Empty<PrinterProfile>(); }
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(raw);
            // A non-array root or malformed JSON reads as an empty list, yet because the key is
            // non-null this does not restart migration.
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) { return System.Array.Empty<PrinterProfile>(); }
            var profiles = new List<PrinterProfile>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != System.Text.Json.JsonValueKind.Object) { continue; }
                var id = ReadString(item, "id");
                var name = ReadString(item, "name");
                // Entries without an id or name are dropped, so they disappear on the next save.
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name)) { continue; }
                // Kind names match case-insensitively; a missing or unrecognised kind becomes Usb.
                var kind = System.Enum.TryParse<PrinterConnectionKind>(ReadString(item, "kind"), true, out var parsed)
                    ? parsed : PrinterConnectionKind.Usb;
                profiles.Add(new PrinterProfile
                {
                    Id = id, Name = name, Kind = kind,
                    DeviceId = ReadString(item, "deviceId") ?? string.Empty,
                    Language = PrinterLanguages.Parse(ReadString(item, "language")),
                    BaudRate = ReadInt(item, "baudRate", 9600),
                    Dpi = ReadInt(item, "dpi", 300),
                    IsDefault = ReadBool(item, "isDefault"),
                });
            }
            return profiles;
        }
        catch (System.Text.Json.JsonException)
        {
            return System.Array.Empty<PrinterProfile>();
        }
    }

    private static void StoreProfiles(IReadOnlyList<PrinterProfile> profiles)
    {
        using var stream = new System.IO.MemoryStream();
        // The writer must be disposed, and so flushed, before stream.ToArray runs; otherwise
        // buffered bytes would be missing from the stored text.
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var profile in profiles)
            {
                writer.WriteStartObject();
                writer.WriteString("id", profile.Id);
                writer.WriteString("name", profile.Name);
                // Enums are written by name so that the case-insensitive Enum.TryParse in
                // LoadProfiles reads them back.
                writer.WriteString("kind", profile.Kind.ToString());
                writer.WriteString("deviceId", profile.DeviceId);
                writer.WriteString("language", profile.Language.ToString());
                writer.WriteNumber("baudRate", profile.BaudRate);
                writer.WriteNumber("dpi", profile.Dpi);
                writer.WriteBoolean("isDefault", profile.IsDefault);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        DesignerPreferenceStore.Set(KeyProfiles, System.Text.Encoding.UTF8.GetString(stream.ToArray()));
    }

    private static string? ReadString(System.Text.Json.JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() : null;
    }

    private static int ReadInt(System.Text.Json.JsonElement element, string name, int fallback)
    {
        // Zero and negative numbers count as missing and get the fallback.
        return element.TryGetProperty(name, out var value) && value.TryGetInt32(out var parsed) && parsed > 0 ? parsed : fallback;
    }

    private static bool ReadBool(System.Text.Json.JsonElement element, string name)
    {
        // Only a JSON literal true counts; the string "true" reads as false.
        return element.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.True;
    }

    /// <summary>已选打印机的标识；空表示尚未选择。</summary>
    public static string? DeviceId
    {
        get => DesignerPreferenceStore.GetString(KeyDeviceId);
        set => DesignerPreferenceStore.Set(KeyDeviceId, value);
    }

    /// <summary>已选打印机的显示名称（不参与打印，仅供界面展示）。</summary>
    public static string? DeviceName
    {
        get => DesignerPreferenceStore.GetString(KeyDeviceName);
        set => DesignerPreferenceStore.Set(KeyDeviceName, value);
    }

    /// <summary>打印机指令语言，默认 ZPL。</summary>
    public static PrinterLanguage Language
    {
        get => PrinterLanguages.Parse(DesignerPreferenceStore.GetString(KeyLanguage));
        set => DesignerPreferenceStore.Set(KeyLanguage, value.ToString());
    }

    /// <summary>串口波特率，默认 9600。</summary>
    public static int BaudRate
    {
        get
        {
            var raw = DesignerPreferenceStore.GetString(KeyBaudRate);
            // Missing, non-numeric or non-positive text gives 9600.
            return int.TryParse(raw, out var value) && value > 0 ? value : 9600;
        }
        set => DesignerPreferenceStore.Set(KeyBaudRate, value.ToString());
    }

    /// <summary>标签纸 DPI，决定画布渲染的象素密度。常见值：203、300。</summary>
    public static int Dpi
    {
        get
        {
            var raw = DesignerPreferenceStore.GetString(KeyDpi);
            // Missing, non-numeric or non-positive text gives 300.
            return int.TryParse(raw, out var value) && value > 0 ? value : 300;
        }
        set => DesignerPreferenceStore.Set(KeyDpi, value.ToString());
    }

    /// <summary>以太网直连过的网络打印机地址，按加入顺序排列。</summary>
    public static IReadOnlyList<NetworkPrinterAddress> NetworkPrinters
    {
        get
        {
            var result = new List<NetworkPrinterAddress>();
            foreach (var raw in DesignerPreferenceStore.GetStringList(KeyNetworkPrinters))
            {
                // Unparseable entries are skipped, and later duplicates are removed using the
                // address type's equality, so the first occurrence keeps its place.
                if (NetworkPrinterAddress.TryParse(raw, out var address) && !result.Contains(address))
                {
                    result.Add(address);
                }
            }
            return result;
        }
    }

    /// <summary>记下一台网络打印机；同一地址不重复记录。返回是否新增。</summary>
    public static bool AddNetworkPrinter(NetworkPrinterAddress address)
    {
        var entry = address.ToString();
        var stored = DesignerPreferenceStore.GetStringList(KeyNetworkPrinters).ToList();
        // Compares the stored string forms case-insensitively; a duplicate returns false without
        // writing.
        if (stored.Any(x => string.Equals(x, entry, System.StringComparison.OrdinalIgnoreCase))) { return false; }
        stored.Add(entry);
        DesignerPreferenceStore.Set(KeyNetworkPrinters, stored);
        return true;
    }

    /// <summary>是否已选过一台打印机（只代表存在旧版设备 ID，多打印机配置以 <see cref="Printers"/> 为准）。</summary>
    public static bool HasPrinter => !string.IsNullOrWhiteSpace(DeviceId);

    /// <summary>选中一台扫描到的设备。</summary>
    public static void SetDevice(PrinterDevice? device)
    {
        // Writes only the older keys; the profile list and the current id are untouched, and a
        // null device clears both values.
        DeviceId = device?.Id;
        DeviceName = device?.Name;
    }

    /// <summary>清除已选打印机。</summary>
    public static void Clear()
    {
        // Like SetDevice(null), this leaves profiles and the current selection in place.
        DeviceId = null;
        DeviceName = null;
    }
}
