/*
 * Builds the enterprise dialog's whole visual tree in code and registers its named controls.
 * InitializeComponent first adds the dialog's styles. It then builds the spaces view and the
 * members view as two overlapping children of one Panel, under a root DockPanel that has a status
 * line docked at the bottom. Each control that other code reaches by field is created through
 * Register, which names it and adds it to a private NameScope; that scope is attached to the
 * dialog and completed only after every registration. Many layout differences between wide and
 * narrow widths live in styles keyed on a "compact" class on the root DockPanel, so toggling that
 * one class re-lays the dialog, and buttons are wired to their click handlers as they are built,
 * through WithClick.
 */
using System;
using BelreLia.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using static BelreLia.Abp.Localization.Loc;

namespace BelreLia.Views;

public partial class EnterpriseDialog : UserControl, IOverlayPageEnter
{
    /// <summary>
    /// Resource key looked up dynamically for secondary text colour, both by the eg-label, eg-th
    /// and eg-empty styles and by BindSecondaryForeground; because the lookup is dynamic, those
    /// text blocks follow the resource if it is replaced at run time.
    /// </summary>
    private const string SecondaryTextBrushKey = "MudTextSecondaryBrush";

    /// <summary>
    /// Holds every control passed to Register. InitializeComponent attaches it to the dialog and
    /// completes it, after which Avalonia rejects further registrations, so Register may only be
    /// called while the tree is being built.
    /// </summary>
    private readonly NameScope _nameScope = new();

    /// <summary>
    /// Each field below stays null, despite the null! initializer, until InitializeComponent
    /// assigns it through Register; each also carries the same string as its control Name and as
    /// its NameScope key.
    /// </summary>
    internal DockPanel EgRoot = null!;
    internal TextBlock StatusText = null!;
    /// <summary>
    /// Shares one Panel cell with MembersView, so only their IsVisible values decide which one
    /// shows; this view starts visible.
    /// </summary>
    internal DockPanel SpacesView = null!;
    internal Border CurrentSpaceChip = null!;
    internal TextBlock CurrentSpaceText = null!;
    internal Border CurrentRoleChip = null!;
    internal TextBlock CurrentRoleText = null!;
    internal Border CurrentSeatChip = null!;
    internal TextBlock CurrentSeatText = null!;
    internal TextBlock CurrentSpaceHint = null!;
    internal Border InvitationsCard = null!;
    internal TextBlock InvitationsTitle = null!;
    internal StackPanel InvitationPanel = null!;
    internal TextBlock SpacesTitleText = null!;
    internal TextBlock SpaceEmptyText = null!;
    internal StackPanel SpaceListPanel = null!;
    internal Border CreateEnterpriseCard = null!;
    internal TextBox CreateNameBox = null!;
    internal Button CreateEnterpriseButton = null!;
    /// <summary>
    /// Starts hidden; holds the member header, the invite and sub-user forms and the paged member
    /// table.
    /// </summary>
    internal DockPanel MembersView = null!;
    internal Button InviteButton = null!;
    internal Button SubUserButton = null!;
    internal TextBlock MemberEnterpriseName = null!;
    internal Border MemberRoleChip = null!;
    internal TextBlock MemberRoleText = null!;
    internal Border MemberSeatChip = null!;
    internal TextBlock MemberSeatText = null!;
    internal TextBlock MemberHintText = null!;
    /// <summary>
    /// Hidden at start; the search box, result list, role choice and send and cancel buttons all
    /// live inside it.
    /// </summary>
    internal Border InvitePanel = null!;
    internal TextBox InviteSearchBox = null!;
    internal Button InviteSearchButton = null!;
    internal TextBlock InviteSearchHint = null!;
    internal StackPanel InviteResultPanel = null!;
    internal ComboBox InviteRoleCombo = null!;
    /// <summary>
    /// Hidden at start; contains the four sub-user inputs and their create and cancel buttons.
    /// </summary>
    internal Border SubUserPanel = null!;
    internal TextBox SubUserNameBox = null!;
    internal TextBox SubEmailBox = null!;
    internal TextBox SubPasswordBox = null!;
    internal ComboBox SubRoleCombo = null!;
    internal Button MemberPrevButton = null!;
    internal TextBlock MemberPageText = null!;
    internal Button MemberNextButton = null!;
    internal TextBlock MemberEmptyText = null!;
    internal StackPanel MemberListPanel = null!;

