/*
 * Builds the data card's whole visual tree in code, with no XAML file. InitializeComponent
 * registers a deferred row template and the local styles, then calls one Create method per card
 * part and stacks the results in a four-row grid inside a bordered card. The JSON, database and
 * external API pages all sit in row 0, and the tool row, table and status line sit in rows 1 to 3.
 * IsVisible bindings to mode flags on the DataContext, resolved by reflection at run time, decide
 * which parts show. Each Create method stores its key elements in the internal fields and
 * registers them under their names through Named, all into the one NameScope that
 * InitializeComponent attaches and completes last.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using Material.Icons;
using Material.Icons.Avalonia;
using Volo.Abp.DependencyInjection;

namespace BelreLia.Views;

public partial class DataPanelView : UserControl, BelreLia.Controls.IEscapeHost
{
    /// <summary>
    /// The Create method that builds each of these parts assigns it while InitializeComponent runs.
    /// Despite the null! initializers they are null until then, so nothing may read them before
    /// InitializeComponent has run.
    /// </summary>
    internal StackPanel JsonPage = null!;
    internal TextBox JsonEditor = null!;
    internal StackPanel DatabasePage = null!;
    /// <summary>
    /// Both page headers come from CreatePageHeader, a back button plus a title, registered under
    /// these names.
    /// </summary>
    internal Grid DatabasePageHeader = null!;
    internal DatabaseQueryDialog DatabasePageBody = null!;
    internal StackPanel ExternalApiPage = null!;
    internal Grid ExternalApiPageHeader = null!;
    internal ExternalApiDialog ExternalApiPageBody = null!;
    /// <summary>
    /// Each result table is assigned inline while its page adds its children, so it sits under that
    /// page's query body.
    /// </summary>
    internal ResultTableView DatabaseResults = null!;
    internal ResultTableView ExternalApiResults = null!;
    internal Grid TableToolRow = null!;
    internal Border DataTable = null!;
    /// <summary>
    /// The scroll area that holds the source rows, capped at 300 high, inside DataTable.
    /// </summary>
    internal ScrollViewer DataTableBody = null!;
    /// <summary>
    /// The card's status line in row 3, whose visibility needs two flags at once.
    /// </summary>
    internal TextBlock VariableStatusText = null!;

    /// <summary>
    /// Builds the tree in a fixed order. The background is fully transparent (alpha 0x00) rather
    /// than null, so empty areas still take part in hit testing. The SourceBranchRowTemplate
    /// factory must be registered before CreateDataTable runs, because its FindResource call
    /// happens during the build and would otherwise find no template. Every Create call registers
    /// names into one scope, which is attached here and completed only after the last call, since a
    /// completed scope takes no more names. The four Auto rows collapse to zero height where every
    /// child is hidden, and the root caps the width at 1200 and keeps a height of at least 240.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Background = SolidBrush(0x00FFFFFF);
        ((ResourceDictionary)Resources).AddDeferred("SourceBranchRowTemplate", _ => BuildSourceBranchRowTemplate());
        Styles.AddRange(CreateStyles());

        var cardGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
        cardGrid.Children.Add(CreateJsonPage(nameScope));
        cardGrid.Children.Add(CreateDatabasePage(nameScope));
        cardGrid.Children.Add(CreateExternalApiPage(nameScope));
        cardGrid.Children.Add(CreateTableToolRow(nameScope));
        cardGrid.Children.Add(CreateDataTable(nameScope));
        cardGrid.Children.Add(CreateStatusLine(nameScope));

        var card = new Border
        {
            Classes = { "mud-card", "panel-flush" },
            ClipToBounds = true,
            Child = cardGrid,
            ContextMenu = CreateCardMenu()
        };

        var root = new Grid
        {
            Margin = new Thickness(0),
            MinWidth = 0,
            MaxWidth = 1200,
            MinHeight = 240,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        root.Children.Add(card);
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds the JSON page for card row 0: a header with a title and a view toggle, over a
    /// multiline editor bound both ways to CardDataJson.
    /// </summary>
    private StackPanel CreateJsonPage(INameScope nameScope)
    {
        // The star column takes the title and the Auto column fits the toggle, so the toggle stays
        // at the right edge whatever the card's width.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(new TextBlock
        {
            Text = "示例数据（JSON 键值对，1 条）",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = SolidBrush(0xFF594AE2),
            VerticalAlignment = VerticalAlignment.Center
        });

        // CreateStyles has no rule for mud-data-table-btn, so this toggle keeps only what
        // mud-btn-filled and mud-toolbar-btn give it. The table-mode toggle passes
        // mud-data-json-btn instead.
        var toggleButton = CreateViewToggleButton("mud-data-table-btn");
        Grid.SetColumn(toggleButton, 1);
        header.Children.Add(toggleButton);

        // NoWrap keeps each JSON line whole, so long lines scroll sideways under the Auto scroll
        // bars set below. The box grows from 120 to at most 240 high and then scrolls vertically.
        JsonEditor = Named(nameScope, "JsonEditor", new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas,Menlo,monospace"),
            FontSize = 12,
            MinHeight = 120,
            MaxHeight = 240,
            Padding = new Thickness(8)
        });
        // TwoWay, so typing writes the text back into CardDataJson. The path is looked up by
        // reflection at run time, so renaming that property breaks the binding without any compile
        // error.
        JsonEditor.Bind(TextBox.TextProperty, new ReflectionBindingExtension("CardDataJson") { Mode = BindingMode.TwoWay });
        ScrollViewer.SetVerticalScrollBarVisibility(JsonEditor, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(JsonEditor, ScrollBarVisibility.Auto);

        JsonPage = Named(nameScope, "JsonPage", new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 8)
        });
        // Row 0 is shared with the database and API pages. The mode bindings decide which one
        // shows, and any pages visible at the same time overlap, with the later-added one on top.
        Grid.SetRow(JsonPage, 0);
        // When IsCardDataJsonMode is false the page is hidden and adds no height to its Auto row.
        JsonPage.Bind(IsVisibleProperty, new ReflectionBindingExtension("IsCardDataJsonMode"));
        JsonPage.Children.Add(header);
        JsonPage.Children.Add(JsonEditor);
        return JsonPage;
    }

    /// <summary>
    /// Inline database query page in card row 0. Its back button runs OnCloseDatabasePage, the
    /// body is a DatabaseQueryDialog with Inline set, and the result table below it shows the rows
    /// last fetched.
    /// </summary>
    private StackPanel CreateDatabasePage(INameScope nameScope)
    {
        // The back handler is passed as a method group. CreatePageHeader subscribes it to the back
        // button's Click and registers the header under DatabasePageHeader.
        DatabasePageHeader = CreatePageHeader(nameScope, "DatabasePageHeader", "数据库查询", OnCloseDatabasePage);
        // Each view creates its own dialog with Inline already set before it enters the tree, and
        // registers it by name.
        DatabasePageBody = Named(nameScope, "DatabasePageBody", new DatabaseQueryDialog { Inline = true });

        DatabasePage = Named(nameScope, "DatabasePage", new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        });
        Grid.SetRow(DatabasePage, 0);
        // Shown only while IsCardDataDatabaseMode is true.
        DatabasePage.Bind(IsVisibleProperty, new ReflectionBindingExtension("IsCardDataDatabaseMode"));
        DatabasePage.Children.Add(DatabasePageHeader);
        DatabasePage.Children.Add(DatabasePageBody);
        // The assignment inside the Add call stores the table in DatabaseResults and adds it as
        // the page's last child in one expression.
        DatabasePage.Children.Add(DatabaseResults = Named(nameScope, "DatabaseResults", new ResultTableView()));
        return DatabasePage;
    }

    /// <summary>
    /// Inline external API page in card row 0. Its back button runs OnCloseExternalApiPage, the
    /// body is an ExternalApiDialog with Inline set, and the result table below it shows the rows
    /// last fetched.
    /// </summary>
    private StackPanel CreateExternalApiPage(INameScope nameScope)
    {
        // Same structure as the database page, with OnCloseExternalApiPage as the back handler and
        // the ExternalApiPage names.
        ExternalApiPageHeader = CreatePageHeader(nameScope, "ExternalApiPageHeader", "外部接口", OnCloseExternalApiPage);
        ExternalApiPageBody = Named(nameScope, "ExternalApiPageBody", new ExternalApiDialog { Inline = true });

        ExternalApiPage = Named(nameScope, "ExternalApiPage", new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        });
        Grid.SetRow(ExternalApiPage, 0);
        // Shown only while IsCardDataExternalApiMode is true, in the same row 0 as the other two
        // pages.
        ExternalApiPage.Bind(IsVisibleProperty, new ReflectionBindingExtension("IsCardDataExternalApiMode"));
        ExternalApiPage.Children.Add(ExternalApiPageHeader);
        ExternalApiPage.Children.Add(ExternalApiPageBody);
        ExternalApiPage.Children.Add(ExternalApiResults = Named(nameScope, "ExternalApiResults", new ResultTableView()));
        return ExternalApiPage;
    }

    /// <summary>
    /// Builds the tool row in card row 1: the JSON toggle in column 0, the add-field button in
    /// column 1, and a star column that takes the remaining width so both buttons stay at the left.
    /// </summary>
    private Grid CreateTableToolRow(INameScope nameScope)
    {
        TableToolRow = Named(nameScope, "TableToolRow", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            Margin = new Thickness(0, 0, 0, 8)
        });
        Grid.SetRow(TableToolRow, 1);
        // Bound to the same IsCardDataTableMode flag as DataTable, so the tools and the table
        // appear and hide together.
        TableToolRow.Bind(IsVisibleProperty, new ReflectionBindingExtension("IsCardDataTableMode"));

        // The mud-data-json-btn class gives this toggle the MudInfoBrush background, and
        // MudInfoDarkenBrush on its template presenter under hover and press.
        var toggleButton = CreateViewToggleButton("mud-data-json-btn");
        Grid.SetColumn(toggleButton, 0);
        TableToolRow.Children.Add(toggleButton);

        // White text because it sits on a filled button. The string is fixed, not resolved through
        // SetLocalizedText.
        var addFieldLabel = new TextBlock
        {
            Text = "新增字段",
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            Foreground = SolidBrush(0xFFFFFFFF),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The left margin of 8 spaces it from the toggle. Its clicks go to OnSourceAddField, as
        // wired below.
        var addFieldButton = new Button
        {
            Classes = { "mud-btn-filled", "mud-toolbar-btn" },
            Margin = new Thickness(8, 0, 0, 0),
            Content = CreateButtonContent((MaterialIconKind)5344, addFieldLabel)
        };
        Grid.SetColumn(addFieldButton, 1);
        addFieldButton.Bind(IsVisibleProperty, new ReflectionBindingExtension("IsCardDataTableMode"));
        ToolTip.SetTip(addFieldButton, "新增字段");
        addFieldButton.Click += OnSourceAddField;
        TableToolRow.Children.Add(addFieldButton);

        return TableToolRow;
    }

    /// <summary>
    /// Table view: a scrolling list of CardDataSources rows with a no-match notice above them, and
    /// the record grid below, inside a bordered surface in card row 2.
    /// </summary>
    private Border CreateDataTable(INameScope nameScope)
    {
        // The notice sits above the source list inside the scroll area, so it scrolls with the
        // rows. It is shown only while HasNoSearchResult is true.
        var noMatchText = new TextBlock
        {
            FontSize = 11,
            Foreground = SolidBrush(0x8A000000),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 8, 10, 4)
        };
        noMatchText.Bind(IsVisibleProperty, new ReflectionBindingExtension("HasNoSearchResult"));
        // The text comes from the localization key Data:NoMatchMessage. SetLocalizedText decides
        // whether to bind it or set it once.
        SetLocalizedText(noMatchText, "Data:NoMatchMessage");

        // The lookup runs now, during the build. It succeeds because InitializeComponent put the
        // deferred template in this control's own Resources first. A missed lookup gives null
        // through the as cast, not an exception.
        var sourceItems = new ItemsControl
        {
            ItemTemplate = this.FindResource("SourceBranchRowTemplate") as IDataTemplate
        };
        // Each item in CardDataSources becomes one row built from that template.
        sourceItems.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBindingExtension("CardDataSources"));

        var rows = new StackPanel();
        // The notice is added before the list, so it renders above the first source row.
        rows.Children.Add(noMatchText);
        rows.Children.Add(sourceItems);

        // Vertical scrolling starts once the content passes 300 high. Horizontal scrolling is
        // disabled, so the rows are measured to the viewport's width, and long names trim with the
        // ellipsis from the field styles instead of widening the list.
        DataTableBody = Named(nameScope, "DataTableBody", new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = 300,
            Content = rows
        });
        Grid.SetRow(DataTableBody, 0);

        var tableGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        tableGrid.Children.Add(DataTableBody);
        tableGrid.Children.Add(CreateRecordGrid());

        // Only the top and bottom borders are drawn, each 1 thick. The mud-treeview style adds
        // MudSurfaceBrush and ClipToBounds, so children are cut at the border's bounds.
        DataTable = Named(nameScope, "DataTable", new Border
        {
            Classes = { "mud-treeview" },
            BorderThickness = new Thickness(0, 1, 0, 1),
            BorderBrush = SolidBrush(0x1F000000),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Top,
            Child = tableGrid
        });
        // Row 2 of the card, directly under the tool row and shown in the same mode.
        Grid.SetRow(DataTable, 2);
        DataTable.Bind(IsVisibleProperty, new ReflectionBindingExtension("IsCardDataTableMode"));
        return DataTable;
    }

    /// <summary>
    /// The data card's messages (imported, exported, why an import or a rename failed) in card
    /// row 3, shown while VariableStatus has one.
    /// </summary>
    private TextBlock CreateStatusLine(INameScope nameScope)
    {
        // Size 11.5 and black at alpha 0x8A (138 of 255) mark it as secondary text. Wrap lets long
        // failure messages span several lines instead of widening the card.
        VariableStatusText = Named(nameScope, "VariableStatusText", new TextBlock
        {
            FontSize = 11.5,
            Foreground = SolidBrush(0x8A000000),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 8, 10, 0)
        });
        Grid.SetRow(VariableStatusText, 3);
        // BoolConverters.And yields true only when every input is true. For example,
        // HasVariableStatus true with IsCardDataSummaryVisible false hides the line.
        VariableStatusText.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("VariableStatus"));
        // The database and API pages show their own status, so the line is off there.
        VariableStatusText.Bind(IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings = { new ReflectionBinding("HasVariableStatus"), new ReflectionBinding("IsCardDataSummaryVisible") }
        });
        return VariableStatusText;
    }

    /// <summary>
    /// Builds the toggle used twice, in the JSON header and in the tool row. Both instances share
    /// OnToggleCardDataView and the CardDataViewToggleLabel text, so their wording follows the
    /// current mode, and only modeClass tells them apart for styling.
    /// </summary>
    private Button CreateViewToggleButton(string modeClass)
    {
        var label = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            Foreground = SolidBrush(0xFFFFFFFF),
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("CardDataViewToggleLabel"));

        // Style matching depends only on which classes are present, not on their order in Classes.
        var button = new Button
        {
            Classes = { "mud-btn-filled", modeClass, "mud-toolbar-btn" },
            Content = CreateButtonContent((MaterialIconKind)7431, label)
        };
        button.Click += OnToggleCardDataView;
        ToolTip.SetTip(button, "JSON / 表格 视图切换");
        return button;
    }

    /// <summary>
    /// Lays an icon and a label the caller made side by side and centers the pair. Callers set the
    /// label's text, fixed or bound, before passing it in, because this helper only places it.
    /// </summary>
    private static StackPanel CreateButtonContent(MaterialIconKind iconKind, TextBlock label)
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The negative left margin of 4 pulls the 20 by 20 icon partly into the button's left
        // padding. It is white to match the filled button's label.
        content.Children.Add(new MaterialIcon
        {
            Kind = iconKind,
            Width = 20,
            Height = 20,
            Margin = new Thickness(-4, 0, 0, 0),
            Foreground = SolidBrush(0xFFFFFFFF),
            VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(label);
        return content;
    }

    /// <summary>
    /// Builds the back-arrow header for the database and API pages. The handler is subscribed
    /// straight to the button's Click, and the grid is registered under the given name, so each
    /// call needs a name not already in the scope.
    /// </summary>
    private static Grid CreatePageHeader(INameScope nameScope, string name, string title, EventHandler<RoutedEventArgs> onBack)
    {
        var backButton = new Button
        {
            Classes = { "mud-icon-button" },
            Width = 32,
            Height = 32,
            Content = new MaterialIcon
            {
                Kind = (MaterialIconKind)535,
                Width = 18,
                Height = 18
            }
        };
        ToolTip.SetTip(backButton, "返回");
        backButton.Click += onBack;

        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = SolidBrush(0xFF594AE2),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titleText, 1);

        // The Auto column fits the 32-wide back button, and the star column holds the title in
        // column 1 with a left margin of 8.
        var header = Named(nameScope, name, new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") });
        header.Children.Add(backButton);
        header.Children.Add(titleText);
        return header;
    }

    /// <summary>
    /// Resolves a localization key outside XAML by calling the LExtension markup extension directly
    /// with a null service provider. A binding result is attached to Text so its value can change
    /// later. Any other result is written once through ToString, and a null result leaves Text
    /// null.
    /// </summary>
    private static void SetLocalizedText(TextBlock target, string key)
    {
        var value = new LExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(TextBlock.TextProperty, binding);
        else
            target.Text = value?.ToString();
    }

    /// <summary>
    /// Sets Name, registers the element in the scope and returns the same instance, so a caller can
    /// assign a field and add the child in one expression. Every registration must happen before
    /// InitializeComponent completes the scope, and the scope rejects a second element under a name
    /// that is already taken.
    /// </summary>
    private static T Named<T>(INameScope nameScope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Takes a packed 0xAARRGGBB value. For example, 0x8A000000 is black at alpha 0x8A, and
    /// 0x00FFFFFF is fully transparent. The brush is immutable, so styles and elements can share
    /// one instance.
    /// </summary>
    private static IBrush SolidBrush(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// Wraps a fixed value in a Setter. Numeric values in the styles are written as doubles such as
    /// 36.0, to match the double-typed layout properties they set.
    /// </summary>
    private static Setter Set(AvaloniaProperty property, object? value) => new(property, value);

    /// <summary>
    /// The DynamicResourceExtension looks the key up when the style applies and follows later
    /// changes to the resource under that key, instead of fixing the brush once.
    /// </summary>
    private static Setter SetResource(AvaloniaProperty property, string resourceKey) =>
        new(property, new DynamicResourceExtension(resourceKey));

    /// <summary>
    /// Builds a new set of style objects on each call, one per control instance. When two matching
    /// styles set the same property, the later one in this list wins, and that fixes the state
    /// colours. A mud-treeview-item with current stays transparent even under the pointer, while
    /// one with editing, listed later still, shows MudWarningWashBrush. A mud-record-row with
    /// current keeps MudPrimaryTintBrush on hover, and mud-field-row and mud-col-head with editing
    /// keep their wash on hover. Button hover and press rules target the ContentPresenter inside
    /// the button template instead of Button.Background.
    /// </summary>
    private static IStyle[] CreateStyles() =>
    [
        new Style(x => x.OfType<ScrollViewer>().Class("mud-pane"))
        {
            // Removes the padding from any ScrollViewer that carries the mud-pane class.
            Setters = { Set(TemplatedControl.PaddingProperty, new Thickness(0)) }
        },
        new Style(x => x.OfType<Border>().Class("mud-treeview"))
        {
            Setters =
            {
                SetResource(Border.BackgroundProperty, "MudSurfaceBrush"),
                Set(Visual.ClipToBoundsProperty, true)
            }
        },
        new Style(x => x.OfType<Border>().Class("mud-treeview-item"))
        {
            Setters =
            {
                Set(Border.BackgroundProperty, SolidBrush(0x00FFFFFF)),
                Set(Border.BorderThicknessProperty, new Thickness(0)),
                Set(Border.CornerRadiusProperty, new CornerRadius(4)),
                Set(Decorator.PaddingProperty, new Thickness(8, 4, 8, 4)),
                Set(Layoutable.MarginProperty, new Thickness(0))
            }
        },
        new Style(x => x.OfType<Border>().Class("mud-treeview-item").Class(":pointerover"))
        {
            Setters = { Set(Border.BackgroundProperty, SolidBrush(0x0A000000)) }
        },
        new Style(x => x.OfType<Border>().Class("mud-treeview-item").Class("mud-source-row"))
        {
            Setters =
            {
                Set(Border.CornerRadiusProperty, new CornerRadius(0)),
                Set(Border.BorderBrushProperty, SolidBrush(0x14000000)),
                Set(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1))
            }
        },
        new Style(x => x.OfType<Border>().Class("mud-field-row"))
        {
            Setters =
            {
                Set(Border.BackgroundProperty, SolidBrush(0x00FFFFFF)),
                Set(Border.CornerRadiusProperty, new CornerRadius(0)),
                Set(Border.BorderBrushProperty, SolidBrush(0x1F000000)),
                Set(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                Set(Layoutable.MinHeightProperty, 38.0),
                Set(Decorator.PaddingProperty, new Thickness(8, 0, 8, 0)),
                Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        },
        new Style(x => x.OfType<Border>().Class("mud-field-row").Class(":pointerover"))
        {
            Setters = { Set(Border.BackgroundProperty, SolidBrush(0x0A000000)) }
        },
        new Style(x => x.OfType<Border>().Class("mud-field-row").Class("editing"))
        {
            Setters = { SetResource(Border.BackgroundProperty, "MudWarningWashBrush") }
        },
        new Style(x => x.OfType<StackPanel>().Class("mud-treeview-group"))
        {
            Setters = { Set(Layoutable.MarginProperty, new Thickness(0)) }
        },
        new Style(x => x.OfType<Button>().Class("mud-treeview-item-arrow"))
        {
            Setters =
            {
                Set(TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                Set(TemplatedControl.PaddingProperty, new Thickness(0)),
                Set(Layoutable.MinWidthProperty, 0.0),
                Set(Layoutable.MinHeightProperty, 0.0),
                Set(Layoutable.WidthProperty, 24.0),
                Set(Layoutable.HeightProperty, 24.0),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                Set(TemplatedControl.ForegroundProperty, SolidBrush(0x8A000000)),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                Set(InputElement.FocusableProperty, false)
            }
        },
        new Style(x => x.OfType<Button>().Class("mud-treeview-item-arrow").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { Set(ContentPresenter.BackgroundProperty, SolidBrush(0x1F000000)) }
        },
        new Style(x => x.OfType<Button>().Class("mud-toolbar-btn"))
        {
            Setters =
            {
                Set(Layoutable.MinHeightProperty, 36.0),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        },
        new Style(x => x.OfType<Button>().Class("mud-data-json-btn"))
        {
            Setters = { SetResource(TemplatedControl.BackgroundProperty, "MudInfoBrush") }
        },
        new Style(x => x.OfType<Button>().Class("mud-data-json-btn").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { SetResource(ContentPresenter.BackgroundProperty, "MudInfoDarkenBrush") }
        },
        new Style(x => x.OfType<Button>().Class("mud-data-json-btn").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters = { SetResource(ContentPresenter.BackgroundProperty, "MudInfoDarkenBrush") }
        },
        new Style(x => x.OfType<Button>().Class("mud-row-action"))
        {
            Setters =
            {
                Set(Layoutable.WidthProperty, 24.0),
                Set(Layoutable.HeightProperty, 24.0),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(4))
            }
        },
        new Style(x => x.OfType<Button>().Class("mud-row-action").Class("mud-row-delete"))
        {
            Setters = { SetResource(TemplatedControl.BackgroundProperty, "MudErrorBrush") }
        },
        new Style(x => x.OfType<Button>().Class("mud-row-action").Class("mud-row-delete").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { SetResource(ContentPresenter.BackgroundProperty, "MudErrorDarkenBrush") }
        },
        new Style(x => x.OfType<Button>().Class("mud-row-action").Class("mud-row-delete").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters = { SetResource(ContentPresenter.BackgroundProperty, "MudErrorDarkenBrush") }
        },
        new Style(x => x.OfType<TextBlock>().Class("mud-field-text"))
        {
            Setters =
            {
                Set(TextBlock.FontSizeProperty, 12.0),
                Set(TextBlock.LineHeightProperty, 18.0),
                Set(TextBlock.ForegroundProperty, SolidBrush(0xFF616161)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Set(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)
            }
        },
        new Style(x => x.OfType<TextBlock>().Class("mud-field-value-text"))
        {
            Setters =
            {
                Set(TextBlock.FontSizeProperty, 12.0),
                Set(TextBlock.LineHeightProperty, 18.0),
                SetResource(TextBlock.ForegroundProperty, "MudTextBrush"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Set(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)
            }
        },
        new Style(x => x.OfType<TextBox>().Class("mud-src-field-name"))
        {
            Setters = { Set(TemplatedControl.FontSizeProperty, 12.0) }
        },
        new Style(x => x.OfType<TextBox>().Class("mud-src-field-value"))
        {
            Setters = { Set(TemplatedControl.FontSizeProperty, 12.0) }
        },
        new Style(x => x.OfType<Border>().Class("mud-treeview-item").Class("current"))
        {
            Setters = { Set(Border.BackgroundProperty, SolidBrush(0x00FFFFFF)) }
        },
        new Style(x => x.OfType<Border>().Class("mud-treeview-item").Class("editing"))
        {
            Setters = { SetResource(Border.BackgroundProperty, "MudWarningWashBrush") }
        },
        new Style(x => x.OfType<TextBlock>().Class("mud-source-meta"))
        {
            Setters =
            {
                Set(TextBlock.FontSizeProperty, 11.0),
                Set(TextBlock.LineHeightProperty, 14.0),
                Set(TextBlock.ForegroundProperty, SolidBrush(0x8A000000)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Set(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)
            }
        },
        new Style(x => x.OfType<TextBlock>().Class("mud-source-name"))
        {
            Setters =
            {
                Set(TextBlock.FontSizeProperty, 13.0),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.LineHeightProperty, 18.0),
                SetResource(TextBlock.ForegroundProperty, "MudTextBrush"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Set(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)
            }
        },
        new Style(x => x.OfType<Border>().Class("mud-chip-primary"))
        {
            Setters =
            {
                SetResource(Border.BackgroundProperty, "MudPrimaryTintBrush"),
                Set(Border.CornerRadiusProperty, new CornerRadius(12)),
                Set(Layoutable.HeightProperty, 24.0),
                Set(Decorator.PaddingProperty, new Thickness(8, 0, 8, 0)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right)
            }
        },
        new Style(x => x.OfType<Border>().Class("mud-chip-primary").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                Set(TextBlock.FontSizeProperty, 11.0),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        },
        new Style(x => x.OfType<Button>().Class("mud-ref-badge"))
        {
            Setters =
            {
                Set(TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                Set(TemplatedControl.PaddingProperty, new Thickness(0)),
                Set(Layoutable.MinHeightProperty, 0.0),
                Set(Layoutable.MinWidthProperty, 0.0),
                Set(Layoutable.WidthProperty, 20.0),
                Set(Layoutable.HeightProperty, 20.0),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                Set(TemplatedControl.FontSizeProperty, 11.0),
                Set(TemplatedControl.ForegroundProperty, SolidBrush(0x61000000)),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        },
        new Style(x => x.OfType<Button>().Class("mud-ref-badge").Class("on"))
        {
            Setters = { Set(TemplatedControl.ForegroundProperty, SolidBrush(0xFF594AE2)) }
        },
        new Style(x => x.OfType<Button>().Class("mud-ref-badge").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { Set(ContentPresenter.BackgroundProperty, SolidBrush(0x1F594AE2)) }
        },
        new Style(x => x.OfType<Border>().Class("mud-card").Class("panel-flush"))
        {
            Setters =
            {
                Set(Decorator.PaddingProperty, new Thickness(0, 16, 0, 16)),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("none"))
            }
        },
        new Style(x => x.OfType<Border>().Class("mud-record-head"))
        {
            Setters =
            {
                SetResource(Border.BackgroundProperty, "MudSurfaceBrush"),
                Set(Border.BorderBrushProperty, SolidBrush(0x1F000000)),
                Set(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                Set(Layoutable.MinHeightProperty, 36.0),
                Set(Decorator.PaddingProperty, new Thickness(8, 0, 8, 0))
            }
        },
        new Style(x => x.OfType<TextBlock>().Class("mud-record-head-text"))
        {
            Setters =
            {
                Set(TextBlock.FontSizeProperty, 12.0),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.ForegroundProperty, SolidBrush(0xFF616161)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Set(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)
            }
        },
        new Style(x => x.OfType<Border>().Class("mud-row-head-cell"))
        {
            Setters =
            {
                Set(Layoutable.WidthProperty, 56.0),
                Set(Layoutable.MinHeightProperty, 28.0),
                Set(Decorator.PaddingProperty, new Thickness(6, 4, 6, 4)),
                Set(Border.BackgroundProperty, SolidBrush(0xFFFAFAFA)),
                Set(Border.BorderBrushProperty, SolidBrush(0x0F000000)),
                Set(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 0))
            }
        },
        new Style(x => x.OfType<TextBlock>().Class("mud-row-head-text"))
        {
            Setters =
            {
                Set(TextBlock.FontSizeProperty, 11.0),
                Set(TextBlock.ForegroundProperty, SolidBrush(0x8A000000)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        },
        new Style(x => x.OfType<TextBlock>().Class("mud-row-number"))
        {
            Setters =
            {
                Set(TextBlock.FontSizeProperty, 11.0),
                Set(TextBlock.ForegroundProperty, SolidBrush(0x8A000000)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        },
        new Style(x => x.OfType<Border>().Class("mud-col-head"))
        {
            Setters =
            {
                Set(Layoutable.WidthProperty, 104.0),
                Set(Layoutable.MinHeightProperty, 30.0),
                Set(Decorator.PaddingProperty, new Thickness(6, 4, 6, 4)),
                Set(Border.BorderBrushProperty, SolidBrush(0x0F000000)),
                Set(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 0)),
                Set(Border.BackgroundProperty, SolidBrush(0x00FFFFFF))
            }
        },
        new Style(x => x.OfType<Border>().Class("mud-col-head").Class(":pointerover"))
        {
            Setters = { Set(Border.BackgroundProperty, SolidBrush(0x0A000000)) }
        },
        new Style(x => x.OfType<Border>().Class("mud-col-head").Class("editing"))
        {
            Setters = { SetResource(Border.BackgroundProperty, "MudWarningWashBrush") }
        },
        new Style(x => x.OfType<Border>().Class("mud-record-row"))
        {
            Setters =
            {
                Set(Border.BackgroundProperty, SolidBrush(0x00FFFFFF)),
                Set(Border.BorderBrushProperty, SolidBrush(0x0A000000)),
                Set(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1))
            }
        },
        new Style(x => x.OfType<Border>().Class("mud-record-row").Class(":pointerover"))
        {
            Setters = { Set(Border.BackgroundProperty, SolidBrush(0x0A000000)) }
        },
        new Style(x => x.OfType<Border>().Class("mud-record-row").Class("current"))
        {
            Setters = { SetResource(Border.BackgroundProperty, "MudPrimaryTintBrush") }
        },
        new Style(x => x.OfType<Border>().Class("mud-record-cell"))
        {
            Setters =
            {
                Set(Layoutable.WidthProperty, 104.0),
                Set(Layoutable.MinHeightProperty, 28.0),
                Set(Decorator.PaddingProperty, new Thickness(6, 4, 6, 4)),
                Set(Border.BorderBrushProperty, SolidBrush(0x0A000000)),
                Set(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 0)),
                Set(Border.BackgroundProperty, SolidBrush(0x00FFFFFF))
            }
        },
        new Style(x => x.OfType<TextBlock>().Class("mud-cell-text"))
        {
            Setters =
            {
                Set(TextBlock.FontSizeProperty, 12.0),
                Set(TextBlock.LineHeightProperty, 18.0),
                SetResource(TextBlock.ForegroundProperty, "MudTextBrush"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Set(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)
            }
        }
    ];
}
