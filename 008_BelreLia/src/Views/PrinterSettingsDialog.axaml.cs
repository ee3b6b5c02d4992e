/*
 * Manages saved printer profiles: a list of rows plus an inline editor for adding or changing one.
 * On each attach the control reloads PrinterConfig into rows. Row buttons can set the default,
 * delete a profile or open the editor. Saving builds a fresh PrinterProfile from the editor
 * controls, passes it to PrinterConfig.Save and reloads the list. KindCombo is indexed in parallel
 * with _kinds, and DeviceCombo with _devices, so each list is rebuilt together with its combo's
 * ItemsSource. The async scan shares _scanCts, whose presence turns the scan button into a cancel
 * button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelreLia.Abp.Localization;
using BelreLia.Core.Integration;
using BelreLia.Core.Printing;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace BelreLia.Views;

/// <summary>
/// 打印机管理：平台原生的打印机清单 + 内联编辑面板。
/// </summary>
/// <remarks>
/// <para>
/// 不再把设备掰平成一堆连接参数让用户选——清单里的每一项就是一台真实打印机，连接方式
/// 只是它的一个属性。添加和编辑共用 <see cref="EditorPanel"/> 这一套控件。
/// </para>
/// <para>
/// 蓝牙扫描的 <see cref="CancellationTokenSource"/>（<see cref="_scanCts"/>）在
/// 扫描完成或取消后都会置空并 <c>Dispose()</c>。
/// </para>
/// </remarks>
public partial class PrinterSettingsDialog : UserControl
{
    /// <summary>
    /// Snapshot of PrinterConfig.Printers taken by RefreshList. Its Count also decides whether a
    /// new profile starts pre-checked as default.
    /// </summary>
    private readonly List<PrinterProfile> _profiles = new();

    /// <summary>编辑面板当前对应的档案；<c>null</c> = 新建。</summary>
    private PrinterProfile? _editing;

    /// <summary>
    /// Holds kinds in the same order as KindCombo's items, so KindCombo.SelectedIndex indexes
    /// straight into it. BuildKindOptions rebuilds it each time the editor opens.
    /// </summary>
    private readonly List<PrinterConnectionKind> _kinds = new();

    /// <summary>设备下拉当前列表对应的设备，按下标查。</summary>
    private readonly List<PrinterDevice> _devices = new();

    /// <summary>蓝牙扫描句柄；同时当"扫描进行中"的标志。</summary>
    private CancellationTokenSource? _scanCts;

    /// <summary>
    /// Makes the fixed option lists fill only on the first attach; RefreshList still runs on every
    /// attach.
    /// </summary>
    private bool _initialized;
    private bool _syncing;      // 编辑面板回填期间屏蔽连锁事件

    public PrinterSettingsDialog()
    {
        InitializeComponent();
        // Setup waits for attachment so the named controls exist. Each re-attach rebuilds the rows
        // from PrinterConfig's current contents.
        AttachedToVisualTree += (_, _) =>
        {
            if (!_initialized)
            {
                _initialized = true;
                Initialize();
            }

            RefreshList();
        };
    }

    private void Initialize()
    {
        // 输出语言 / DPI / 波特率三个固定选项表填充一次即可；连接方式下拉和设备下拉是动态的，
        // 不在这里填，由下面这些 Build/Load 方法各自负责。
        LanguageCombo.ItemsSource = PrinterLanguages.All.Select(x => x.Label).ToList();
        // BeginEdit and OnSaveClick map index to value through the same BaudRates array, so the
        // order shown here is the order they rely on.
        BaudCombo.ItemsSource = PrinterConfig.BaudRates.Select(b => b.ToString()).ToList();
        // BeginEdit repeats this array literally; a saved Dpi it cannot find there falls back to
        // index 0.
        DpiCombo.ItemsSource = new[] { "96", "203", "300", "600" };
    }

    // ---------------------------------------------------------------- 清单

    /// <summary>按档案重建编辑列表。</summary>
    private void RefreshList()
    {
        _profiles.Clear();
        _profiles.AddRange(PrinterConfig.Printers);

        // Detail is computed once here, so a row's text only changes when RefreshList runs again.
        var rows = _profiles.Select(p => new ProfileRow { Profile = p, Detail = DetailOf(p) }).ToList();
        PrinterList.ItemsSource = rows;
        EmptyHint.IsVisible = rows.Count == 0;
    }

    /// <summary>清单行下方那行小字，例如 <c>网络 · 192.168.1.20:9100 · ZPL · 300dpi</c>。</summary>
    private string DetailOf(PrinterProfile profile)
        => $"{KindLabel(profile.Kind)} · {profile.DeviceId} · {PrinterLanguages.ShortName(profile.Language)} · {profile.Dpi}dpi";

    /// <summary>
    /// Any kind not listed above, Serial included, gets the serial label.
    /// </summary>
    private static string KindLabel(PrinterConnectionKind kind) => kind switch
    {
        PrinterConnectionKind.System => Loc.T("Printer:KindSystem"),
        PrinterConnectionKind.Network => Loc.T("Printer:KindNetwork"),
        PrinterConnectionKind.Bluetooth => Loc.T("Printer:KindBluetooth"),
        _ => Loc.T("Printer:KindSerial"),
    };

    // ---------------------------------------------------------------- 行操作

    private void OnSetDefaultClick(object? sender, RoutedEventArgs e)
    {
        // Row buttons find their profile through the DataContext the row gives them; a click from
        // anything else is ignored.
        if (sender is not Control control || control.DataContext is not ProfileRow row)
            return;
        PrinterConfig.SetDefault(row.Profile.Id);
        SetStatus(string.Format(Loc.T("Printer:DefaultSet"), row.Profile.Name));
        // The list is rebuilt from PrinterConfig so the badge and the "set default" button show
        // the new default.
        RefreshList();
    }

    private void OnEditClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not ProfileRow row) return;
        BeginEdit(row.Profile);
    }

    private void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not ProfileRow row)
            return;
        PrinterConfig.Delete(row.Profile.Id);
        // If the deleted profile is open in the editor, the editor closes so a later Save cannot
        // reuse its Id through _editing.
        if (string.Equals(_editing?.Id, row.Profile.Id, StringComparison.Ordinal))
            CloseEditor();
        SetStatus(string.Format(Loc.T("Printer:Deleted"), row.Profile.Name));
        RefreshList();
    }

    // ---------------------------------------------------------------- 编辑

    private void OnAddClick(object? sender, RoutedEventArgs e) => BeginEdit(null);

    private void BeginEdit(PrinterProfile? profile)
    {
        _editing = profile;
        // _syncing stops OnKindChanged from running ApplyKind while the combos are refilled. The
        // finally clears it even on the early return, and ApplyKind is then called once
        // explicitly.
        _syncing = true;
        try
        {
            BuildKindOptions(profile);
            // No connection kind is usable on this platform, so the editor stays hidden and only
            // the status line reports it.
            if (_kinds.Count == 0)
            {
                SetStatus(Loc.T("Printer:ScanUnsupported"));
                return;
            }

            EditorPanel.IsVisible = true;
            EditorTitle.Text = Loc.T(profile == null ? "Printer:AddTitle" : "Printer:EditTitle");
            NameBox.Text = profile?.Name ?? string.Empty;
            // A new profile is pre-checked as default only when no profiles exist yet.
            DefaultBox.IsChecked = profile?.IsDefault ?? _profiles.Count == 0;

            // FindIndex/IndexOf return -1 for an unknown value and Math.Max turns that into the
            // first option. Example: a saved Dpi of 250 gives IndexOf -1 and selects "96".
            LanguageCombo.SelectedIndex = Math.Max(0, Array.FindIndex(PrinterLanguages.All,
                x => x.Value == (profile?.Language ?? PrinterLanguage.Zpl)));
            BaudCombo.SelectedIndex = Math.Max(0,
                Array.IndexOf(PrinterConfig.BaudRates, profile?.BaudRate ?? 9600));
            DpiCombo.SelectedIndex = Math.Max(0, Array.IndexOf(new[] { "96", "203", "300", "600" },
                (profile?.Dpi ?? 300).ToString()));
            // Only a network profile's DeviceId is an address; every other kind starts with an
            // empty box.
            NetworkBox.Text = profile?.Kind == PrinterConnectionKind.Network ? profile.DeviceId : string.Empty;
        }
        finally { _syncing = false; }

        // Runs after _syncing is cleared, so the rows and candidate lists match the kind selected
        // above.
        ApplyKind();
        NameBox.Focus();

        // 编辑面板开在清单下面；在可滚动的视口里，新建/编辑时用户可能看不到输入框，
        // 表现就是"点添加没反应"。布局完成后把它滚进视野。
        Dispatcher.UIThread.Post(() => EditorPanel.BringIntoView(), DispatcherPriority.Background);
    }

    /// <summary>
    /// 只列当前平台真有的连接方式。
    /// </summary>
    /// <remarks>
    /// <para>
    /// 系统队列不能放在网络和蓝牙后面——移动端没有集中打印服务，它的'系统'就是系统分享
    /// 面板（出 PDF，用户交给 AirPrint）。把它排末尾会让 iOS 上默认落到'蓝牙'下拉，
    /// 点'保存'必然报错。
    /// </para>
    /// <para>
    /// 网络 / 蓝牙（SPP）是两条独立的低层通道，不依赖打印服务栈，在有它的平台一律保留；
    /// 当前打开的档案的方式一定在表里（别的平台导入来的条目也能正确显示）。
    /// </para>
    /// </remarks>
    private void BuildKindOptions(PrinterProfile? editing)
    {
        _kinds.Clear();

        // When supported, the system print service is added first, so it becomes index 0 and the
        // default choice for a new profile.
        if (PrintService.Current.IsSupported)
            _kinds.Add(PrinterConnectionKind.System);

        // 传输层可用 = 本平台能做蓝牙/串口直连；按 Kind 决定列蓝牙还是串口。
        var transport = PrinterTransport.Current;
        if (transport.IsSupported)
        {
            // transport.Kind is compared ordinally with the fixed strings "蓝牙" and "串口"; any other
            // value maps to Serial.
            _kinds.Add(string.Equals(transport.Kind, "蓝牙", StringComparison.Ordinal)
                ? PrinterConnectionKind.Bluetooth
                : PrinterConnectionKind.Serial);

            // Windows 上蓝牙 SPP 设备以串口形式出现，因此在 Windows 上把"蓝牙"一并列出来，
            // 让已配对蓝牙设备有地方可选。
            if (OperatingSystem.IsWindows()
                && string.Equals(transport.Kind, "串口", StringComparison.Ordinal))
                _kinds.Add(PrinterConnectionKind.Bluetooth);
        }

        // Network is offered on every platform except the browser.
        if (!OperatingSystem.IsBrowser())
            _kinds.Add(PrinterConnectionKind.Network);

        // A kind this platform lacks is put in front so the profile can still be shown. Example:
        // with [System, Network], a Bluetooth profile yields [Bluetooth, System, Network] and
        // index 0 is selected.
        if (editing != null && !_kinds.Contains(editing.Kind))
            _kinds.Insert(0, editing.Kind);

        // An empty list clears the combo; BeginEdit then sees _kinds.Count == 0 and stops.
        if (_kinds.Count == 0)
        {
            KindCombo.ItemsSource = Array.Empty<string>();
            KindCombo.SelectedIndex = -1;
            return;
        }

        KindCombo.ItemsSource = _kinds.Select(KindLabel).ToList();
        // A new profile takes the first kind. An edited profile's kind is always present because
        // of the insert above.
        KindCombo.SelectedIndex = Math.Max(0, _kinds.IndexOf(editing?.Kind ?? _kinds[0]));
    }

    private void OnKindChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncing) return;           // 回填时内容也在被设置，那一次不是用户操作
        ApplyKind();
    }

    /// <summary>按当前选中的连接方式切换面板（行显隐）并补齐该行的候选列表。</summary>
    private void ApplyKind()
    {
        var index = KindCombo.SelectedIndex;
        // A negative or stale index leaves the panel unchanged.
        if (index < 0 || index >= _kinds.Count) return;

        var kind = _kinds[index];
        SystemRow.IsVisible = kind == PrinterConnectionKind.System;
        NetworkRow.IsVisible = kind == PrinterConnectionKind.Network;

        // Serial and Bluetooth share the device row; only Serial shows the baud row.
        DeviceRow.IsVisible = kind is PrinterConnectionKind.Serial or PrinterConnectionKind.Bluetooth;
        BaudRow.IsVisible = kind == PrinterConnectionKind.Serial;

        if (kind == PrinterConnectionKind.System)
        {
            var names = PrintService.Current.GetPrinters().Select(p => p.Name).ToList();
            SystemCombo.ItemsSource = names;
            // Only a system profile's DeviceId is a queue name worth reselecting; matching is
            // ordinal and case-sensitive.
            var wanted = _editing?.Kind == PrinterConnectionKind.System ? _editing.DeviceId : null;
            var current = wanted == null ? -1 : names.FindIndex(n => string.Equals(n, wanted, StringComparison.Ordinal));
            // Falls back to the first printer, or to no selection when the list is empty.
            SystemCombo.SelectedIndex = current >= 0 ? current : (names.Count > 0 ? 0 : -1);

            // 没有系统打印机时清单就是空的，把原因说出来，免得看起来像按钮坏了。
            if (names.Count == 0)
                SetStatus(Loc.T("Printer:NoSystemPrinters"));
        }
        else if (kind is PrinterConnectionKind.Serial or PrinterConnectionKind.Bluetooth)
        {
            _devices.Clear();
            // _devices is refilled in the same order as DeviceCombo's items, so SelectedDeviceId
            // can index it.
            _devices.AddRange(LoadDevices(kind));
            DeviceCombo.ItemsSource = _devices.Select(d => d.Name).ToList();

            var wanted = _editing != null && _editing.Kind == kind ? _editing.DeviceId : null;
            // Device ids match ignoring case, unlike system printer names.
            var current = wanted == null ? -1 : _devices.FindIndex(
                d => string.Equals(d.Id, wanted, StringComparison.OrdinalIgnoreCase));
            // A saved device missing from the list gets no auto-selection, so its id is kept
            // rather than swapped for another port. The first device is auto-picked only when
            // there is no wanted id.
            DeviceCombo.SelectedIndex = current >= 0 ? current : (_devices.Count > 0 && wanted == null ? 0 : -1);
            // With nothing picked the box shows the saved device the list lacks (a pseudo-terminal,
            // an unplugged port), or nothing for a new profile.
            if (DeviceCombo.SelectedIndex < 0) DeviceCombo.Text = wanted;

            // 蓝牙下没有设备最常见的成因是系统里还没配对这台打印机——
            // 提示里直接带上这句能省掉大量排查。
            if (kind == PrinterConnectionKind.Bluetooth && _devices.Count == 0)
                SetStatus(Loc.T("Printer:BluetoothPairHint"));
        }
    }

    /// <summary>
    /// 传输层已知的设备。
    /// </summary>
    private static List<PrinterDevice> LoadDevices(PrinterConnectionKind kind)
    {
        var transport = PrinterTransport.Current;
        if (!transport.IsSupported) return new List<PrinterDevice>();   // 无传输层时返回空列表

        // Starts from every device the transport reports; only the Windows-Bluetooth case below
        // narrows it.
        var devices = transport.GetKnown().ToList();

        // Windows 上蓝牙 SPP 打印机以串口形式出现；选"蓝牙"时只留名称里带"蓝牙"的那些串口。
        if (kind == PrinterConnectionKind.Bluetooth
            && OperatingSystem.IsWindows()
            && string.Equals(transport.Kind, "串口", StringComparison.Ordinal))
        {
            // Keeps only ports whose name contains "蓝牙" (ordinal match). In every other case the
            // list passes through unchanged.
            devices = devices.Where(d => d.Name.Contains("蓝牙", StringComparison.Ordinal)).ToList();
        }

        return devices;
    }

    private void OnCancelEditClick(object? sender, RoutedEventArgs e) => CloseEditor();

    private void CloseEditor()
    {
        // With _editing cleared, the next Save makes a new Id unless BeginEdit runs first.
        _editing = null;
        EditorPanel.IsVisible = false;
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        var index = KindCombo.SelectedIndex;
        if (index < 0 || index >= _kinds.Count) return;
        var kind = _kinds[index];

        string? deviceId;
        // Each kind reads its id from its own control: the system queue name, the typed address,
        // or the device combo's selection or text.
        switch (kind)
        {
            case PrinterConnectionKind.System:
                deviceId = SystemCombo.SelectedItem as string;
                break;
            case PrinterConnectionKind.Network:
                deviceId = NetworkBox.Text;
                break;
            default:
                deviceId = SelectedDeviceId();
                break;
        }

        // Null from any source becomes empty, so the checks below need no null test.
        deviceId = deviceId?.Trim() ?? string.Empty;
        if (kind == PrinterConnectionKind.Network)
        {
            // The stored id is the parsed address's ToString, so what the user typed is normalized
            // before saving.
            if (!NetworkPrinterAddress.TryParse(deviceId, out var normalized))
            {
                SetStatus(Loc.T("Printer:NetworkInvalid"));
                return;
            }
            deviceId = normalized.ToString();
        }

        // 名称可空：用设备标识兜底，保证档案始终能在清单里辨认。
        var name = NameBox.Text?.Trim();
        // A blank name falls back to the device id, e.g. an empty name with device COM3 saves as
        // "COM3".
        if (string.IsNullOrWhiteSpace(name))
            name = deviceId;

        // After the fallback, name is blank only when deviceId is blank too, so this really checks
        // that a device was chosen or typed.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(deviceId))
        {
            SetStatus(Loc.T("Printer:DeviceRequired"));
            return;
        }

        // Out-of-range indices fall back to ZPL, 9600 and 300, the same defaults BeginEdit
        // preselects.
        var language = LanguageCombo.SelectedIndex;
        var baud = BaudCombo.SelectedIndex;
        var dpi = DpiCombo.SelectedItem as string;

        // An edited profile keeps its Id; a new one gets a Guid in "N" form, 32 hex digits without
        // dashes.
        var profile = new PrinterProfile
        {
            Id = _editing?.Id ?? Guid.NewGuid().ToString("N"),
            Name = name,
            Kind = kind,
            DeviceId = deviceId,
            Language = language >= 0 && language < PrinterLanguages.All.Length
                ? PrinterLanguages.All[language].Value
                : PrinterLanguage.Zpl,
            BaudRate = baud >= 0 && baud < PrinterConfig.BaudRates.Length
                ? PrinterConfig.BaudRates[baud]
                : 9600,
            Dpi = int.TryParse(dpi, out var d) && d > 0 ? d : 300,
            IsDefault = DefaultBox.IsChecked == true,
        };

        // Save, close, then refresh, so the rebuilt list shows the stored profile.
        PrinterConfig.Save(profile);
        SetStatus(string.Format(Loc.T("Printer:Saved"), profile.Name));
        CloseEditor();
        RefreshList();
    }

    /// <summary>设备下拉当前选中的设备标识；按下标查，没选中则返回框里填写的文字。</summary>
    private string? SelectedDeviceId()
    {
        // With no item selected, returns the typed text. This covers a saved device missing from
        // the list, whose id ApplyKind put into Text.
        var index = DeviceCombo.SelectedIndex;
        return index < 0 || index >= _devices.Count ? DeviceCombo.Text : _devices[index].Id;
    }

    // ---------------------------------------------------------------- 扫描

    private async void OnScanClick(object? sender, RoutedEventArgs e)
    {
        // 扫描进行中时按钮变成"取消"。
        if (_scanCts != null)
        {
            // A second click only cancels; the first call's finally block does the cleanup.
            _scanCts.Cancel();
            return;
        }

        var transport = PrinterTransport.Current;
        if (!transport.IsSupported)
        {
            SetStatus(Loc.T("Printer:ScanUnsupported"));
            return;
        }

        // A permission refusal returns before the button text changes, so no scan state is left
        // behind.
        if (!await transport.EnsurePermissionsAsync())
        {
            SetStatus(Loc.T("Msg:PrintNoBluetoothPermission"));
            return;
        }

        SetScanButtonText(Loc.T("Ext:CancelButton"));
        SetStatus(Loc.T("Printer:Scanning"));

        // A local reference lets finally dispose this scan's source, while _scanCts serves as the
        // shared in-progress flag.
        var cts = new CancellationTokenSource();
        _scanCts = cts;
        try
        {
            var devices = await transport.ScanAsync(TimeSpan.FromSeconds(8), cts.Token);

            // 选的是"蓝牙"时清单取已知设备（按蓝牙过滤），否则用扫描结果。
            var kindIndex = KindCombo.SelectedIndex;
            // The kind is read after the await, so it reflects the combo when the scan finishes,
            // not when it started.
            var bluetoothScan = kindIndex >= 0 && kindIndex < _kinds.Count
                                && _kinds[kindIndex] == PrinterConnectionKind.Bluetooth;

            _devices.Clear();
            // In Bluetooth mode the scan results are set aside and the known devices are reloaded
            // through the same filter as ApplyKind.
            _devices.AddRange(bluetoothScan ? LoadDevices(PrinterConnectionKind.Bluetooth) : devices);
            DeviceCombo.ItemsSource = _devices.Select(d => d.Name).ToList();
            // Selection resets to the first device, dropping any earlier pick.
            DeviceCombo.SelectedIndex = _devices.Count > 0 ? 0 : -1;

            SetStatus(_devices.Count == 0
                ? (bluetoothScan ? Loc.T("Printer:BluetoothPairHint") : Loc.T("Printer:NoDevicesFound"))
                : $"找到 {_devices.Count} 台设备。");
        }
        catch (OperationCanceledException) { SetStatus(Loc.T("Printer:ScanCancelled")); }
        catch (Exception ex) { SetStatus("扫描失败：" + UserFacingError.Describe(ex)); }
        finally
        {
            // Runs on success, cancel or error, so the button always returns to scan mode.
            _scanCts = null;
            cts.Dispose();
            SetScanButtonText(Loc.T("Printer:Scan"));
        }
    }

    private void SetScanButtonText(string text)
    {
        // Looked up by name; a missing control is skipped.
        var button = this.FindControl<Button>("ScanBtn");
        if (button != null) button.Content = text;
    }

    private void SetStatus(string message)
    {
        var block = this.FindControl<TextBlock>("StatusText");
        if (block == null) return;
        block.Text = message;
        // An empty or whitespace message hides the status line.
        block.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    /// <summary>清单里的一行：档案本身，再加一条给行末副行显示的文字。</summary>
    private sealed class ProfileRow
    {
        /// <summary>
        /// Every member except Detail reads live from Profile.
        /// </summary>
        public required PrinterProfile Profile { get; init; }

        public string Name => Profile.Name;
        public string Detail { get; init; } = string.Empty;

        /// <summary>是否显示"默认"标记（<c>IsVisible</c> 绑定）。</summary>
        public bool IsDefault => Profile.IsDefault;

        /// <summary>"设为默认"按钮只在非默认行显示。</summary>
        public bool CanSetDefault => !Profile.IsDefault;

        /// <summary>
        /// The badge text is localized again on each read.
        /// </summary>
        public string DefaultBadge => Loc.T("Printer:DefaultBadge");
    }
}