    /// <summary>
    /// Order matters here. Styles are added before any control exists, StatusText and both views
    /// are built before EgRoot takes them as children, and the name scope is attached and completed
    /// last, after every Register call has run. StatusText is docked bottom and listed first, so
    /// the Panel after it, as the DockPanel's last child, fills the remaining space. The root
    /// carries the eg-root class that every compact and wide selector starts from.
    /// </summary>
    private void InitializeComponent()
    {
        AddStyles();

        StatusText = Register(new TextBlock
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF1B7F3B),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
        }, "StatusText");

        SpacesView = Register(BuildSpacesView(), "SpacesView");
        MembersView = Register(BuildMembersView(), "MembersView");

        EgRoot = Register(new DockPanel
        {
            Classes = { "eg-root" },
            Margin = new Thickness(12),
            Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
            Children =
            {
                StatusText,
                new Panel { Children = { SpacesView, MembersView } },
            },
        }, "EgRoot");

        Content = EgRoot;

        NameScope.SetNameScope(this, _nameScope);
        _nameScope.Complete();
    }

    /// <summary>
    /// Adds every style the dialog uses to its own Styles, so they reach only this control and its
    /// descendants. When two styles match the same control and set the same property, Avalonia uses
    /// the one added later. For that reason each compact override is added after its general form,
    /// as with the eg-space-list MaxHeight and the eg-create-box placeholder.
    /// </summary>
    private void AddStyles()
    {
        // Base chip look: a rounded pill with a 1-pixel border, horizontal padding of 10 and an
        // 8-pixel gap to the next chip in its WrapPanel; the colour comes from the eg-chip-kind
        // classes added below.
        Styles.Add(new Style(x => x.OfType<Border>().Class("eg-chip"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.PaddingProperty, new Thickness(10, 2, 10, 2)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Text inside any chip, at any depth, gets 12-point medium weight.
        Styles.Add(new Style(x => x.OfType<Border>().Class("eg-chip").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
            },
        });

        // Each kind is paired with an ARGB colour; a Border carrying eg-chip-kind, for example
        // eg-chip-info, gets that colour for both its border and its text.
        var chipColors = new (string Kind, uint Color)[]
        {
            ("primary", 0xFF594AE2),
            ("warning", 0xFFFF9800),
            ("info", 0xFF2196F3),
            ("success", 0xFF00C853),
            ("danger", 0xFFC62828),
            ("dark", 0xFF424242),
            ("default", 0xFF616161),
        };
        // Two styles per entry, so seven entries add fourteen styles; adding an entry here is
        // enough to make a new eg-chip-kind class take effect.
        foreach (var (kind, color) in chipColors)
        {
            // Declared inside the loop so each selector lambda gets its own class name:
            // eg-chip-primary on the first pass, eg-chip-default on the last.
            var chipClass = "eg-chip-" + kind;
            Styles.Add(new Style(x => x.OfType<Border>().Class(chipClass))
            {
                Setters = { new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(color)) },
            });
            // Colours the chip's text to match the border of the same kind.
            Styles.Add(new Style(x => x.OfType<Border>().Class(chipClass).Descendant().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(color)) },
            });
        }

        // Caption placed above inputs and sections by FieldLabel; its colour is resolved
        // dynamically from SecondaryTextBrushKey.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("eg-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(SecondaryTextBrushKey)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
            },
        });
        // Table header text produced by HeaderCell; long headers are cut with an ellipsis instead
        // of wrapping.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("eg-th"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(SecondaryTextBrushKey)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            },
        });
        // Flat, full-width clickable row. It has a transparent background (alpha 00), only a
        // 1-pixel bottom divider, no padding, no rounded corners and no minimum height, and its
        // content is stretched horizontally so a row can lay its own grid across the whole width.
        Styles.Add(new Style(x => x.OfType<Button>().Class("eg-row"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFE0E0E0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Hover and press feedback go on the ContentPresenter inside the button's template, not on
        // the button, as a translucent black overlay; the pressed alpha (14 hex) is higher than
        // the hover alpha (0A hex), so a press shows darker.
        Styles.Add(new Style(x => x.OfType<Button>().Class("eg-row").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x0A000000)) },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("eg-row").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x14000000)) },
        });
        // Empty-state text such as SpaceEmptyText and MemberEmptyText; it wraps so long messages
        // stay inside the card.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("eg-empty"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(SecondaryTextBrushKey)),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            },
        });

        // In compact layout every Border with eg-thead, which means the column headers of both
        // tables, is hidden.
        Styles.Add(new Style(x => InCompactRoot(x).OfType<Border>().Class("eg-thead"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) },
        });
        // Row classes switch in pairs: eg-row-wide grids show only in wide layout and
        // eg-row-compact grids or stack panels show only in compact layout, so a row that holds
        // both variants shows exactly one of them.
        Styles.Add(new Style(x => InCompactRoot(x).OfType<Grid>().Class("eg-row-wide"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) },
        });
        Styles.Add(new Style(x => InWideRoot(x).OfType<Grid>().Class("eg-row-compact"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) },
        });
        Styles.Add(new Style(x => InWideRoot(x).OfType<StackPanel>().Class("eg-row-compact"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) },
        });
        // In wide layout the header action buttons sit at the right of the header card.
        // DockPanel.Dock is set only by this pair of styles and not on the control, so the
        // header's docking depends on them.
        Styles.Add(new Style(x => InWideRoot(x).OfType<StackPanel>().Class("eg-head-actions"))
        {
            Setters =
            {
                new Setter(DockPanel.DockProperty, Dock.Right),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            },
        });
        // In compact layout the same buttons drop below the enterprise name and chips, aligned
        // left with a 10-pixel gap above.
        Styles.Add(new Style(x => InCompactRoot(x).OfType<StackPanel>().Class("eg-head-actions"))
        {
            Setters =
            {
                new Setter(DockPanel.DockProperty, Dock.Bottom),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 0)),
            },
        });
        // Two-field form rows use a grid with columns *,16,*; in wide layout eg-f-left takes
        // column 0 and eg-f-right takes column 2, so the 16-pixel column becomes the gap.
        Styles.Add(new Style(x => InWideRoot(x).OfType<StackPanel>().Class("eg-f-left"))
        {
            Setters =
            {
                new Setter(Grid.RowProperty, 0),
                new Setter(Grid.ColumnProperty, 0),
            },
        });
        Styles.Add(new Style(x => InWideRoot(x).OfType<StackPanel>().Class("eg-f-right"))
        {
            Setters =
            {
                new Setter(Grid.RowProperty, 0),
                new Setter(Grid.ColumnProperty, 2),
            },
        });
        // In compact layout both fields span all three columns and stack. Left goes in row 0 and
        // right in row 1 with 14 pixels above it, which is why those grids declare two Auto rows
        // even though wide layout uses only the first.
        Styles.Add(new Style(x => InCompactRoot(x).OfType<StackPanel>().Class("eg-f-left"))
        {
            Setters =
            {
                new Setter(Grid.RowProperty, 0),
                new Setter(Grid.ColumnProperty, 0),
                new Setter(Grid.ColumnSpanProperty, 3),
            },
        });
        Styles.Add(new Style(x => InCompactRoot(x).OfType<StackPanel>().Class("eg-f-right"))
        {
            Setters =
            {
                new Setter(Grid.RowProperty, 1),
                new Setter(Grid.ColumnProperty, 0),
                new Setter(Grid.ColumnSpanProperty, 3),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 14, 0, 0)),
            },
        });
        // Wide layout draws each space row as a table line with only a bottom divider.
        Styles.Add(new Style(x => InWideRoot(x).OfType<Border>().Class("eg-space-row"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFE0E0E0)),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
            },
        });
        // Compact layout turns each space row into a separate rounded card with a full border and
        // 10 pixels below it.
        Styles.Add(new Style(x => InCompactRoot(x).OfType<Border>().Class("eg-space-row"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFE0E0E0)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10)),
            },
        });
        // The spaces list scrolls once its content passes 320 pixels; the next style lifts that
        // cap in compact layout by setting infinity.
        Styles.Add(new Style(x => x.OfType<ScrollViewer>().Class("eg-space-list"))
        {
            Setters = { new Setter(Layoutable.MaxHeightProperty, 320d) },
        });
        Styles.Add(new Style(x => InCompactRoot(x).OfType<ScrollViewer>().Class("eg-space-list"))
        {
            Setters = { new Setter(Layoutable.MaxHeightProperty, double.PositiveInfinity) },
        });
        // Places the create button in column 1, the Auto column of the create-enterprise grid, 10
        // pixels right of the name box, which stays in column 0 by default.
        Styles.Add(new Style(x => x.OfType<Button>().Class("eg-create-btn"))
        {
            Setters =
            {
                new Setter(Grid.RowProperty, 0),
                new Setter(Grid.ColumnProperty, 1),
                new Setter(Layoutable.MarginProperty, new Thickness(10, 0, 0, 0)),
            },
        });
        // The placeholder comes from a style and not from the TextBox itself so that compact
        // layout can swap it for the Ent:EnterpriseNameExample text; T runs when the style is
        // created, so each setter holds the string returned at that moment.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("eg-create-box"))
        {
            Setters = { new Setter(TextBox.PlaceholderTextProperty, T("Ent:EnterpriseNamePlaceholder")) },
        });
        Styles.Add(new Style(x => InCompactRoot(x).OfType<TextBox>().Class("eg-create-box"))
        {
            Setters = { new Setter(TextBox.PlaceholderTextProperty, T("Ent:EnterpriseNameExample")) },
        });
    }

    /// <summary>
    /// Starts a selector at a DockPanel carrying both eg-root and compact, then continues to any
    /// descendant; the incoming selector is the start of the chain the style passes in and may be
    /// null.
    /// </summary>
    private static Selector InCompactRoot(Selector? selector) =>
        selector.OfType<DockPanel>().Class("eg-root").Class("compact").Descendant();

    /// <summary>
    /// Counterpart of InCompactRoot for a root without the compact class; since every wide style is
    /// guarded this way, a wide style and a compact style never both match the same control.
    /// </summary>
    private static Selector InWideRoot(Selector? selector) =>
        selector.OfType<DockPanel>().Class("eg-root").Not(x => x.Class("compact")).Descendant();

    /// <summary>
    /// Builds the spaces view as four cards that place themselves in grid rows 0 to 3 through their
    /// own Grid.Row values. Named controls are registered as they are created, so their fields are
    /// set before they enter the tree.
    /// </summary>
    private DockPanel BuildSpacesView()
    {
        // Starts as the personal-space label inside a chip that always keeps the primary colour.
        CurrentSpaceText = Register(new TextBlock { Text = T("Ent:PersonalSpace") }, "CurrentSpaceText");
        CurrentSpaceChip = Register(new Border
        {
            Classes = { "eg-chip", "eg-chip-primary" },
            Child = CurrentSpaceText,
        }, "CurrentSpaceChip");

        // The role and seat chips start hidden with empty text, so only the space chip shows until
        // their text and IsVisible are set.
        CurrentRoleText = Register(new TextBlock { Text = "" }, "CurrentRoleText");
        CurrentRoleChip = Register(new Border
        {
            Classes = { "eg-chip", "eg-chip-info" },
            IsVisible = false,
            Child = CurrentRoleText,
        }, "CurrentRoleChip");

        CurrentSeatText = Register(new TextBlock { Text = "" }, "CurrentSeatText");
        CurrentSeatChip = Register(new Border
        {
            Classes = { "eg-chip", "eg-chip-default" },
            IsVisible = false,
            Child = CurrentSeatText,
        }, "CurrentSeatChip");

        // Starts with the personal-space hint text.
        CurrentSpaceHint = Register(new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Text = T("Ent:PersonalSpaceHint"),
        }, "CurrentSpaceHint");
        // Colour is bound to SecondaryTextBrushKey directly because this block has no eg- class
        // that would set it.
        BindSecondaryForeground(CurrentSpaceHint);

        // Kept only in a local and not registered, so it can be reached through the tree but not
        // by name.
        var currentSpaceCard = new Border
        {
            [Grid.RowProperty] = 0,
            Classes = { "mud-card" },
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 12),
            Child = new StackPanel
            {
                Children =
                {
                    FieldLabel("Ent:CurrentSpace"),
                    new WrapPanel { Children = { CurrentSpaceChip, CurrentRoleChip, CurrentSeatChip } },
                    CurrentSpaceHint,
                },
            },
        };

        // Title of the invitations card; it uses a fixed colour instead of the secondary resource.
        InvitationsTitle = Register(new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF424242),
            Margin = new Thickness(0, 0, 0, 10),
            Text = T("Ent:ReceivedInvitations"),
        }, "InvitationsTitle");
        InvitationPanel = Register(new StackPanel(), "InvitationPanel");
        // Hidden at start; in its Auto grid row it measures to no height while hidden, so the
        // spaces card moves up.
        InvitationsCard = Register(new Border
        {
            [Grid.RowProperty] = 1,
            Classes = { "mud-card" },
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 12),
            IsVisible = false,
            Child = new StackPanel { Children = { InvitationsTitle, InvitationPanel } },
        }, "InvitationsCard");

        // Docked top inside the spaces card, above the column headers.
        SpacesTitleText = Register(new TextBlock
        {
            [DockPanel.DockProperty] = Dock.Top,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF424242),
            Margin = new Thickness(0, 0, 0, 10),
            VerticalAlignment = VerticalAlignment.Center,
            Text = T("Ent:SwitchableSpaces"),
        }, "SpacesTitleText");

        // Starts hidden; it sits above SpaceListPanel in the same StackPanel inside the scroll
        // area.
        SpaceEmptyText = Register(new TextBlock
        {
            Classes = { "eg-empty" },
            Margin = new Thickness(16, 8, 16, 8),
            IsVisible = false,
            Text = T("Ent:NoEnterpriseHint"),
        }, "SpaceEmptyText");
        SpaceListPanel = Register(new StackPanel(), "SpaceListPanel");

        // The header columns are *,120,110,96,168. The four fixed columns take 494 pixels and the
        // first takes the rest, so at a 900-pixel width the Space column gets 406. The
        // ScrollViewer is the DockPanel's last child and fills what the title and header leave;
        // with horizontal scrolling disabled, its content is measured to the card's width.
        var spacesCard = new Border
        {
            [Grid.RowProperty] = 2,
            Classes = { "mud-card" },
            Child = new DockPanel
            {
                Children =
                {
                    SpacesTitleText,
                    new Border
                    {
                        [DockPanel.DockProperty] = Dock.Top,
                        Classes = { "mud-table-head", "eg-thead" },
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,120,110,96,168"),
                            Children =
                            {
                                HeaderCell(0, "Ent:Space"),
                                HeaderCell(1, "Ent:MyRole"),
                                HeaderCell(2, "Ent:Seat"),
                                HeaderCell(3, "Ent:Pending"),
                                HeaderCell(4, "Prop2:Actions"),
                            },
                        },
                    },
                    new ScrollViewer
                    {
                        Classes = { "eg-space-list" },
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = new StackPanel { Children = { SpaceEmptyText, SpaceListPanel } },
                    },
                },
            },
        };

        // Carries eg-create-box so its placeholder comes from the wide and compact styles instead
        // of being set here.
        CreateNameBox = Register(new TextBox
        {
            Classes = { "mud-input-outlined", "eg-create-box" },
        }, "CreateNameBox");
        // Its grid placement comes from the eg-create-btn style; clicks go to
        // OnCreateEnterpriseClick.
        CreateEnterpriseButton = Register(WithClick(new Button
        {
            Content = T("Ent:CreateEnterprise"),
            Classes = { "mud-btn-filled", "eg-create-btn" },
        }, OnCreateEnterpriseClick), "CreateEnterpriseButton");

        // Local only and not registered; its colour is bound to the secondary brush key.
        var creatorHint = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = T("Ent:CreatorHint"),
        };
        BindSecondaryForeground(creatorHint);

        // Row 3 of the outer grid, below the scrolling spaces card, separated from it by the
        // 12-pixel top margin.
        CreateEnterpriseCard = Register(new Border
        {
            [Grid.RowProperty] = 3,
            Classes = { "mud-card" },
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 12, 0, 0),
            Child = new StackPanel
            {
                Children =
                {
                    FieldLabel("Ent:CreateEnterprise"),
                    new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto"),
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children = { CreateNameBox, CreateEnterpriseButton },
                    },
                    creatorHint,
                },
            },
        }, "CreateEnterpriseCard");

        // The grid is the DockPanel's last and only child, so it fills the whole view.
        return new DockPanel
        {
            Children =
            {
                new Grid
                {
                    // With rows Auto,Auto,*,Auto, only the spaces card in row 2 stretches, so
                    // extra height goes to the list while the current-space, invitations and
                    // create cards keep their natural size.
                    RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                    Children = { currentSpaceCard, InvitationsCard, spacesCard, CreateEnterpriseCard },
                },
            },
        };
    }

    /// <summary>
    /// Builds the members view, which starts hidden. The header card, the invite form, the sub-user
    /// form and the member table card are docked top in that order inside one DockPanel, and the
    /// last child, the table card, fills the remaining height.
    /// </summary>
    private DockPanel BuildMembersView()
    {
        // Both toggle buttons are registered so their fields exist; here each one only gets its
        // click handler wired.
        InviteButton = Register(WithClick(new Button
        {
            Content = T("Ent:InviteMembers"),
            Classes = { "mud-btn-filled" },
        }, OnToggleInviteClick), "InviteButton");
        SubUserButton = Register(WithClick(new Button
        {
            Content = T("Ent:NewSubUser"),
            Classes = { "mud-btn-outlined" },
        }, OnToggleSubUserClick), "SubUserButton");

        // Starts with the generic enterprise label; its chip, built inline in the header, is not
        // registered, so only the text is reachable by field.
        MemberEnterpriseName = Register(new TextBlock { Text = T("Ent:Enterprise") }, "MemberEnterpriseName");
        MemberRoleText = Register(new TextBlock { Text = "" }, "MemberRoleText");
        // Unlike CurrentRoleChip and CurrentSeatChip, the member role and seat chips start visible
        // with empty text.
        MemberRoleChip = Register(new Border
        {
            Classes = { "eg-chip", "eg-chip-info" },
            Child = MemberRoleText,
        }, "MemberRoleChip");
        MemberSeatText = Register(new TextBlock { Text = "" }, "MemberSeatText");
        MemberSeatChip = Register(new Border
        {
            Classes = { "eg-chip", "eg-chip-default" },
            Child = MemberSeatText,
        }, "MemberSeatChip");

        // Starts hidden with no text; its colour is bound directly because no class provides one.
        MemberHintText = Register(new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            IsVisible = false,
        }, "MemberHintText");
        BindSecondaryForeground(MemberHintText);

        // The action StackPanel comes first in this DockPanel and the name-and-chips block comes
        // last, so the block fills whatever space the docked actions leave.
        var headerCard = new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Classes = { "mud-card" },
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 12),
            Child = new DockPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // No Dock value is set on this panel; the eg-head-actions styles decide
                        // whether it docks right (wide) or at the bottom (compact).
                        Classes = { "eg-head-actions" },
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            InviteButton,
                            SubUserButton,
                            WithClick(new Button { Content = T("Ent:Refresh"), Classes = { "mud-btn-outlined" } }, OnRefreshMembersClick),
                            WithClick(new Button { Content = T("Ent:Back"), Classes = { "mud-btn-text" } }, OnBackToSpacesClick),
                        },
                    },
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new WrapPanel
                            {
                                Children =
                                {
                                    new Border
                                    {
                                        Classes = { "eg-chip", "eg-chip-primary" },
                                        Child = MemberEnterpriseName,
                                    },
                                    MemberRoleChip,
                                    MemberSeatChip,
                                },
                            },
                            MemberHintText,
                        },
                    },
                },
            },
        };

        // The search box and button sit in columns 0 and 2 of a *,12,Auto grid, so the box takes
        // all the width except the button and a 12-pixel gap.
        InviteSearchBox = Register(new TextBox
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "mud-input-outlined" },
            PlaceholderText = T("Ent:InviteSearchPlaceholder"),
        }, "InviteSearchBox");
        // Column 2 of the search grid; clicks go to OnSearchUserClick.
        InviteSearchButton = Register(WithClick(new Button
        {
            [Grid.ColumnProperty] = 2,
            Content = T("Ent:Search"),
            Classes = { "mud-btn-outlined" },
        }, OnSearchUserClick), "InviteSearchButton");
        // Starts with no text, directly under the search row; its colour is bound to the secondary
        // brush key.
        InviteSearchHint = Register(new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        }, "InviteSearchHint");
        BindSecondaryForeground(InviteSearchHint);
        InviteResultPanel = Register(new StackPanel { Margin = new Thickness(0, 8, 0, 0) }, "InviteResultPanel");
        // No items are set here; the combo starts empty and stretches across its form column.
        InviteRoleCombo = Register(new ComboBox
        {
            Classes = { "mud-input-outlined" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "InviteRoleCombo");

        // Hidden at start and docked top under the header card; while hidden it takes no space, so
        // the table card moves up.
        InvitePanel = Register(new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Classes = { "mud-card" },
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 12),
            IsVisible = false,
            Child = new StackPanel
            {
                Children =
                {
                    FieldLabel("Ent:InviteUserHint"),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,12,Auto"),
                        Children = { InviteSearchBox, InviteSearchButton },
                    },
                    InviteSearchHint,
                    InviteResultPanel,
                    new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,Auto"),
                        ColumnDefinitions = new ColumnDefinitions("*,16,*"),
                        Margin = new Thickness(0, 12, 0, 0),
                        Children =
                        {
                            new StackPanel
                            {
                                // eg-f-left and eg-f-right put the role choice and the send and
                                // cancel buttons side by side in wide layout and stacked in
                                // compact layout; the right block is bottom-aligned so that, side
                                // by side, the buttons line up with the combo rather than its
                                // label.
                                Classes = { "eg-f-left" },
                                Children = { FieldLabel("Ent:AssignRole"), InviteRoleCombo },
                            },
                            new StackPanel
                            {
                                Classes = { "eg-f-right" },
                                VerticalAlignment = VerticalAlignment.Bottom,
                                Children =
                                {
                                    new WrapPanel
                                    {
                                        Children =
                                        {
                                            WithClick(new Button
                                            {
                                                Content = T("Ent:SendInvite"),
                                                Classes = { "mud-btn-filled" },
                                                Margin = new Thickness(0, 0, 10, 0),
                                            }, OnSendInviteClick),
                                            WithClick(new Button
                                            {
                                                Content = T("Ext:CancelButton"),
                                                Classes = { "mud-btn-text" },
                                            }, OnCancelInviteClick),
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
            },
        }, "InvitePanel");

        // Plain text boxes with only the outlined class; they are registered so the sub-user
        // values can be read by field or by name.
        SubUserNameBox = Register(new TextBox { Classes = { "mud-input-outlined" } }, "SubUserNameBox");
        SubEmailBox = Register(new TextBox { Classes = { "mud-input-outlined" } }, "SubEmailBox");
        SubPasswordBox = Register(new TextBox { Classes = { "mud-input-outlined" } }, "SubPasswordBox");
        SubRoleCombo = Register(new ComboBox
        {
            Classes = { "mud-input-outlined" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "SubRoleCombo");

        // Same card shape and docking as InvitePanel and also hidden at start; both of its field
        // grids use eg-f-left and eg-f-right, so each pair of fields sits side by side in wide
        // layout and one above the other in compact layout.
        SubUserPanel = Register(new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Classes = { "mud-card" },
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 12),
            IsVisible = false,
            Child = new StackPanel
            {
                Children =
                {
                    FieldLabel("Ent:NewSubUserHint"),
                    new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,Auto"),
                        ColumnDefinitions = new ColumnDefinitions("*,16,*"),
                        Children =
                        {
                            new StackPanel
                            {
                                Classes = { "eg-f-left" },
                                Children = { FieldLabel("Ent:Username"), SubUserNameBox },
                            },
                            new StackPanel
                            {
                                Classes = { "eg-f-right" },
                                Children = { FieldLabel("Ent:EmailOptional"), SubEmailBox },
                            },
                        },
                    },
                    new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,Auto"),
                        ColumnDefinitions = new ColumnDefinitions("*,16,*"),
                        Margin = new Thickness(0, 14, 0, 0),
                        Children =
                        {
                            new StackPanel
                            {
                                Classes = { "eg-f-left" },
                                Children = { FieldLabel("Ent:InitialPassword"), SubPasswordBox },
                            },
                            new StackPanel
                            {
                                Classes = { "eg-f-right" },
                                Children = { FieldLabel("Ent:Role"), SubRoleCombo },
                            },
                        },
                    },
                    new WrapPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 14, 0, 0),
                        Children =
                        {
                            WithClick(new Button
                            {
                                Content = T("Ent:Create"),
                                Classes = { "mud-btn-filled" },
                                Margin = new Thickness(0, 0, 10, 0),
                            }, OnCreateSubUserClick),
                            WithClick(new Button
                            {
                                Content = T("Ext:CancelButton"),
                                Classes = { "mud-btn-text" },
                            }, OnCancelSubUserClick),
                        },
                    },
                },
            },
        }, "SubUserPanel");

        // Pager layout: the previous and next buttons take the Auto columns 0 and 2, and the page
        // text is centred in the * column between them.
        MemberPrevButton = Register(WithClick(new Button
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "mud-btn-text" },
            Content = T("Ent:PrevPage"),
        }, OnMemberPrevClick), "MemberPrevButton");
        // No text at start; its colour is bound to the secondary brush key.
        MemberPageText = Register(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        }, "MemberPageText");
        BindSecondaryForeground(MemberPageText);
        MemberNextButton = Register(WithClick(new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "mud-btn-text" },
            Content = T("Ent:NextPage"),
        }, OnMemberNextClick), "MemberNextButton");

        // Starts hidden above MemberListPanel in the same StackPanel, matching SpaceEmptyText in
        // the spaces view.
        MemberEmptyText = Register(new TextBlock
        {
            Classes = { "eg-empty" },
            Margin = new Thickness(16, 8, 16, 8),
            IsVisible = false,
            Text = T("Ent:NoMembers"),
        }, "MemberEmptyText");
        MemberListPanel = Register(new StackPanel(), "MemberListPanel");

        // The header columns are 1.2*,*,130,96,300. The fixed columns take 526 pixels and the rest
        // is split 1.2 to 1, so with 440 pixels left the Member column gets 240 and the Email
        // column 200.
        var membersCard = new Border
        {
            Classes = { "mud-card" },
            Child = new DockPanel
            {
                Children =
                {
                    new Border
                    {
                        // The header is docked top and the pager bottom before the ScrollViewer is
                        // added, so the ScrollViewer, as last child, fills the height between
                        // them; anywhere else in the list it would dock left by default instead of
                        // filling.
                        [DockPanel.DockProperty] = Dock.Top,
                        Classes = { "mud-table-head", "eg-thead" },
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("1.2*,*,130,96,300"),
                            Children =
                            {
                                HeaderCell(0, "Ent:Member"),
                                HeaderCell(1, "Ent:Email"),
                                HeaderCell(2, "Ent:Role"),
                                HeaderCell(3, "Ent:Status"),
                                HeaderCell(4, "Prop2:Actions"),
                            },
                        },
                    },
                    new Grid
                    {
                        [DockPanel.DockProperty] = Dock.Bottom,
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        Margin = new Thickness(0, 12, 0, 0),
                        Children = { MemberPrevButton, MemberPageText, MemberNextButton },
                    },
                    new ScrollViewer
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = new StackPanel { Children = { MemberEmptyText, MemberListPanel } },
                    },
                },
            },
        };

        // Hidden at start, so the spaces view is what shows in the shared Panel once
        // InitializeComponent finishes.
        return new DockPanel
        {
            IsVisible = false,
            Children = { headerCard, InvitePanel, SubUserPanel, membersCard },
        };
    }

    /// <summary>
    /// Sets the control's Name, records the control in _nameScope under the same string and returns
    /// it, so the assignment to a field fits in one expression. Avalonia's NameScope throws if a
    /// name is registered for a second, different control, and it throws on any registration once
    /// the scope is completed.
    /// </summary>
    private TControl Register<TControl>(TControl control, string name) where TControl : Control
    {
        control.Name = name;
        _nameScope.Register(name, control);
        return control;
    }

    /// <summary>
    /// Builds an unregistered caption styled by eg-label, whose text is what T returns for the key
    /// when the label is built.
    /// </summary>
    private TextBlock FieldLabel(string key) => new TextBlock
    {
        Classes = { "eg-label" },
        Text = T(key),
    };

    /// <summary>
    /// Header text for one table column; column is the Grid column index, 0 to 4 in both tables,
    /// and the 16-pixel side margins keep the text off the column edges.
    /// </summary>
    private TextBlock HeaderCell(int column, string key) => new TextBlock
    {
        [Grid.ColumnProperty] = column,
        Classes = { "eg-th" },
        Text = T(key),
        Margin = new Thickness(16, 0, 16, 0),
    };

    /// <summary>
    /// Binds rather than assigns, so the foreground is resolved from SecondaryTextBrushKey in the
    /// resources the text block can see and follows that resource when it changes.
    /// </summary>
    private static void BindSecondaryForeground(TextBlock textBlock)
    {
        textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(SecondaryTextBrushKey));
    }

    /// <summary>
    /// Subscribes the handler and returns the same button, so buttons can be created and wired
    /// inside object and collection initializers; nothing here removes the subscription.
    /// </summary>
    private static Button WithClick(Button button, EventHandler<RoutedEventArgs> handler)
    {
        button.Click += handler;
        return button;
    }
}
