/*
 * Builds, in code rather than markup, the Avalonia visual trees for the data panel: a paged record
 * table and the item template for the data-source list. Nearly all content comes through
 * ReflectionBinding against whatever DataContext a control receives, so row, cell and source items
 * must expose the bound names, such as IsCurrent, IsEditing, IsViewing and SearchVisible. Toolbar
 * buttons bind commands on the panel's view model by name. Gestures such as clicks, presses,
 * double taps, Enter and focus loss go to handler methods of this partial class. The record table
 * nests three builders: CreateRecordGrid lists the rows, CreateRecordRow lays out each one, and
 * CreateRecordCell fills each field. The source template adds CreateKVRow for its expanded
 * key-value area.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BelreLia.Controls;
using Material.Icons;
using Material.Icons.Avalonia;
using static BelreLia.Abp.Localization.AppLocalizer;

namespace BelreLia.Views;

/// <summary>数据面板视图——数据源列表。</summary>
public partial class DataPanelView : UserControl, IEscapeHost
{
    /// <summary>
    /// 记录表：列头 + VariableRows 各行（单击设为当前条，双击格子编辑，行尾删除该条），下方是记录操作
    /// （添加 / 复制 / 删除当前条）与翻页。Column heads and cells share the width of 104, so the grid
    /// scrolls sideways once the fields pass the card's width.
    /// </summary>
    private Control CreateRecordGrid()
    {
        // Makes a horizontal ItemsControl whose items come from the property named by path on the
        // current DataContext, with a new control from build for each item. The true passed to
        // FuncDataTemplate allows container recycling, so whatever build returns must take all its
        // content from bindings. It serves both the column heads, over VariableColumns, and each
        // row's Cells. Heads and cells therefore line up only while those two lists keep the same
        // order and count.
        static ItemsControl Across(string path, Func<Control> build) => new()
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal }),
            [!ItemsControl.ItemsSourceProperty] = new ReflectionBinding(path),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => build(), true)
        };
        // Makes an 18-pixel icon button whose Command is looked up by name on the DataContext
        // through reflection. A misspelled command name does not fail the build. It shows up only
        // as a binding failure at run time, and the button then carries no command.
        static Button Tool(string tip, MaterialIconKind icon, string command) => new()
        {
            Classes = { "mud-icon-button" },
            [ToolTip.TipProperty] = tip,
            [!Button.CommandProperty] = new ReflectionBinding(command),
            Content = new MaterialIcon { Kind = icon, Width = 18, Height = 18 }
        };

        // Head row and data rows sit in one StackPanel, which is the ScrollViewer's content.
        // Scrolling down therefore moves the heads out of view along with the rows, while a
        // sideways scroll moves them together and keeps the columns over their cells.
        var grid = new StackPanel
        {
            Children =
            {
                new StackPanel
                {
                    // The "#" head cell shares the mud-row-head-cell class with each row's number
                    // cell, so both take the same styled width and the field heads start at the
                    // same offset as the cells below. Each head hides on its column's IsVisible.
                    // Each cell binds its own item's IsVisible, so the two stay aligned only while
                    // a cell's flag follows its column's.
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new Border { Classes = { "mud-row-head-cell" }, Child = new TextBlock { Classes = { "mud-row-head-text" }, Text = "#" } },
                        Across("VariableColumns", () => new Border
                        {
                            Classes = { "mud-col-head" },
                            [!Visual.IsVisibleProperty] = new ReflectionBinding("IsVisible"),
                            Child = new TextBlock { Classes = { "mud-record-head-text" }, [!TextBlock.TextProperty] = new ReflectionBinding("Name") }
                        })
                    }
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new ReflectionBinding("VariableRows"),
                    ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateRecordRow(Across("Cells", CreateRecordCell)), true)
                }
            }
        };
        // Grid.Row 1 places the whole table in the second row of the parent Grid. The toolbar sits
        // outside the ScrollViewer, so the add, copy, delete and paging buttons stay in view
        // however far the rows are scrolled.
        return new StackPanel
        {
            [Grid.RowProperty] = 1,
            Children =
            {
                new ScrollViewer
                {
                    // Past a height of 240 the rows scroll vertically. Horizontal scrolling is
                    // left on Auto so that a wide set of fields stays reachable.
                    MaxHeight = 240,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = grid
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Margin = new Thickness(8, 4, 8, 0),
                    Children =
                    {
                        Tool("添加记录", MaterialIconKind.Plus, "AddRecordCommand"),
                        Tool("复制当前记录", MaterialIconKind.ContentCopy, "DuplicateRecordCommand"),
                        Tool("删除当前记录", MaterialIconKind.DeleteOutline, "RemoveRecordCommand"),
                        Tool("第一页", MaterialIconKind.PageFirst, "FirstRecordPageCommand"),
                        Tool("上一页", MaterialIconKind.ChevronLeft, "PreviousRecordPageCommand"),
                        new TextBlock { Classes = { "mud-row-head-text" }, [!TextBlock.TextProperty] = new ReflectionBinding("VariablePageInfo") },
                        Tool("下一页", MaterialIconKind.ChevronRight, "NextRecordPageCommand"),
                        Tool("最后一页", MaterialIconKind.PageLast, "LastRecordPageCommand")
                    }
                }
            }
        };
    }

    /// <summary>记录表的一行：行号、各字段格子、删除按钮；当前条带 current 样式。</summary>
    private Control CreateRecordRow(ItemsControl cells)
    {
        // The delete button sits inside the row. Button marks its own pointer press as handled, so
        // pressing it does not also run OnRecordRowClick and make that row current. The icon
        // colour is a fixed white brush here and is not taken from the button style.
        var remove = new Button
        {
            Classes = { "mud-icon-button", "mud-row-action", "mud-row-delete" },
            [ToolTip.TipProperty] = "删除这条记录",
            Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 16, Height = 16, Foreground = new ImmutableSolidColorBrush(Colors.White) }
        };
        // Under this template the sender's DataContext is the row item, which is the link from
        // this click to the record it belongs to.
        remove.Click += OnRecordRemove;
        // The whole row, including its number, cells and delete button, hides on the item's
        // SearchVisible flag. Filtered-out records still stay in VariableRows.
        var row = new Border
        {
            Classes = { "mud-record-row" },
            [!Visual.IsVisibleProperty] = new ReflectionBinding("SearchVisible"),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Border
                    {
                        // The converter turns the zero-based Index into a one-based label: Index 0
                        // shows as "1" and Index 4 shows as "5". Whether Index counts within the
                        // page or across all records depends on the item. This template does not
                        // decide it.
                        Classes = { "mud-row-head-cell" },
                        Child = new TextBlock
                        {
                            Classes = { "mud-row-number" },
                            [!TextBlock.TextProperty] = new ReflectionBinding("Index") { Converter = new FuncValueConverter<int, string>(i => (i + 1).ToString()) }
                        }
                    },
                    cells,
                    remove
                }
            }
        };
        // The "current" style class is added while IsCurrent is true and removed when it turns
        // false. This lets styles mark the current record without a trigger of their own.
        row.BindClass("current", new ReflectionBinding("IsCurrent"), null);
        // Presses on the row number, a cell's text or empty space reach OnRecordRowClick. Presses
        // handled by the delete button or by a focused TextBox do not, because handledEventsToo is
        // not set. A double tap starts with ordinary presses, so the row becomes current before
        // the cell's DoubleTapped runs.
        row.AddHandler(InputElement.PointerPressedEvent, OnRecordRowClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return row;
    }

    /// <summary>记录表的一格：查看态显示值，双击进入编辑（草稿框获得焦点），Enter 或离开输入框提交。</summary>
    private Control CreateRecordCell()
    {
        // The draft box is two-way bound to the cell item's Draft, so typed text is written back
        // to the item and is there when OnRecordCellCommit runs. It is visible only while the
        // cell's IsEditing is true.
        var draft = new TextBox
        {
            Classes = { "mud-input-root" },
            [!TextBox.TextProperty] = new ReflectionBinding("Draft") { Mode = BindingMode.TwoWay },
            [!Visual.IsVisibleProperty] = new ReflectionBinding("IsEditing")
        };
        // Losing focus commits the edit, whether the user clicks elsewhere or tabs away. Direct
        // with Bubble also catches focus loss raised by parts inside the TextBox template.
        draft.AddHandler(InputElement.LostFocusEvent, OnRecordCellCommit, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Enter commits through the same handler and passes its KeyEventArgs as the routed args.
        // Enter followed later by a focus loss calls OnRecordCellCommit once for each.
        draft.KeyDown += (s, e) => { if (e.Key == Key.Enter) OnRecordCellCommit(s, e); };
        // The value text and the draft box overlap in one Panel. Which one is visible depends on
        // the cell item's IsViewing and IsEditing flags. The whole cell also hides on the item's
        // IsVisible.
        var cell = new Border
        {
            Classes = { "mud-record-cell" },
            [!Visual.IsVisibleProperty] = new ReflectionBinding("IsVisible"),
            Child = new Panel
            {
                Children =
                {
                    new TextBlock { Classes = { "mud-cell-text" }, [!TextBlock.TextProperty] = new ReflectionBinding("Value"), [!Visual.IsVisibleProperty] = new ReflectionBinding("IsViewing") },
                    draft
                }
            }
        };
        // The sender passed to OnRecordCellDoubleTapped is the cell Border, whose DataContext is
        // the cell item. Focus is called only after the handler returns, because a TextBox that is
        // still hidden cannot take focus. The box takes focus only if the handler has already
        // switched IsEditing on.
        cell.DoubleTapped += (s, _) => { OnRecordCellDoubleTapped(s); draft.Focus(); };
        return cell;
    }

    /// <summary>数据源列表项模板：源行（名称/类型/规模 + 改名输入 + 操作按钮）与展开后的键值对区。</summary>
    private Control CreateSourceTemplate()
    {
        // 展开/折叠键值对
        var detailToggle = new Button
        {
            Classes = { "mud-treeview-item-arrow" },
            Content = new Panel
            {
                Children =
                {
                    new MaterialIcon { Kind = MaterialIconKind.ChevronRight, Width = 18, Height = 18, [!Visual.IsVisibleProperty] = new ReflectionBinding("IsDetailClosed") },
                    new MaterialIcon { Kind = MaterialIconKind.ChevronDown, Width = 18, Height = 18, [!Visual.IsVisibleProperty] = new ReflectionBinding("IsDetailOpen") }
                }
            },
            [ToolTip.TipProperty] = L("Data:ToggleSourceTooltip"),
            [Grid.ColumnProperty] = 0
        };
        // The chevron shown follows IsDetailClosed and IsDetailOpen. The key-value area itself is
        // bound to IsBranchOpen.
        detailToggle.Click += OnSourceDetailToggle;

        // 改名输入（编辑态）
        var nameDraft = new TextBox
        {
            Classes = { "mud-input-root", "mud-src-set-name" },
            [!TextBox.TextProperty] = new ReflectionBinding("NameDraft") { Mode = BindingMode.TwoWay },
            [ToolTip.TipProperty] = L("Data:RowSaveHint")
        };
        // The draft box is hooked on LostFocus as well as through the commit button, so leaving
        // the field by any route reaches OnSourceDraftLostFocus. The Bubble strategy also catches
        // focus loss from elements inside the TextBox template.
        nameDraft.AddHandler(InputElement.LostFocusEvent, OnSourceDraftLostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Adding a field is offered only on the current source.
        var addField = new Button
        {
            Classes = { "mud-icon-button", "mud-add-field" },
            [!Visual.IsVisibleProperty] = new ReflectionBinding("IsCurrent"),
            [ToolTip.TipProperty] = L("Data:AddFieldTooltip"),
            Content = new MaterialIcon { Kind = MaterialIconKind.Plus, Width = 18, Height = 18 }
        };
        // The button inherits the source item as its DataContext, so OnSourceAddField can tell
        // from the sender which source was clicked. As a Button, it keeps its press from reaching
        // OnSourceRowClick.
        addField.Click += OnSourceAddField;

        // Delete and confirm are bound to different flags, IsViewing and IsEditing. Which of them
        // appears depends on the row state.
        var removeSource = new Button
        {
            Classes = { "mud-icon-button", "mud-source-delete" },
            [!Visual.IsVisibleProperty] = new ReflectionBinding("IsViewing"),
            [ToolTip.TipProperty] = L("Data:DeleteTableTooltip"),
            Content = new MaterialIcon { Kind = MaterialIconKind.DeleteOutline, Width = 18, Height = 18 }
        };
        // Delete appears only in the viewing state, so a source cannot be removed from this row
        // while its name is being edited.
        removeSource.Click += OnSourceRemove;

        // Pressing this button moves focus off nameDraft. The name box's LostFocus handler
        // therefore runs on the press, before Click fires on release.
        var commitEdit = new Button
        {
            Classes = { "mud-icon-button" },
            [!Visual.IsVisibleProperty] = new ReflectionBinding("IsEditing"),
            [ToolTip.TipProperty] = L("Data:CommitTableNameTooltip"),
            Content = new MaterialIcon { Kind = MaterialIconKind.Check, Width = 18, Height = 18 }
        };
        // OnSourceCommitEdit gets this button as sender, and its DataContext is the source item
        // being renamed.
        commitEdit.Click += OnSourceCommitEdit;

        // Focus is bound to IsViewing, so the row can take focus only in the viewing state. While
        // editing, the row does not compete with the name box for focus. The row tooltip shows
        // DisplaySummary, while each child label carries its own hint.
        var sourceRow = new Border
        {
            IsVisible = true,
            Classes = { "mud-treeview-item", "mud-source-row" },
            [!InputElement.FocusableProperty] = new ReflectionBinding("IsViewing"),
            [!ToolTip.TipProperty] = new ReflectionBinding("DisplaySummary"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                Children =
                {
                    detailToggle,
                    // 数据源图标（固定）
                    new MaterialIcon { Classes = { "mud-treeview-item-icon" }, Kind = MaterialIconKind.Table, Width = 16, Height = 16, [Grid.ColumnProperty] = 1 },
                    new Grid
                    {
                        [Grid.ColumnProperty] = 2,
                        Margin = new Thickness(6, 0, 0, 0),
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new Panel
                            {
                                // The viewing labels and the rename box share this one cell and
                                // overlap. Which one shows depends only on the IsViewing and
                                // IsEditing flags.
                                [Grid.ColumnProperty] = 0,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    // 查看态：名称 / 类型 / 规模
                                    new StackPanel
                                    {
                                        // The name, type and size labels read Name, TypeLabel and
                                        // SizeSummary from the source item. They hide as a group
                                        // when IsViewing turns false, which clears the cell for
                                        // the rename box.
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 6,
                                        [!Visual.IsVisibleProperty] = new ReflectionBinding("IsViewing"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                Classes = { "mud-source-name" },
                                                [!TextBlock.TextProperty] = new ReflectionBinding("Name"),
                                                [ToolTip.TipProperty] = L("Data:RenameTableTooltip")
                                            },
                                            new TextBlock
                                            {
                                                Classes = { "mud-source-meta" },
                                                [!TextBlock.TextProperty] = new ReflectionBinding("TypeLabel"),
                                                [ToolTip.TipProperty] = L("Data:SourceOriginTooltip")
                                            },
                                            new TextBlock
                                            {
                                                Classes = { "mud-source-meta" },
                                                [!TextBlock.TextProperty] = new ReflectionBinding("SizeSummary"),
                                                [ToolTip.TipProperty] = L("Data:FieldCountTooltip")
                                            }
                                        }
                                    },
                                    // 编辑态：改名输入
                                    new Border
                                    {
                                        Classes = { "mud-input-underline" },
                                        [!Visual.IsVisibleProperty] = new ReflectionBinding("IsEditing"),
                                        Child = nameDraft
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Orientation = Orientation.Horizontal,
                                Spacing = 4,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(6, 0, 0, 0),
                                Children =
                                {
                                    // 当前源标记
                                    new Border
                                    {
                                        // The "current" chip shows only on the current source,
                                        // beside the add-field button, which is bound to the same
                                        // IsCurrent flag. Its text colour is a fixed RGB brush set
                                        // here and is not taken from the chip style.
                                        Classes = { "mud-chip-primary" },
                                        [!Visual.IsVisibleProperty] = new ReflectionBinding("IsCurrent"),
                                        Child = new TextBlock
                                        {
                                            Text = L("Data:CurrentChip"),
                                            FontWeight = FontWeight.Medium,
                                            Foreground = new ImmutableSolidColorBrush(Color.FromRgb(0x59, 0x4A, 0xE2))
                                        }
                                    },
                                    addField,
                                    removeSource,
                                    commitEdit
                                }
                            }
                        }
                    }
                }
            }
        };
        // These style classes follow IsCurrent and IsEditing, so the styles can highlight the
        // current source and the row being renamed without separate triggers.
        sourceRow.BindClass("current", new ReflectionBinding("IsCurrent"), null);
        // The editing class shares its flag with the rename box and the commit button, so the
        // row's editing look always matches which controls are shown.
        sourceRow.BindClass("editing", new ReflectionBinding("IsEditing"), null);
        // The handler is registered without handledEventsToo. A press that a child has already
        // marked handled, such as one on a Button or the TextBox, does not reach OnSourceRowClick.
        // Only presses on the icon, the labels or the empty area do.
        sourceRow.AddHandler(InputElement.PointerPressedEvent, OnSourceRowClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Bound to SearchVisible, this outer panel hides the row and its expanded key-value area
        // together, so a filtered-out source never leaves an orphaned detail block.
        return new StackPanel
        {
            [!Visual.IsVisibleProperty] = new ReflectionBinding("SearchVisible"),
            Children =
            {
                sourceRow,
                // 展开后的键值对区
                new StackPanel
                {
                    [!Visual.IsVisibleProperty] = new ReflectionBinding("IsBranchOpen"),
                    Children =
                    {
                        new StackPanel
                        {
                            // Rebinds this group to the DataContext of the nearest UserControl
                            // ancestor. VariableColumns and HasNoVariables below therefore resolve
                            // against that control's view model, not the source item, so every
                            // expanded source lists the same variables. Rows come from CreateKVRow
                            // with recycling enabled, so a row must take all of its content from
                            // bindings and keep no per-item state. The list scrolls once it passes
                            // 320 in height.
                            Classes = { "mud-treeview-group" },
                            [!StyledElement.DataContextProperty] = new ReflectionBinding("DataContext")
                            {
                                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                {
                                    AncestorType = typeof(UserControl)
                                }
                            },
                            Children =
                            {
                                // KV 表头：键 / 示例值
                                new Border
                                {
                                    // The fixed 26-wide empty border fills the Auto column. The
                                    // two star columns, key and sample value, then split the
                                    // remaining width equally while space stays reserved on the
                                    // right.
                                    Classes = { "mud-record-head" },
                                    Child = new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
                                        Children =
                                        {
                                            new TextBlock { Classes = { "mud-record-head-text" }, Text = "键" },
                                            new TextBlock { Classes = { "mud-record-head-text" }, Text = "示例值", [Grid.ColumnProperty] = 1 },
                                            new Border { [Grid.ColumnProperty] = 2, Width = 26 }
                                        }
                                    }
                                },
                                new ScrollViewer
                                {
                                    MaxHeight = 320,
                                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                    Content = new ItemsControl
                                    {
                                        // 依变量（列）数生成键值对行；0 列 → HasNoVariables 空态
                                        [!ItemsControl.ItemsSourceProperty] = new ReflectionBinding("VariableColumns"),
                                        ItemTemplate = new FuncDataTemplate<object>(
                                            (_, _) => CreateKVRow(),
                                            true)
                                    }
                                },
                                // 无变量空态提示
                                new TextBlock
                                {
                                    [!Visual.IsVisibleProperty] = new ReflectionBinding("HasNoVariables"),
                                    Text = "暂无键值对：点顶部工具行的 ＋ 添加一列",
                                    FontSize = 11,
                                    Foreground = new ImmutableSolidColorBrush(Color.FromArgb(0x8A, 0x00, 0x00, 0x00)),
                                    TextWrapping = TextWrapping.Wrap,
                                    Margin = new Thickness(8, 6, 8, 2)
                                }
                            }
                        }
                    }
                }
            }
        };
    }
}
