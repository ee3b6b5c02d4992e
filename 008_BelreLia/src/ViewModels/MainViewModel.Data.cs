using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Layout;
using Avalonia.Media;
using BelreLia.Abp.Localization;
using BelreLia.Commands;
using BelreLia.Core;
using BelreLia.Core.Barcodes;
using BelreLia.Core.DataSource;
using BelreLia.Core.Preferences;
using BelreLia.Core.Printing;
using BelreLia.Core.Scripting;
using BelreLia.Core.Serialization;
using BelreLia.Core.Validation;
using BelreLia.Hosting;
using BelreLia.Models;
using BelreLia.Services.Auth;
using BelreLia.Services.Enterprise;
using BelreLia.Services.Fonts;
using Payment.Recharge;

namespace BelreLia.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Zero when there is no active document.
        /// </summary>
        public int ActiveDocumentPageCount => _activeDocument?.PageTemplates.Count ?? 0;

        /// <summary>
        /// Also true with no document, because the page count is then 0.
        /// </summary>
        public bool IsActiveDocumentSinglePage => ActiveDocumentPageCount <= 1;

        public ObservableCollection<LabelCategoryTab> LabelCategories { get; }

        /// <summary>
        /// Picks the localized text on each read from the current AutoSaveEnabled value.
        /// </summary>
        public string AutoSaveStateText => AutoSaveEnabled
            ? Loc.T("Msg:DocEnabled")
            : Loc.T("Msg:DocClosed");

        public ObservableCollection<string> FontFamilies { get; }

        public SerialService SerialService { get; }

        public DataSourceService DataSourceService { get; }

        public ValidationService ValidationService { get; }

        public ObservableCollection<ElementBase> Elements { get; }

        public ObservableCollection<ElementBase> SelectedElements { get; }

        public ObservableCollection<ElementBase> DeleteButtonElements { get; }

        public UndoRedoStack UndoStack { get; }

        public TextAlignment[] TextAlignments { get; }

        public VerticalAlignment[] VerticalAlignments { get; }

        public TextWrapping[] TextWrappings { get; }

        /// <summary>
        /// The symbology names are the keys of BarcodeFormats.
        /// </summary>
        public IReadOnlyList<string> BarcodeSymbologies => BarcodeFormats.Keys;

        public int ElementCount => Elements.Count;

        private async Task LoadDesignerFontsAsync()
        {
            // A missing font service makes this a silent no-op, and any exception from the refresh
            // is logged instead of rethrown, so awaiting this task does not fault.
            try
            {
                var fonts = ServiceLocator.TryGetService<DesignerFontService>();
                if (fonts == null) return;
                await fonts.RefreshAsync(CancellationToken.None);
                // Copied only after RefreshAsync completes, so the lock flag reflects the
                // refreshed library.
                IsFontLibraryLocked = DesignerFonts.FontLibraryLocked;
            }
            catch (Exception ex)
            {
                DesignerFonts.LogFailure("viewport refresh failed: " + ex.Message);
            }
        }

        /// <summary>最近一次偏好加载（窗口打开时，或换成一位已登录用户时）；启动标签等它完成再打开、自动打印。</summary>
        internal Task DesignerPreferencesLoad { get; private set; } = Task.CompletedTask;

        private async Task LoadDesignerPreferencesAsync()
        {
            // The handler is attached before loading so that it runs when LoadAsync finishes. If
            // the store was already loaded, that event may have passed, so the preferences are
            // applied directly instead.
            DesignerPreferenceStore.Applied += ApplyDesignerPreferences;
            if (DesignerPreferenceStore.IsLoaded)
                ApplyDesignerPreferences();
            else
                await DesignerPreferenceStore.LoadAsync();
        }

        private void ApplyDesignerPreferences()
        {
            FavoriteColors.Restore(DesignerPreferenceStore.GetStringList("favoriteColors"));
            // The current AutoSaveEnabled value is the fallback when the preference key is absent.
            AutoSaveEnabled = DesignerPreferenceStore.GetBool(AutoSavePreferenceKey, AutoSaveEnabled);
            PrinterConfig.SyncCurrentFromProfiles();
            // Persisted local font families are loaded only outside the browser.
            if (!OperatingSystem.IsBrowser())
                DesignerFonts.LoadPersistedLocalFamilies();
            // 存有界面语言时重新初始化界面语言：启动时偏好尚未载入，那次读不到它。
            if (DesignerPreferenceStore.GetString(UiLocalizer.CulturePreferenceKey) is not null)
                _ = Localizer.InitializeAsync();
        }

        /// <summary>
        /// Text comes from the primary SelectedElement. With 0 or 1 entries in SelectedElements the
        /// type name is shown; with 3 entries it reads as a count of 3.
        /// </summary>
        public string SelectedInfo => SelectedElement != null
            ? (SelectedElements.Count <= 1
                ? $"已选中：{SelectedElement.TypeName}"
                : $"已选中 {SelectedElements.Count} 个元素")
            : "未选择";

        public bool CanUndo => UndoStack.CanUndo;

        public bool CanRedo => UndoStack.CanRedo;

        public bool HasSelection => SelectedElement != null;

        /// <summary>未选中元素时是否显示 RFID 设置。</summary>
        public bool IsRfidSettingsVisible => !HasSelection;

        public bool IsTextSelected => SelectedElement is TextElement;

        /// <summary>内容编辑器显示的「内容源头」：
        /// 有脚本 → <b>脚本原文</b>；无 → 文本内容 / 条码值。
        /// 注意：<see cref="TextElement.Text"/> 在有脚本时是求值结果，用它做初值或回写会把脚本顶掉。</summary>
        public static string ContentSourceOf(ElementBase el)
        {
            // A script of only whitespace counts as no script, so the plain content is shown
            // instead.
            if (!string.IsNullOrWhiteSpace(el.Script)) return el.Script!;
            // Element types other than text and barcode have no plain content and yield an empty
            // string.
            return el switch
            {
                TextElement t => t.Text,
                BarcodeElement b => b.Value,
                _ => string.Empty
            };
        }

        /// <summary>属性面板"内容"编辑器：读写所选元素的「内容源头」（<see cref="ContentSourceOf"/>），
        /// 写入后刷新脚本预览。</summary>
        public string? ElementContentEditorText
        {
            get
            {
                var el = SelectedElement;
                return el == null ? string.Empty : ContentSourceOf(el);
            }
            set
            {
                // Writes are ignored while nothing is selected.
                if (SelectedElement is not { } el) return;

                // The target is fixed by _contentEditorUsesScript, which BeginContentEdit or
                // UseScriptInContentEditor sets. The current Script is not consulted here, so a
                // session keeps writing to the same place while the user types.
                if (_contentEditorUsesScript) el.Script = value;
                else WriteContent(el, value);
                // Every keystroke re-evaluates the preview, so the hint follows the live text.
                RefreshScriptPreview();
            }
        }

        /// <summary>把编辑框的值写回「内容源头」：无脚本时写文本内容 / 条码值，其余写 Script。</summary>
        private static void WriteContent(ElementBase el, string value)
        {
            // With no script, text and barcode elements take the value as Text or Value. Any other
            // case, including an element that already has a script or a shape with none, stores it
            // in Script.
            if (string.IsNullOrWhiteSpace(el.Script))
            {
                if (el is TextElement t) { t.Text = value; return; }
                if (el is BarcodeElement b) { b.Value = value; return; }
            }
            el.Script = value;
        }

        // ---- 表格单元格编辑 ----
        // 单元格编辑模式下编辑框改的是 TableCell.Text，而不是父级 TableElement。
        public bool IsCellEditing => _cellEditor != null;
        public void BeginCellEdit(TableCell cell)
        {
            // The previous cell is unsubscribed first, so switching cells does not leave a handler
            // on the old one.
            if (_cellEditor != null) _cellEditor.PropertyChanged -= OnCellEditorChanged;
            _cellEditor = cell;
            cell.PropertyChanged += OnCellEditorChanged;
            // These three are computed from _cellEditor and have no notification of their own.
            OnPropertyChanged(nameof(IsCellEditing));
            OnPropertyChanged(nameof(ElementEditHint));
            OnPropertyChanged(nameof(StatusBarLeftDisplay));
        }
        public void EndCellEdit()
        {
            // With no cell being edited this only raises the notifications.
            if (_cellEditor != null) _cellEditor.PropertyChanged -= OnCellEditorChanged;
            _cellEditor = null;
            OnPropertyChanged(nameof(IsCellEditing));
            OnPropertyChanged(nameof(ElementEditHint));
            OnPropertyChanged(nameof(StatusBarLeftDisplay));
        }

        /// <summary>单元格内容变化时刷新编辑提示（详见 <see cref="DescribeCellContent"/>）与状态栏。</summary>
        private void OnCellEditorChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The sender check ignores late events from a cell that is no longer the one being
            // edited.
            if (e.PropertyName == nameof(TableCell.Text) && ReferenceEquals(sender, _cellEditor))
            {
                OnPropertyChanged(nameof(ElementEditHint));
                OnPropertyChanged(nameof(StatusBarLeftDisplay));
            }
        }

        /// <summary>表格单元格编辑时由属性面板 TextBox 读取 / 写入；
        /// 单元格编辑未开启时回退到元素的「内容源头」（脚本优先）。</summary>
        public string? EditedContent
        {
            // Read-only. Writes go through SetEditedContent, which routes to the cell or to the
            // element's content source.
            get => _cellEditor != null ? _cellEditor.Text : ElementContentEditorText;
        }
        public void SetEditedContent(string value)
        {
            // In cell mode only the cell's text changes and the hints are refreshed here. The
            // element path relies on the ElementContentEditorText setter, which refreshes the
            // script preview.
            if (_cellEditor != null)
            {
                _cellEditor.Text = value;
                OnPropertyChanged(nameof(ElementEditHint));
                OnPropertyChanged(nameof(StatusBarLeftDisplay));
                return;
            }

            ElementContentEditorText = value;
        }

        /// <summary>编辑提示：单元格编辑时描述单元格内容，否则为脚本预览。</summary>
        public string? ElementEditHint => _cellEditor != null
            ? DescribeCellContent(_cellEditor.Text)
            : ScriptPreview;

        /// <summary>画布内联编辑且有提示时，状态栏左侧显示编辑提示。</summary>
        public string? StatusBarLeftDisplay => IsCanvasInlineEditing && !string.IsNullOrWhiteSpace(ElementEditHint)
            ? ElementEditHint
            : StatusBarLeft;

        /// <summary>
        /// Checks run in a fixed order: empty text, then a non-empty resolved result, then a
        /// function call that failed to resolve, then text with no brace, and finally braces whose
        /// variables all resolved to nothing.
        /// </summary>
        private string DescribeCellContent(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return "空单元格：输入文字，或用「插入变量」插入 {字段}。";

            var resolved = ResolveTableCellText(text);
            if (!string.IsNullOrEmpty(resolved))
                return "结果：" + resolved;

            if (ContainsFunctionCall(text))
                return "表达式算不出结果，标签上按原文显示：请检查括号 / 引号 / 函数名。";

            // Reached only when resolution gave nothing and no function call is present, so text
            // without any brace is plain literal text.
            if (!text.Contains('{'))
                return "按文字原样显示；用「插入变量」可插入 {字段}。";

            return "引用的变量都没有值：标签上会显示模板原文。";
        }

        // ---------------- 元素内容编辑器 ----------------
        // 聚焦时抄下写入前的「内容源头」与宽高快照，失焦提交时只有内容真改了才入撤销栈；
        // 内容没变时还原宽高快照。

        /// <summary>进入内容编辑框聚焦时调用：抄下「内容源头」（有脚本就是脚本原文）与当前宽高快照。</summary>
        public void BeginContentEdit(ElementBase el)
        {
            // The editing mode is decided once, at focus time, and stays the same for the whole
            // session.
            _contentEditorUsesScript = !string.IsNullOrWhiteSpace(el.Script);
            _contentEditBefore = ContentSourceOf(el);
            // The width and height snapshot lets commit or cancel undo size changes made while
            // typing.
            _contentEditGeomBefore = (el.Width, el.Height);
            OnPropertyChanged(nameof(ElementContentEditorText));
        }

        /// <summary>失焦时调用。内容与 <see cref="BeginContentEdit"/> 的快照不同时：脚本模式挂
        /// <see cref="ElementScriptCommand"/>，文本元素走 <see cref="TextElementTextCommand"/>，
        /// 条码走 <see cref="BarcodeValueCommand"/>。随后刷新元素内容；没改时还原宽高快照。</summary>
        public bool CommitContentEdit(ElementBase el, string after)
        {
            // Compared with the snapshot taken at focus, not with the element's current value,
            // which the setter has already overwritten live.
            var changed = after != _contentEditBefore;
            if (_contentEditorUsesScript)
            {
                // The assignment after each command runs whether or not a command was pushed, so
                // the element always ends on the committed text.
                if (changed) UndoStack.Execute(new ElementScriptCommand(el, _contentEditBefore, after));
                el.Script = after;
            }
            else if (el is TextElement te)
            {
                if (changed) UndoStack.Execute(new TextElementTextCommand(te, _contentEditBefore, after));
                te.Text = after;
            }
            else if (el is BarcodeElement bc)
            {
                if (changed) UndoStack.Execute(new BarcodeValueCommand(bc, _contentEditBefore, after));
                bc.Value = after;
            }
            else return false;

            RefreshElementContent(el);
            // An unchanged commit restores the focus-time size, so layout drift from intermediate
            // typing does not persist. A real change keeps the current size.
            if (!changed) RestoreContentEditGeometry(el);
            OnPropertyChanged(nameof(ElementContentEditorText));
            return changed;
        }

        /// <summary>取消编辑：把源头切回进入编辑时抄的快照（不入撤销栈），宽高走
        /// <see cref="RestoreContentEditGeometry"/>。</summary>
        public void CancelContentEdit(ElementBase el)
        {
            // Restores the snapshot directly, without an undo entry, in the same mode the session
            // used.
            if (_contentEditorUsesScript) el.Script = _contentEditBefore;
            else WriteContent(el, _contentEditBefore);
            RefreshElementContent(el);
            RestoreContentEditGeometry(el);
            OnPropertyChanged(nameof(ElementContentEditorText));
        }

        /// <summary>把元素宽高还原为 <see cref="BeginContentEdit"/> 抄下的快照（偏差超过 0.01 时）。</summary>
        private void RestoreContentEditGeometry(ElementBase el)
        {
            // Does nothing when no geometry snapshot exists.
            if (_contentEditGeomBefore is not var (w, h)) return;
            // Small float differences are ignored. For example, with a snapshot width of 120, a
            // width of 120.004 is kept, while 120.5 is set back to 120.
            const double eps = 0.01;
            if (Math.Abs(el.Width - w) > eps) el.Width = w;
            if (Math.Abs(el.Height - h) > eps) el.Height = h;
        }

        /// <summary>刷新指定元素的数据绑定 + 求值预览。</summary>
        public void RefreshElementContent(ElementBase el)
        {
            // Binding runs before the preview, so the preview sees the refreshed binding state.
            ApplyBindingToElement(el);
            RefreshScriptPreview();
        }

        /// <summary>把内容编辑器切到脚本模式：无脚本时以当前内容作为脚本初值。</summary>
        internal void UseScriptInContentEditor()
        {
            // Ignored while nothing is selected or when the session is already in script mode.
            if (SelectedElement is not { } el || _contentEditorUsesScript) return;
            // Read before the rollback below, so it still holds what the user typed.
            var source = ContentSourceOf(el);
            // What was typed so far went live into Text / Value; that goes back to the snapshot
            // of BeginContentEdit, and the typed text becomes the script instead.
            if (_contentEditBefore is { } plain) WriteContent(el, plain);
            _contentEditorUsesScript = true;
            // The new baseline is the element's prior script, empty when it had none. A later
            // commit then sees a change and records an ElementScriptCommand from that empty
            // script.
            _contentEditBefore = el.Script ?? string.Empty;
            // Seeds the script from the typed content only when no script exists yet and that
            // content is not blank.
            if (string.IsNullOrWhiteSpace(el.Script) && !string.IsNullOrWhiteSpace(source))
                el.Script = source;
            OnPropertyChanged(nameof(ElementContentEditorText));
            OnPropertyChanged(nameof(HasSelectedScript));
            OnPropertyChanged(nameof(SelectedScriptText));
        }

        private void OnContentEditorElementPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The names are matched as strings against the element's properties.
            if (e.PropertyName is "Script" or "Text" or "Value")
                OnPropertyChanged(nameof(ElementContentEditorText));
        }

        // ---------------- 选中元素类型 / 属性面板 ----------------
        public bool IsBarcodeSelected => SelectedElement is BarcodeElement;

        public bool IsShapeSelected => SelectedElement is ShapeElement;

        public bool IsTableSelected => SelectedElement is TableElement;

        public int SelectedLineStyleIndex
        {
            // The enum value is the combo index. Non-line selections read as 0.
            get => SelectedElement is LineElement line ? (int)line.LineStyle : 0;
            set
            {
                if (SelectedElement is not LineElement line) return;
                // The incoming index is cast to LineStyleKind without a range check here.
                line.LineStyle = (LineStyleKind)value;
                OnPropertyChanged(nameof(SelectedLineStyleIndex));
            }
        }

        public int SelectedBorderDashIndex
        {
            // IndexOf returns -1 when the element's DashKind is not among the options. No
            // selection reads as 0.
            get => SelectedElement is { } el ? Array.IndexOf(BorderStyleOptions.Dash, el.Border.DashKind) : 0;
            set
            {
                // Out-of-range indices, including -1, leave the border unchanged.
                if (SelectedElement is not { } el || value < 0 || value >= BorderStyleOptions.Dash.Length) return;
                el.Border.DashKind = BorderStyleOptions.Dash[value];
                OnPropertyChanged(nameof(SelectedBorderDashIndex));
            }
        }

        public int SelectedBorderCompoundIndex
        {
            get => SelectedElement is { } el ? Array.IndexOf(BorderStyleOptions.Compound, el.Border.CompoundKind) : 0;
            set
            {
                if (SelectedElement is not { } el || value < 0 || value >= BorderStyleOptions.Compound.Length) return;
                el.Border.CompoundKind = BorderStyleOptions.Compound[value];
                OnPropertyChanged(nameof(SelectedBorderCompoundIndex));
            }
        }

        public int SelectedBorderJoinIndex
        {
            get => SelectedElement is { } el ? Array.IndexOf(BorderStyleOptions.Join, el.Border.JoinKind) : 0;
            set
            {
                if (SelectedElement is not { } el || value < 0 || value >= BorderStyleOptions.Join.Length) return;
                el.Border.JoinKind = BorderStyleOptions.Join[value];
                OnPropertyChanged(nameof(SelectedBorderJoinIndex));
            }
        }

        public bool IsLineSelected => SelectedElement is LineElement;

        /// <summary>
        /// The layout button is hidden for lines and when nothing is selected.
        /// </summary>
        public bool ShowsLayoutButton => HasSelection && !IsLineSelected;

        public bool IsSerialSelected => SelectedElement is SerialElement;

        public bool IsImageSelected => SelectedElement is ImageElement;

        public bool IsIconSelected => SelectedElement is IconSymbolElement;

        public bool HasElementPropsCard => IsBarcodeSelected || IsIconSelected || IsLineSelected || IsSerialSelected;

        /// <summary>
        /// Data binding is offered for every selected element except images, lines and icons.
        /// </summary>
        public bool ShowDataBinding => HasSelection
            && SelectedElement is not (ImageElement or LineElement or IconSymbolElement);

        // ---------------- 顶栏：用户 / 积分 / 企业空间 ----------------
        public bool ShowPaneToggles => ShowWideAppBarExtras;

        /// <summary>
        /// The wide extras appear only when the host is at least WideAppBarExtrasMinWidth wide.
        /// </summary>
        public bool ShowWideAppBarExtras => HostWidth >= WideAppBarExtrasMinWidth;

        public string CurrentUserName
        {
            get
            {
                // The auth service is optional. A missing service or a blank user name both show
                // the not-logged-in text.
                var name = ServiceLocator.TryGetService<IAuthService>()?.UserName;
                return string.IsNullOrWhiteSpace(name) ? "未登录" : name;
            }
        }

        /// <summary>
        /// The first character in upper case, for example "alice" gives "A".
        /// </summary>
        public string CurrentUserInitial => CurrentUserName.Length > 0
            ? CurrentUserName.Substring(0, 1).ToUpperInvariant()
            : "?";

        public string CurrentUserMenuHeader => "当前用户：" + CurrentUserName;

        public bool ShowPointsBadge => ShowWideAppBarExtras && HasWalletInfo;

        public async Task LoadWalletAsync()
        {
            // Without a recharge service the method returns and leaves the previous wallet texts
            // untouched.
            var recharge = ServiceLocator.TryGetService<IRechargeAppService>();
            if (recharge == null) return;
            try
            {
                var wallet = await recharge.GetMyWalletAsync();
                // N0 adds group separators with no decimals, for example 12345 becomes "12,345" in
                // a culture that groups with commas.
                UserPointsText = $"剩余积分：{wallet.Balance:N0}";
                UserPointsShortText = $"{wallet.Balance:N0} 积分";
                // Adds the expiry date only when MemberExpireTime has a value.
                UserMemberText = wallet.MemberExpireTime is { } expire
                    ? $"会员：{wallet.MemberLevelDisplayName}（{expire:yyyy-MM-dd} 到期）"
                    : "会员：" + wallet.MemberLevelDisplayName;
                HasWalletInfo = true;
                // Member levels of 3 and above set IsEnterpriseMember.
                IsEnterpriseMember = wallet.MemberLevel >= 3;
            }
            catch (Exception)
            {
                // Any failure clears both flags but keeps the last text values, so ShowPointsBadge
                // hides the badge rather than showing stale numbers.
                HasWalletInfo = false;
                IsEnterpriseMember = false;
            }
        }

        public void RefreshEnterpriseSpace()
        {
            var store = ServiceLocator.TryGetService<IEnterpriseContextStore>();
            var name = store?.CurrentEnterpriseName;
            // Counts as enterprise space only when the store exists, reports enterprise space, and
            // has a non-blank name. Otherwise the personal-space labels are used.
            var inEnterprise = (store?.IsEnterpriseSpace ?? false) && !string.IsNullOrWhiteSpace(name);
            EnterpriseSpaceText = inEnterprise ? "企业空间：" + name : "企业空间";
            CurrentEnterpriseText = inEnterprise ? "当前企业：" + name : "当前企业：个人空间";
        }

        // ---------------- 脚本求值 ----------------
        public ObservableCollection<string> ScriptVariables { get; }

        public string SelectedScriptText => SelectedElement?.Script ?? string.Empty;

        public bool HasSelectedScript => !string.IsNullOrWhiteSpace(SelectedElement?.Script);

        /// <summary>内置函数列表（脚本输入辅助面板用）。</summary>
        public ObservableCollection<ScriptFunctionInfo> ScriptFunctions { get; }

        public void RefreshScriptPreview()
        {
            // The variable list is rebuilt first, so it matches the data source the script is
            // evaluated against.
            RefreshScriptVariables();
            OnPropertyChanged(nameof(SelectedScriptText));
            OnPropertyChanged(nameof(HasSelectedScript));

            var script = SelectedElement?.Script;
            if (string.IsNullOrWhiteSpace(script))
            {
                ScriptPreview = "未写脚本：元素按「文本内容」原样显示。";
                return;
            }

            // Field lookups go to the active data source through GetFieldValue, and _evalClock
            // supplies the time for time-based functions.
            var ok = ExpressionEvaluator.TryEvaluate(script, DataSourceService.GetFieldValue,
                out var result, _evalClock);
            ScriptPreview = ok
                ? "结果：" + result
                : "脚本无法求值，将回退到「文本内容」。请检查括号 / 引号 / 函数名。";
        }

        private void RefreshScriptVariables()
        {
            // Cleared first, so with no active data source the list stays empty. Fields with blank
            // names are skipped.
            ScriptVariables.Clear();
            if (DataSourceService.ActiveDataSource is not { } ds) return;
            foreach (var f in ds.Fields)
            {
                if (!string.IsNullOrWhiteSpace(f.Name))
                    ScriptVariables.Add(f.Name);
            }
        }

        // ---- 卡面数据源（Runtime 预览优先，其次卡片自己的 DataSource，最后回退到当前数据源） ----
        public DataSourceDefinition? ActiveCardDataSource
        {
            get => ResolveCardDataSource(ActiveTemplate);
            set
            {
                // Null assignments are ignored, so this setter cannot unbind a card.
                if (value == null) return;
                if (ActiveTemplate is { } tpl) tpl.DataSource = value;
                // The heavier refresh of the variables panel, bindings and branch runs only when
                // the service's active source actually changes.
                if (!ReferenceEquals(DataSourceService.ActiveDataSource, value))
                {
                    CollapseDataSourceDetails();
                    DataSourceService.ActiveDataSource = value;
                    RefreshVariablesPanel();
                    RefreshBindings();
                    EnsureCurrentBranchOpen();
                }
                RefreshScriptVariables();
                OnPropertyChanged(nameof(ActiveCardDataSource));
                OnPropertyChanged(nameof(ActiveCardDataSourceTip));
                OnPropertyChanged(nameof(ActiveCardDataTitle));
            }
        }

        /// <summary>
        /// Note that ds.Name and ds.FieldPreview come from the resolved source, which may be a
        /// runtime preview source.
        /// </summary>
        public string ActiveCardDataSourceTip
            => ActiveCardDataSource is { } ds
                ? $"当前卡片数据源：{ds.Name}（{ds.FieldPreview}）\n编辑文本时的 {{ }} 智能提示取自这里"
                : "当前卡片未选择数据源";

        /// <summary>卡面状态标签：展示当前卡片 + 绑定的数据源。</summary>
        public string ActiveCardDataTitle => ActiveTemplate is { } tpl
            ? $"当前卡片：{tpl.Name}" + (ActiveCardDataSource is { } ds ? $" · 数据源：{ds.Name}" : string.Empty)
            : "当前卡片";

        internal void SyncActiveCardDataSource()
        {
            // Pushes the active card's resolved source into the service when it differs, then
            // refreshes the dependent texts in either case.
            if (ActiveCardDataSource is { } ds
                && !ReferenceEquals(DataSourceService.ActiveDataSource, ds))
            {
                DataSourceService.ActiveDataSource = ds;
                RefreshVariablesPanel();
                RefreshBindings();
                EnsureCurrentBranchOpen();
            }
            RefreshScriptVariables();
            OnPropertyChanged(nameof(ActiveCardDataSource));
            OnPropertyChanged(nameof(ActiveCardDataSourceTip));
            OnPropertyChanged(nameof(ActiveCardDataTitle));
        }

        /// <summary>
        /// For example, a card with runtime source R and DataSource D resolves to R. After R is
        /// cleared it resolves to D. A null card, or a card with neither, gets the service's active
        /// source.
        /// </summary>
        internal DataSourceDefinition? ResolveCardDataSource(PageTemplate? card)
            => card?.RuntimeDataSource ?? card?.DataSource ?? DataSourceService.ActiveDataSource;

        /// <summary>被删除/替换的数据源若仍挂在卡片上，换成替代品；挂在 Runtime 预览上的直接摘掉。</summary>
        private void DetachCardDataSource(DataSourceDefinition removed, DataSourceDefinition? replacement)
        {
            // All open documents are scanned, not only the active one.
            var changed = false;
            foreach (var doc in Documents)
                foreach (var card in doc.PageTemplates)
                {
                    if (ReferenceEquals(card.DataSource, removed))
                    {
                        // The replacement may be null. The card then resolves to the service's
                        // active source.
                        card.DataSource = replacement;
                        changed = true;
                    }
                    if (ReferenceEquals(card.RuntimeDataSource, removed))
                    {
                        card.RuntimeDataSource = null;
                        changed = true;
                    }
                }

            // Notifications are raised only when at least one card changed.
            if (!changed) return;
            OnPropertyChanged(nameof(ActiveCardDataSource));
            OnPropertyChanged(nameof(ActiveCardDataSourceTip));
            OnPropertyChanged(nameof(ActiveCardDataTitle));
        }

        /// <summary>把当前卡片绑定到指定数据源（只保留一条样本）；旧数据源不再被当前文档的卡片引用时从列表移除。</summary>
        public void BindActiveCardToDataSource(DataSourceDefinition ds)
        {
            // Ignored for a null source or when no card is active.
            if (ds == null || ActiveTemplate is not { } tpl) return;
            var previous = tpl.DataSource;
            // Trims the passed-in definition itself to its first record and marks it as
            // sample-only before attaching it.
            KeepSingleSample(ds);
            tpl.DataSource = ds;
            if (previous != null && !ReferenceEquals(previous, ds))
            {
                // The old source leaves the service list only when no card of the active document
                // still has it as DataSource. Cards in other documents are not checked.
                if (ActiveDocument is { } doc
                    && !doc.PageTemplates.Any(t => ReferenceEquals(t.DataSource, previous)))
                    DataSourceService.DataSources.Remove(previous);
            }
            RefreshCardDataJson();
            RefreshCardDataSources();
            OnPropertyChanged(nameof(ActiveCardDataSource));
            OnPropertyChanged(nameof(ActiveCardDataSourceTip));
            OnPropertyChanged(nameof(ActiveCardDataTitle));
        }

        /// <summary>当前卡片进入 Runtime 预览态：把取回的真实数据挂到卡片 Runtime 层，
        /// 原卡片数据源不受影响。</summary>
        public void BindRuntimeDataSourceToCard(DataSourceDefinition ds)
        {
            if (ds == null) return;
            // Only the runtime layer is set, and the card's DataSource is left as is. The
            // service's active source changes even when no card is active.
            if (ActiveTemplate is { } tpl) tpl.RuntimeDataSource = ds;
            DataSourceService.ActiveDataSource = ds;
            RefreshVariablesPanel();
            RefreshBindings();
            EnsureCurrentBranchOpen();
            OnPropertyChanged(nameof(ActiveCardDataSource));
            OnPropertyChanged(nameof(ActiveCardDataSourceTip));
            OnPropertyChanged(nameof(ActiveCardDataTitle));
        }

        /// <summary>取回的数据是否进入预览（Runtime 层），而非作为设计态样本绑定到卡片。</summary>
        public bool BindFetchedDataToPreview { get; set; }

        /// <summary>取回数据源的回注入口。</summary>
        public void ApplyFetchedDataSource(DataSourceDefinition ds)
        {
            if (ds == null) return;
            // Recorded in both modes, before the mode is checked.
            LastFetchedDataSource = ds;
            if (!BindFetchedDataToPreview)
            {
                // 设计态取回：样本即卡面数据源本身。
                BindActiveCardToDataSource(ds);
                return;
            }

            // 预览：真实数据只挂到卡片 Runtime 层，DataSource 保持原样。
            ds.TotalRecords = ds.Records.Count;
            ds.CurrentRecordIndex = 0;
            ds.IsSampleOnly = false;

            // 上一份预览 Runtime 对象不再被当前文档的卡片引用时从列表移除。
            var previous = ActiveTemplate?.RuntimeDataSource;
            BindRuntimeDataSourceToCard(ds);
            // Tracked so that ClearPreviewRuntimeDataSources can later detach it.
            if (ActiveTemplate is { } card) _previewRuntimeCards.Add(card);
            if (previous != null && !ReferenceEquals(previous, ds))
            {
                // Both layers are checked here, because the previous preview object may also be
                // some card's design DataSource.
                if (ActiveDocument is { } doc
                    && !doc.PageTemplates.Any(t => ReferenceEquals(t.RuntimeDataSource, previous)
                                                   || ReferenceEquals(t.DataSource, previous)))
                    DataSourceService.DataSources.Remove(previous);
            }
        }

        /// <summary>退出预览：摘掉该卡片的 Runtime 预览挂载，让卡片重新以 DataSource 为准；
        /// 该预览对象不再被当前文档的卡片引用时从列表移除。</summary>
        public void ClearPreviewRuntimeDataSource(PageTemplate card)
        {
            // Returns when the card is null or has nothing attached.
            if (card?.RuntimeDataSource is not { } ds) return;
            card.RuntimeDataSource = null;
            _previewRuntimeCards.Remove(card);
            if (ActiveDocument is { } doc
                && !doc.PageTemplates.Any(t =>
                    ReferenceEquals(t.RuntimeDataSource, ds) || ReferenceEquals(t.DataSource, ds)))
                DataSourceService.DataSources.Remove(ds);
            // The service and texts are resynced only when the cleared card is the active one.
            if (ReferenceEquals(ActiveTemplate, card)) SyncActiveCardDataSource();
        }

        /// <summary>退出预览：摘掉本轮预览附带的所有真实数据挂载。</summary>
        public void ClearPreviewRuntimeDataSources()
        {
            // Iterates over a copy, because each call removes its card from _previewRuntimeCards.
            foreach (var card in _previewRuntimeCards.ToList())
                ClearPreviewRuntimeDataSource(card);
            // Also drops cards whose runtime source had already been cleared, since those returned
            // early without removing themselves.
            _previewRuntimeCards.Clear();
            // Resets the mode, so later fetches bind as design samples again.
            BindFetchedDataToPreview = false;
            SyncActiveCardDataSource();
        }

        private void NormalizeActiveCardDataSource()
        {
            // Acts only on an active card that has no DataSource, and only when the service has an
            // active source.
            if (ActiveTemplate is not { } tpl) return;
            if (tpl.DataSource != null) return;
            if (DataSourceService.ActiveDataSource is not { } ds) return;
            // The card gets a definition built from a DTO snapshot of the active source
            // (sampleOnly false) and registered through RegisterCardDataSource, rather than the
            // active source object itself.
            tpl.DataSource = CloneCardDataSource(ds);
            OnPropertyChanged(nameof(ActiveCardDataSource));
            OnPropertyChanged(nameof(ActiveCardDataSourceTip));
            OnPropertyChanged(nameof(ActiveCardDataTitle));
        }

        private DataSourceDefinition CloneCardDataSource(DataSourceDefinition source)
            => RegisterCardDataSource(DataSourceSnapshot.ToDto(source, sampleOnly: false));

        private static void KeepSingleSample(DataSourceDefinition ds)
        {
            // Keeps only the first record, for example 10 records become 1. An empty source stays
            // empty with TotalRecords 0.
            if (ds.Records.Count > 1)
            {
                var first = ds.Records[0];
                ds.Records.Clear();
                ds.Records.Add(first);
            }

            ds.TotalRecords = ds.Records.Count;
            ds.CurrentRecordIndex = 0;
            ds.IsSampleOnly = true;
        }
    }
}
