/*
 * Handles placing new elements on the label canvas, evaluating data bindings, validation, record
 * and page navigation, undo/redo and deletion for the main view model. Placement happens in two
 * steps. A toolbox command builds a PlacementTool and BeginPlacement stores it in PendingTool. A
 * canvas click or drag then calls PlaceAt, PlaceIn or PlaceLine, which create the element and pass
 * it to FinishPlacement to name it, add it through UndoStack and leave placement mode. A binding
 * refresh walks the canvas and template-store elements, evaluates each element's script or braced
 * variables against the active data source, and writes display values according to the element's
 * empty-value setting.
 */
using Avalonia;
using Avalonia.Media;
using BelreLia.Abp.Localization;
using BelreLia.Commands;
using BelreLia.Core.Barcodes;
using BelreLia.Core.DataSource;
using BelreLia.Core.Scripting;
using BelreLia.Core.Serialization;
using BelreLia.Core.Validation;
using BelreLia.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelreLia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>属性栏/图层列表里改名，记录撤销命令（字段已在编辑框改过 → 撤销先回退到旧名再执行重命名）。</summary>
    public void CommitRename(ElementBase? el, string? oldName, string? newName)
    {
        // The edit box has already written newName into the element, so the old name is put back
        // first. Executing the command then applies newName and records oldName, so undo restores
        // the real previous name. Equal names, including both null, record nothing.
        if (el == null) return;
        if (string.Equals(oldName, newName, StringComparison.Ordinal)) return;
        el.Name = oldName!;
        UndoStack.Execute(new RenameElementCommand(el, oldName!, newName!));
    }

    /// <summary>方向键/属性栏微调位置：记撤销（Ctrl+Z/Y）。</summary>
    public void Nudge(double dx, double dy)
    {
        // Every element in the editable selection moves by the same offset. Wrapping the moves in
        // one CompositeCommand makes the whole nudge a single undo step. For example, three
        // selected elements and dx = 1 give three moves but one Ctrl+Z.
        var sel = EditableSelection;
        if (sel.Count == 0) return;
        var commands = sel.Select(el => (IUndoableCommand)new MoveElementCommand(el, el.X, el.Y, el.X + dx, el.Y + dy)).ToArray();
        UndoStack.Execute(new CompositeCommand(commands));
    }
    
    /// <summary>当用户选择了工具但还没点击放置时为 true</summary>
    public bool IsPlacing => PendingTool != null;

    /// <summary>状态栏提示：描述下一次鼠标点击的效果</summary>
    public string PlacementHint
    {
        get
        {
            // With no pending tool the hint is empty. The line tool is the only one described as
            // drag-only, which matches PlaceLine; the other tools accept either a click (PlaceAt)
            // or a drag (PlaceIn).
            if (PendingTool is not { } t) return string.Empty;
            if (t.Key == "line")
                return "放置模式：在画布上拖动画出「" + t.DisplayName + "」，可任意角度（按住 Shift 吸附 15°）";
            return "放置模式：在画布上单击放置「" + t.DisplayName + "」，或拖动确定位置与大小";
        }
    }

    /// <summary>下面两个组合 UI 属性用于 RadioButton 高亮：
    ///   <see cref="PendingTool"/> 的 Key 决定哪个 RadioButton 进入 Checked 状态</summary>
    public bool IsTextToolActive => PendingTool?.Key == "text";
    /// <summary>
    /// The barcode and QR tools share the key "barcode", so both light up this same flag, and every
    /// shape kind shares "shape".
    /// </summary>
    public bool IsBarcodeToolActive => PendingTool?.Key == "barcode";
    public bool IsImageToolActive => PendingTool?.Key == "image";
    public bool IsTableToolActive => PendingTool?.Key == "table";
    public bool IsShapeToolActive => PendingTool?.Key == "shape";
    public bool IsLineToolActive => PendingTool?.Key == "line";
    public bool IsSerialToolActive => PendingTool?.Key == "serial";
    public bool IsIconToolActive => PendingTool?.Key == "icon";

    /// <summary>侧栏「文字」按钮组：文本或序号</summary>
    public bool IsTextGroupActive => IsTextToolActive || IsSerialToolActive;

    /// <summary>进入放置模式。</summary>
    public void BeginPlacement(PlacementTool tool, bool force = false)
    {
        // Choosing the tool that is already pending turns placement off. The key alone cannot
        // identify the tool, because QR and barcode share "barcode" and all shapes share "shape",
        // so the display name must match too. Passing force skips this toggle and always arms the
        // tool.
        if (!force && PendingTool is { } cur
            && cur.Key == tool.Key && cur.DisplayName == tool.DisplayName)
        {
            CancelPlacementCommand.Execute(null);
            return;
        }
        PendingTool = tool;
        // Only in the narrow layout is the toolbox panel closed once a tool is armed; the wide
        // layout keeps it open.
        if (!IsWideLayout)
            SetToolboxOpenAsync(false, true);
    }

    /// <summary>
    /// 退出放置模式
    /// </summary>
    [RelayCommand]
    public void CancelPlacement()
    {
        // Returning early when nothing is pending keeps the status bar from reporting a
        // cancellation that did not happen.
        if (PendingTool == null) return;
        PendingTool = null;
        StatusText = Loc.T("Msg:DocPlacementCancelled");
    }

    // ---------------- 放置入口（Canvas 左键点击后调用） ----------------

    /// <summary>
    /// 在画布上点击放置单个元素：元素中心落在 (px, py)，坐标取整。
    /// </summary>
    public ElementBase? PlaceAt(double px, double py)
    {
        var tool = PendingTool;
        if (tool == null) return null;

        // Create runs the tool's factory, so each placement gets a fresh element with the tool's
        // default size. Example: a click at (100, 50) with a 150×30 text gives X = 100 − 75 = 25
        // and Y = 50 − 15 = 35. A half-pixel result such as 24.5 rounds away from zero to 25.
        var el = tool.Create();
        el.X = Math.Round(px - el.Width / 2.0, MidpointRounding.AwayFromZero);
        el.Y = Math.Round(py - el.Height / 2.0, MidpointRounding.AwayFromZero);
        return FinishPlacement(tool, el);
    }

    /// <summary>在拖动确定的矩形区域内放置元素（点击/拖动放置模式使用）。</summary>
    public ElementBase? PlaceIn(double x, double y, double width, double height)
    {
        var tool = PendingTool;
        if (tool == null) return null;

        var el = tool.Create();
        // Width and height are taken from the drag without rounding; only the top-left corner is
        // rounded to whole pixels.
        el.Width = width;
        el.Height = height;
        el.X = Math.Round(x, MidpointRounding.AwayFromZero);
        el.Y = Math.Round(y, MidpointRounding.AwayFromZero);

        if (el is TextElement textElement)
        {
            // For single-line text, after the automatic sizing, the height is raised to at least
            // the tool's default (30 for the text tool), so a very flat drag still gives a usable
            // box.
            if (textElement.TextWrapping == TextWrapping.NoWrap)
            {
                // 单行文本：忽略用户拖出的大框，按字号自动算出合适的宽高（与双击编辑、换行切换一致）
                textElement.UpdateAutoWidth();
                if (textElement.Height < tool.DefaultHeight)
                    textElement.Height = tool.DefaultHeight;
            }
            else
            {
                // Wrapped text keeps the dragged width but never gets shorter than the height its
                // content needs.
                textElement.Height = Math.Max(textElement.Height, textElement.MinContentHeight);
            }
        }

        return FinishPlacement(tool, el);
    }

    /// <summary>两点定位的线条：起点/终点任意角度。</summary>
    public ElementBase? PlaceLine(Point start, Point end)
    {
        var tool = PendingTool;
        if (tool == null) return null;

        var el = tool.Create();
        // If the factory does not produce a LineElement, the element is placed with whatever
        // position the factory gave it.
        if (el is LineElement line)
        {
            // 单击未拖动：默认水平线（用户再调属性即可）。
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            // A drag shorter than 2 px (squared length under 4) counts as a click. It gives a
            // horizontal line whose length is the larger of the tool's default width and 20.
            if (dx * dx + dy * dy < 4)
            {
                // Example: with the line tool's default width of 150, a click at (40, 20) becomes
                // a line from (40, 20) to (190, 20). A default width of 0 would still give 20 px.
                var dLen = Math.Max(tool.DefaultWidth, 20);
                end = new Point(start.X + dLen, start.Y);
            }
            line.SetEndpoints(start, end);
        }

        return FinishPlacement(tool, el);
    }

    /// <summary>放置完成后统一处理：命名、序号预览、撤销记录、退出放置模式、状态栏提示。</summary>
    private ElementBase FinishPlacement(PlacementTool tool, ElementBase el)
    {
        // Naming happens before the element joins Elements, so the number is based only on
        // elements already present.
        el.Name = NextElementName(el.TypeName);
        // Serial elements show the next value from SerialService.Peek as their preview.
        if (el is SerialElement se)
            se.PreviewValue = SerialService.Peek(se.Config);
        // 条码宽度跟条空走，与保存后重开时的绑定刷新一致。
        if (el is BarcodeElement bc)
            bc.UpdateAutoWidth();

        // Adding through UndoStack makes placement undoable. PendingTool is cleared afterwards, so
        // an armed tool places exactly one element and the next click needs the tool chosen again.
        UndoStack.Execute(new AddElementCommand(Elements, el));
        PendingTool = null;          // 放完即退出放置模式
        SelectElement(el, false);
        StatusText = $"已添加{tool.DisplayName}：{el.Name}";
        return el;
    }

    /// <summary>将读码结果批量创建为条码元素（扫码建模）。
    /// 单码居中放置；多码自上而下排列，超出页面高度即换列；保留各码原有符号体系。</summary>
    public IReadOnlyList<BarcodeElement> AddScannedBarcodes(IReadOnlyList<ScannedBarcode> codes)
    {
        // An empty list returns without touching the selection or the status text.
        if (codes.Count == 0) return Array.Empty<BarcodeElement>();

        var created = new List<BarcodeElement>(codes.Count);
        // cx and cy hold the next free top-left position. rowH tracks the widest barcode in the
        // current column, and that width decides how far right the next column starts.
        double cx = GapPage, cy = GapPage, rowH = 0;

        foreach (var code in codes)
        {
            var bc = new BarcodeElement { Symbology = code.Symbology, Width = 150, Height = 60, Value = code.Text };
            bc.Name = NextElementName(bc.TypeName);

            // A single code is centered on the page, clamped at 0 when the page is smaller than
            // the 150×60 barcode.
            if (codes.Count == 1)
            {
                bc.X = Math.Round(Math.Max(0, (PageWidthPx - bc.Width) / 2d), MidpointRounding.AwayFromZero);
                bc.Y = Math.Round(Math.Max(0, (PageHeightPx - bc.Height) / 2d), MidpointRounding.AwayFromZero);
            }
            else
            {
                // 超出页面高度则换列
                if (cy > GapPage && cy + bc.Height > PageHeightPx - GapPage)
                {
                    cx += rowH + RowGap;
                    cy = GapPage;
                    rowH = 0;
                }
                bc.X = Math.Round(cx, MidpointRounding.AwayFromZero);
                bc.Y = Math.Round(cy, MidpointRounding.AwayFromZero);
                cy += bc.Height + RowGap;
                rowH = Math.Max(rowH, bc.Width);
            }

            // Each code is added with its own command rather than one composite, so each one is a
            // separate entry on UndoStack.
            UndoStack.Execute(new AddElementCommand(Elements, bc));
            created.Add(bc);
        }

        // The last created code becomes the selection.
        SelectElement(created[^1], false);
        StatusText = created.Count == 1
            ? $"已扫码建模：{BarcodeFormats.DisplayName(created[0].Symbology)}「{created[0].Value}」"
            : $"已扫码建模 {created.Count} 个码";
        return created;
    }

    /// <summary>
    /// Margin from the page edge for the first code of each column, in the same units as
    /// PageWidthPx and PageHeightPx.
    /// </summary>
    private const double GapPage = 4;
    /// <summary>
    /// Vertical gap between stacked codes, and horizontal gap between columns.
    /// </summary>
    private const double RowGap = 6;

    /// <summary>为新元素生成默认名称（同类现有元素的最大编号加一）。</summary>
    private string NextElementName(string typeName)
    {
        // Only elements of the same TypeName whose name is the prefix followed by an integer are
        // counted. Example: existing "T-1", "T-3" and "T-x" give "T-4"; with none, the result is
        // "T-1".
        var prefix = typeName + "-";
        var max = 0;
        
        foreach (var el in Elements)
        {
            if (el.TypeName != typeName) continue;
            var n = el.Name;
            if (n != null && n.StartsWith(prefix, StringComparison.Ordinal)
                && int.TryParse(n.AsSpan(prefix.Length), out var num)
                && num > max)
            {
                max = num;
            }
        }
        return $"{prefix}{max + 1}";
    }

    // ---------------- 元素创建的包装（供工具箱 [RelayCommand] 与按钮调用） ----------------

    [RelayCommand]
    private void AddText() =>  BeginPlacement(new PlacementTool("text", Loc.T("Ui:Text"), 150, 30, () => new TextElement { Width = 150, Height = 30, Text = Loc.T("Msg:DocNewText"), FontSize = 16 }));

    /// <summary>
    /// Each wrapper passes a key, a display name, a default width and height, and a factory. The
    /// factory runs once per placement, and the default size also feeds PlaceIn's height floor and
    /// PlaceLine's click length.
    /// </summary>
    [RelayCommand]
    private void AddBarcode() =>  BeginPlacement(new PlacementTool("barcode", "条码", 150, 60, () => new BarcodeElement { Width = 150, Height = 60, Value = "1234567890" }));

    /// <summary>
    /// It uses the same "barcode" key as the plain barcode, so the two tools differ only by display
    /// name and by the QRCode symbology set in the factory.
    /// </summary>
    [RelayCommand]
    private void AddQrCode() =>  BeginPlacement(new PlacementTool("barcode", "二维码", 60, 60, () => new BarcodeElement { Symbology = "QRCode", Width = 60, Height = 60, Value = "https://example.com" }));

    [RelayCommand]
    private void AddShape(string kindStr)
    {
        // An unknown shape name is ignored without a message. The display name comes from the
        // TypeName of a throwaway ShapeElement, so different kinds can toggle independently in
        // BeginPlacement.
        if (!Enum.TryParse<ShapeKind>(kindStr, out var kind)) return;
        var name = new ShapeElement { Shape = kind }.TypeName;
        BeginPlacement(new PlacementTool("shape", name, 80, 60,
            () => new ShapeElement { Shape = kind, Width = 80, Height = 60 }));
    }

    [RelayCommand]
    private void AddTable() =>  BeginPlacement(new PlacementTool("table", "表格", 120, 60, () => new TableElement { Width = 120, Height = 60 }));

    /// <summary>
    /// Height 0 is the line's default. PlaceLine takes the real geometry from the two end points
    /// and uses the default width of 150 as the click length.
    /// </summary>
    [RelayCommand]
    private void AddLine() =>  BeginPlacement(new PlacementTool("line", "线条", 150, 0, () => new LineElement { Width = 150, Height = 0 }));

    [RelayCommand]
    private void AddSerial() =>  BeginPlacement(new PlacementTool("serial", "序号", 150, 26, () => new SerialElement { Width = 150, Height = 26 }));

    [RelayCommand]
    private void AddRfidRegion() =>  BeginPlacement(new PlacementTool("rfid", "RFID 区域", 60, 40, () => new RfidRegionElement { Width = 60, Height = 40 }));
    // ---------------- 序号设置 ----------------

    [RelayCommand]
    private void PreviewNextSerial()
    {
        // The serial commands act only when the selected element is a serial element; otherwise
        // they do nothing.
        if (SelectedElement is not SerialElement se) return;
        se.PreviewValue = SerialService.Peek(se.Config);
        StatusText = "下一个序号：" + se.PreviewValue;
    }

    [RelayCommand]
    private void ResetSerial()
    {
        if (SelectedElement is not SerialElement se) return;
        // After a reset, the preview is read again so the element shows the restarted value.
        SerialService.Reset(se.Config);
        se.PreviewValue = SerialService.Peek(se.Config);
        StatusText = "已重置序列 " + se.Config.Key;
    }

    [RelayCommand]
    private void SetSerialToValue()
    {
        if (SelectedElement is not SerialElement se) return;
        // This only reads the current value through Peek and reports it in the status bar; the
        // counter is not changed here.
        var current = SerialService.Peek(se.Config);
        StatusText = "当前值：" + current;
    }

    // ---------------- 数据绑定 ----------------

    /// <summary>二维码容错等级选项（供「修改」面板下拉框使用）</summary>
    public string[] QrErrorCorrectionLevels { get; } = ["L", "M", "Q", "H"];


    /// <summary>
    /// 将字段变量绑定到选中元素（整体替换绑定表达式）并立即求值。
    /// </summary>
    public void BindFieldToSelectedElement(string fieldName)
    {
        // When nothing is selected, only the status text changes.
        if (SelectedElement is not ElementBase el)
        {
            StatusText = Loc.T("Msg:DocSelectElementFirst");
            return;
        }
        
        // Only text, barcode and serial elements accept a field here; tables resolve their cell
        // templates separately in ApplyBindingToElement.
        if (!SupportsDataBinding(el))
        {
            StatusText = el.TypeName + "不支持数据绑定";
            return;
        }

        // Doubled braces in the interpolated string produce literal braces, so the field "Qty"
        // becomes the expression "{Qty}".
        var expr = $"{{{fieldName}}}";

        // 替换整个绑定表达式（工具箱双击/按钮场景）
        el.BindingExpression = expr;
        // Evaluating at once lets the element show the current record's value without waiting for
        // a full RefreshBindings.
        ApplyBindingToElement(el);

        StatusText = "已绑定：" + fieldName + " → " + el.TypeName;
    }
    
    public static bool SupportsDataBinding(ElementBase el)
    {
        if (el is TextElement || el is BarcodeElement || el is SerialElement)
            return true;

        return false;
    }

    /// <summary>
    /// 解析单个元素的数据绑定表达式并写入数据源值。
    /// 支持脚本公式与纯变量（{name}）。
    /// </summary>
    private void ApplyBindingToElement(ElementBase el)
    {
        // Tables never use Script or BindingExpression. Each cell's own text is resolved and
        // written to DisplayText, where null means the static text is shown.
        if (el is TableElement table)
        {
            foreach (var cell in table.Cells)
                cell.DisplayText = ResolveTableCellText(cell.Text);
            return;
        }

        // ---- 脚本公式路径 ----
        var source = el.Script;
        // A non-blank script is tried first. If evaluation fails, control falls through to the
        // plain-variable path below instead of returning. _evalClock is passed so every element in
        // one RefreshBindings pass shares one timestamp.
        if (!string.IsNullOrWhiteSpace(source)
            && ExpressionEvaluator.TryEvaluate(
                source, DataSourceService.GetFieldValue, out var evaluated, _evalClock))
        {
            // For text set to Keep, a script that refers to a variable with no value shows the
            // script source itself instead of the evaluated result.
            if (ShouldShowSourceWhenNoValue(el) && !HasAllVariableValues(source))
                ShowSourceText(el, source);
            else
                ApplyResolvedValue(el, evaluated);
            return;
        }

        // ---- 纯变量路径 ----

        // 查看BindingExpression优先，回退到元素默认显示文本
        var expr = el switch
        {
            TextElement t => string.IsNullOrEmpty(el.BindingExpression) ? t.Text : el.BindingExpression,
            BarcodeElement b => string.IsNullOrEmpty(el.BindingExpression) ? b.Value : el.BindingExpression,
            _ => el.BindingExpression,
        };

        // With nothing to resolve, the element's current display is left as it is.
        if (string.IsNullOrEmpty(expr)) return;
        // 条码：有 {变量} 但无记录值时跳过，保留模板默认值
        if (el is BarcodeElement && !HasAllVariableValues(expr)) return;

        // Text set to Keep shows the raw template, such as "{Name}", while any variable is empty.
        // Otherwise Resolve substitutes the values and the empty-value rule is applied.
        if (ShouldShowSourceWhenNoValue(el) && !HasAllVariableValues(expr))
            ShowSourceText(el, expr);
        else
            ApplyResolvedValue(el, DataSourceService.Resolve(expr));
    }

    /// <summary>
    /// Only text elements can fall back to showing their template; barcodes and serials either go
    /// through ApplyResolvedValue or are skipped.
    /// </summary>
    private static bool ShouldShowSourceWhenNoValue(ElementBase el) =>
        el is TextElement && el.EmptyValueBehavior == EmptyValueBehavior.Keep;

    /// <summary>绑定表达式中所有 {变量} 都有实际值时为 true（空值统计 / 无记录态）。</summary>
    private bool HasAllVariableValues(string source)
    {
        // Scans each "{...}" pair from left to right. A format suffix after ':' is ignored, so
        // "{Qty:0.00}" checks the field "Qty". An empty pair "{}" or an empty field value returns
        // false. A '{' with no later '}' ends the scan, and a string without braces returns true.
        var start = 0;
        while ((start = source.IndexOf('{', start)) >= 0)
        {
            var end = source.IndexOf('}', start);
            if (end < 0) break;
            var inner = source.Substring(start + 1, end - start - 1);
            var colon = inner.IndexOf(':');
            var fieldName = (colon < 0 ? inner : inner[..colon]).Trim();
            if (string.IsNullOrEmpty(fieldName)
                || string.IsNullOrEmpty(DataSourceService.GetFieldValue(fieldName)))
                return false;
            start = end + 1;
        }
        return true;
    }

    /// <summary>
    /// 表格单元格：含函数调用时先按公式求值；含 {变量} 时按绑定解析；
    /// 其余情况返回 null（显示静态文字）。
    /// </summary>
    public string? ResolveTableCellText(string? template)
    {
        // A null result tells the caller to show the cell's static text. The order matters. A
        // template that names a catalog function is evaluated first, and a failed or empty
        // evaluation falls back to the rules below. Text without '{' is then static and returns
        // null; anything else is resolved as field bindings.
        if (string.IsNullOrEmpty(template)) return null;

        // 公式调用直接求值
        if (ContainsFunctionCall(template)
            && ExpressionEvaluator.TryEvaluate(template, DataSourceService.GetFieldValue, out var evaluated, _evalClock)
            && !string.IsNullOrEmpty(evaluated))
            return evaluated;

        // 无需求值：不含 {变量} 的静态文本
        if (!template.Contains('{'))
            return null;

        // 字段绑定
        return DataSourceService.Resolve(template);
    }

    private static bool ContainsFunctionCall(string text)
    {
        // This is a case-insensitive substring test for any catalog function name followed
        // directly by '(', so "name (" with a space does not count. Catalog entries with an empty
        // name are skipped.
        foreach (var fn in ScriptFunctionCatalog.All)
        {
            if (fn.Name.Length > 0
                && text.Contains(fn.Name + "(", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>把模板原文写进显示文本，保证用户真的看到表达式而不是空白。</summary>
    private static void ShowSourceText(ElementBase el, string source)
    {
        // Clearing the hidden flag keeps the template visible. Only text elements have a display
        // text to set, so other types just become visible.
        el.IsEmptyValueHidden = false;
        if (el is TextElement t)
        {
            t.DisplayText = source;
            t.UpdateAutoWidth();
        }
    }

    /// <summary>按「无数据时」设置把解析结果里的空值写进显示文本。</summary>
    private static void ApplyResolvedValue(ElementBase el, string value)
    {
        // Hide keeps the empty value but marks the element hidden. Placeholder swaps an empty
        // value for EmptyPlaceholder, or for an empty string when that is null. Every other
        // setting, Keep included, shows the value as it is. Example: Placeholder with placeholder
        // "N/A" and value "" displays "N/A".
        var empty = string.IsNullOrEmpty(value);
        switch (el.EmptyValueBehavior)
        {
            case EmptyValueBehavior.Hide:
                el.IsEmptyValueHidden = empty;
                break;
            case EmptyValueBehavior.Placeholder:
                el.IsEmptyValueHidden = false;
                if (empty) value = el.EmptyPlaceholder ?? string.Empty;
                break;
            default:
                el.IsEmptyValueHidden = false;
                break;
        }

        // Text and barcode widths are recalculated after the value changes. A barcode also
        // re-checks on every apply whether the new value looks like GS1.
        switch (el)
        {
            case TextElement t:
                t.DisplayText = value;
                t.UpdateAutoWidth();
                break;
            case BarcodeElement b:
                b.DisplayValue = value;
                b.IsGs1 = BarcodeElement.LooksLikeGs1(value);
                b.UpdateAutoWidth();
                break;
            case SerialElement s:
                s.PreviewValue = value;
                break;
        }
    }

    /// <summary>刷新所有使用数据绑定表达式的元素，把绑定结果写回数据源值。扫码、Excel/CSV 加载、列表导航后调用。</summary>
    public void RefreshBindings()
    {
        // One timestamp is fixed for the whole pass, and the finally block resets it to null even
        // if an element's evaluation throws.
        _evalClock = DateTime.Now;
        try
        {
            // 模板库里别的标签的绑定状态不会进画布，但也要一起刷新，否则切过去会变量还是上一条记录的。
            foreach (var el in AllTemplateElements())
                ApplyBindingToElement(el);
        }
        finally
        {
            _evalClock = null;
        }
        // The script preview and the status text are updated only after the pass finishes without
        // an exception.
        RefreshScriptPreview();
        StatusText = Loc.T("Msg:DocBindingsRefreshed");
    }

    /// <summary>模板里的全部元素：画布上的 + 模板库里其他标签存着的。</summary>
    private IEnumerable<ElementBase> AllTemplateElements()
    {
        // Reference equality removes duplicates when an element sits both on the canvas and in a
        // template store, so each is evaluated once per pass even if its type overrides Equals.
        // The iterator is lazy, so the underlying collections must not change while a caller is
        // still enumerating.
        var seen = new HashSet<ElementBase>(ReferenceEqualityComparer.Instance);
        foreach (var el in Elements) if (seen.Add(el)) yield return el;
        foreach (var list in _templateStores.Values)
            foreach (var el in list) if (seen.Add(el)) yield return el;
    }

    /// <summary>绑定/公式里的变量值变化后，按实际字模宽度刷新元素尺寸。</summary>
    public void RefreshElementWidths()
    {
        foreach (var el in AllTemplateElements())   // 含模板库里非当前标签的元素，切回来才不是旧尺寸
        {
            switch (el)
            {
                case TextElement t:
                    t.UpdateAutoWidth();
                    break;
                case BarcodeElement b:
                    b.UpdateAutoWidth();
                    break;
            }
        }

        // Only canvas elements are clamped; elements in other template stores keep their new sizes
        // even if they overrun the page.
        ClampElementsIntoPage();
    }

    /// <summary>把画布上的元素压进页面内。
    /// 文字/条码宽度随数据刷新而变化，因此在每次刷新尺寸后调用；线条端点可自由设置，跳过不动。</summary>
    private void ClampElementsIntoPage()
    {
        var pageW = PageWidthPx;
        var pageH = PageHeightPx;
        // A page with no positive size would shrink everything, so clamping is skipped.
        if (pageW <= 0 || pageH <= 0) return;

        foreach (var el in Elements)
        {
            if (el is LineElement) continue;
            if (el.X < 0) el.X = 0;
            if (el.Y < 0) el.Y = 0;
            // Only width and height shrink; X and Y are never moved left or up. Example: with page
            // width 200, an element at X 180 with width 50 gets width 20. An element starting at X
            // 210 gets the 4 px minimum.
            if (el.Width > 0 && el.X + el.Width > pageW) el.Width = Math.Max(4, pageW - el.X);
            if (el.Height > 0 && el.Y + el.Height > pageH) el.Height = Math.Max(4, pageH - el.Y);
        }
    }

    [RelayCommand]
    private void ApplyBindings()
    {
        // Manual toolbox trigger for the same refresh that record navigation runs.
        RefreshBindings();
        StatusText = Loc.T("Msg:DocBindingsRefreshed");
    }

    // ---------------- 模板校验 ----------------

    /// <summary>执行模板校验并更新 UI 状态。</summary>
    public ValidationResult RunValidation()
    {
        // Validates only the canvas Elements. The summary shows a check mark when there are no
        // issues at all, and otherwise shows the error and warning counts.
        var result = ValidationService.Validate(Elements);
        IsValid = result.IsValid;
        ValidationSummary = result.Issues.Count == 0
            ? "✓ 验证通过"
            : $"⚠ {result.ErrorCount} 错误 / {result.WarningCount} 警告";
        // Stored so the UI can list the individual issues after this call.
        LastValidationResult = result;
        return result;
    }

    [RelayCommand]
    private void ValidateDocument()
    {
        var result = RunValidation();
        StatusText = $"验证完成：{result.Summary}";
    }

    /// <summary>最近一次校验结果，供 UI 层显示详细问题列表。</summary>
    public ValidationResult? LastValidationResult { get; private set; }

    /// <summary>切换记录前先提交变量编辑，避免编辑丢失。</summary>
    private void CommitEditsBeforeRecordNav() => CommitVariableEdits();

    // ---------------- 数据库导航（上一条/下一条 + 状态栏显示） ----------------

    [RelayCommand]
    private void NextRecord()
    {
        var def = DataSourceService.ActiveDataSource;
        if (def == null) return;
        // Pending variable edits are committed before the index moves, so they are saved to the
        // record being left. Bindings are refreshed only after navigation, so the elements show
        // the new record.
        CommitEditsBeforeRecordNav();
        DataSourceService.NavigateTo(def, def.CurrentRecordIndex + 1);
        RefreshBindings();
        SyncVariableRowsSelection();
        OnPropertyChanged(nameof(DataSourceInfo));  // 触发上面绑定 DataSourceInfo 的 TextBlock 刷新
        NotifyPrintSheets();
    }

    [RelayCommand]
    private void PreviousRecord()
    {
        var def = DataSourceService.ActiveDataSource;
        if (def == null) return;
        CommitEditsBeforeRecordNav();
        // Same sequence as NextRecord, one record back.
        DataSourceService.NavigateTo(def, def.CurrentRecordIndex - 1);
        RefreshBindings();
        SyncVariableRowsSelection();
        OnPropertyChanged(nameof(DataSourceInfo));
        NotifyPrintSheets();
    }

    [RelayCommand]
    private void FirstRecord()
    {
        var def = DataSourceService.ActiveDataSource;
        if (def == null) return;
        CommitEditsBeforeRecordNav();
        DataSourceService.NavigateTo(def, 0);
        RefreshBindings();
        SyncVariableRowsSelection();
        OnPropertyChanged(nameof(DataSourceInfo));
        NotifyPrintSheets();
    }

    [RelayCommand]
    private void LastRecord()
    {
        var def = DataSourceService.ActiveDataSource;
        if (def == null) return;
        CommitEditsBeforeRecordNav();
        DataSourceService.NavigateTo(def, def.TotalRecords - 1);
        RefreshBindings();
        SyncVariableRowsSelection();
        OnPropertyChanged(nameof(DataSourceInfo));
        NotifyPrintSheets();
    }

    /// <summary>「修改」面板变量表每页条数选项。</summary>
    public IReadOnlyList<RecordPageSizeOption> VariablePageSizeOptions => DefaultPageSizeOptions;

    /// <summary>
    /// Falls back to DefaultPageSize when no option is selected and never goes below 1, so the
    /// divisions below cannot divide by zero.
    /// </summary>
    private int EffectiveRecordPageSize => Math.Max(1, (VariablePageSize ?? DefaultPageSize).Size);

    private int RecordPageStart
    {
        get
        {
            var def = DataSourceService.ActiveDataSource;
            if (def == null || def.Records.Count == 0) return 0;
            // Start of the page that holds the current record. The index is clamped into the
            // record range first. Example: with page size 10 and current index 23, 23 / 10 * 10 =
            // 20.
            var current = Math.Clamp(def.CurrentRecordIndex, 0, def.Records.Count - 1);
            return current / EffectiveRecordPageSize * EffectiveRecordPageSize;
        }
    }

    private int RecordPageEnd
    {
        get
        {
            var def = DataSourceService.ActiveDataSource;
            if (def == null) return 0;
            var total = def.Records.Count;
            // Exclusive end of the page, capped at the record count. The long addition prevents
            // overflow for a very large page size. Example: start 20, size 10 and 23 records give
            // 23.
            return (int)Math.Min(RecordPageStart + (long)EffectiveRecordPageSize, total);
        }
    }

    public string VariablePageInfo
    {
        get
        {
            var total = DataSourceService.ActiveDataSource?.Records.Count ?? 0;
            // Shown one-based: indices 20 to 22 of 23 records read "21-23 of 23", and an empty
            // source reads "0-0 of 0".
            var from = total == 0 ? 0 : RecordPageStart + 1;
            var to = RecordPageEnd;
            return $"{from}-{to} of {total}";
        }
    }

    public bool CanGoToPreviousRecordPage
    {
        get
        {
            var def = DataSourceService.ActiveDataSource;
            // Earlier pages exist only when the current page does not start at 0.
            return def != null && def.Records.Count > 0 && RecordPageStart > 0;
        }
    }

    public bool CanGoToNextRecordPage
    {
        get
        {
            var def = DataSourceService.ActiveDataSource;
            // Later pages exist while the page end stops before the last record.
            return def != null && def.Records.Count > 0 && RecordPageEnd < def.Records.Count;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoToPreviousRecordPage))]
    private void FirstRecordPage() => GoToRecordPage(0);

    [RelayCommand(CanExecute = nameof(CanGoToPreviousRecordPage))]
    private void PreviousRecordPage() => GoToRecordPage(RecordPageStart - EffectiveRecordPageSize);

    [RelayCommand(CanExecute = nameof(CanGoToNextRecordPage))]
    private void NextRecordPage() => GoToRecordPage(RecordPageStart + EffectiveRecordPageSize);

    [RelayCommand(CanExecute = nameof(CanGoToNextRecordPage))]
    private void LastRecordPage()
    {
        var total = DataSourceService.ActiveDataSource?.Records.Count ?? 0;
        if (total == 0) return;
        // Start of the final page: 23 records with page size 10 give (22 / 10) * 10 = 20.
        GoToRecordPage((total - 1) / EffectiveRecordPageSize * EffectiveRecordPageSize);
    }

    private void GoToRecordPage(int index)
    {
        var def = DataSourceService.ActiveDataSource;
        if (def == null || def.Records.Count == 0) return;
        CommitEditsBeforeRecordNav();
        // Page moves set the current record to the target page's first record, clamped into range.
        // The rest mirrors single-record navigation, plus RefreshRecordNavigationState so the page
        // buttons' CanExecute reflects the new position.
        DataSourceService.NavigateTo(def, Math.Clamp(index, 0, def.Records.Count - 1));
        RefreshBindings();
        SyncVariableRowsSelection();
        OnPropertyChanged(nameof(DataSourceInfo));
        NotifyPrintSheets();
        RefreshRecordNavigationState();
    }

    /// <summary>状态栏显示的数据源信息，如 "产品数据库：3 / 15"</summary>
    public string DataSourceInfo
    {
        get
        {
            var def = DataSourceService.ActiveDataSource;
            // Formats the data source name with its RecordInfo, or shows a fixed text when no
            // source is active.
            return def != null ? $"{def.Name}：{def.RecordInfo}" : "无数据源";
        }
    }

    // ---------------- 撤销 / 重做 ----------------

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        // Undo may remove an element that had been added, so selected elements no longer in
        // Elements are pruned. ToList takes a snapshot because SelectedElements is edited inside
        // the loop. Bindings are refreshed so restored elements show current values.
        UndoStack.Undo();
        // 撤销可能涉及删除元素：已不在画布上的移出选区，再同步选中标记
        foreach (var el in SelectedElements.Except(Elements).ToList())
            SelectedElements.Remove(el);
        UpdateSelectionFlags();
        RefreshBindings();
        StatusText = Loc.T("AiUndone");
        NotifyElementGeometryChanged();
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        // Redo leaves the selection as it is and only refreshes bindings and geometry
        // notifications.
        UndoStack.Redo();
        RefreshBindings();
        StatusText = Loc.T("Msg:DocRedone");
        NotifyElementGeometryChanged();
    }

    // ---------------- 元素操作 ----------------

    [RelayCommand(CanExecute = nameof(CanDeleteSelection))]
    private void Delete()
    {
        if (SelectedElements.Count == 0) return;
        // 锁定元素不参与删除（按钮已禁用，这里兜底键盘等路径）
        var targets = SelectedElements.Where(e => !e.IsLocked).ToList();
        // When every selected element is locked, nothing is deleted and only a status message is
        // shown.
        if (targets.Count == 0)
        {
            StatusText = Loc.T("Msg:DocElementLockedCannotDelete");
            return;
        }
        // All removals form one CompositeCommand, so a single undo restores every deleted element.
        // The locked elements stay selected, and their count sets the status text.
        var cmds = targets.Select(el => (IUndoableCommand)new RemoveElementCommand(Elements, el)).ToArray();
        UndoStack.Execute(new CompositeCommand(cmds));
        foreach (var el in targets) SelectedElements.Remove(el);
        UpdateSelectionFlags();
        var remain = SelectedElements.Count;
        StatusText = remain > 0
            ? $"已删除 {targets.Count} 个元素，{remain} 个已锁定被保留"
            : "已删除";
    }
}
