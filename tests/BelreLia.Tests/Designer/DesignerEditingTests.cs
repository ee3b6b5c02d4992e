using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelreLia.Controls;
using BelreLia.Core.Integration;
using BelreLia.Models;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BelreLia.Tests.Designer;

/// <summary>
/// Designer editing in the desktop program, signed in against the stand-in server: page tabs of a
/// new label, the properties pane, the align menu, undo per label and element names on save.
/// </summary>
public class DesignerEditingTests
{
    [Fact]
    public void A_new_label_shows_its_page_tabs_where_a_page_is_added_and_switched() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        await NewLabel(s);
        var tabs = s.Designer.FindControl<ItemsControl>("SheetTabsItems")!;
        Assert.Same(s.Vm.ActiveTemplate, Assert.Single(tabs.Items));

        // The "+" beside the tabs asks for the new page's size, then adds it.
        await s.Click(((Grid)tabs.Parent!.Parent!).Children.OfType<Button>().First());
        await ConfirmPageSetup(s);
        Assert.Equal(2, tabs.ItemCount);
        Assert.Same(tabs.Items[1], s.Vm.ActiveTemplate);

        await s.Click(tabs.ContainerFromIndex(0)!.GetVisualDescendants().OfType<Border>().First());
        Assert.Same(tabs.Items[0], s.Vm.ActiveTemplate);

        // A double tap on the second page's name opens its name box; another page's name gets a suffix.
        var second = (PageTemplate)tabs.Items[1]!;
        await ClickAt(s, tabs.ContainerFromIndex(1)!.GetVisualDescendants().OfType<TextBlock>().First(), 0.5, 0.5, clickCount: 2);
        var box = tabs.ContainerFromIndex(1)!.GetVisualDescendants().OfType<TextBox>().Single();
        await s.Until(() => box.IsFocused);
        var taken = ((PageTemplate)tabs.Items[0]!).Name;
        box.Text = taken;
        s.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.Equal(taken + " (2)", second.Name);
    });

    [Fact]
    public void The_properties_pane_opens_for_a_selected_barcode_whose_type_it_changes() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        // The narrow layout of the desktop; the header's close button folds the pane.
        s.Window.Width = 1000;
        await s.Settle();
        Assert.False(s.Vm.IsWideLayout);
        await s.Click(s.Designer.GetVisualDescendants().OfType<Button>()
            .First(b => ReferenceEquals(b.Command, s.Vm.TogglePropertiesPageCommand)));
        await s.Until(() => !s.Vm.IsPropertiesOpen);

        await s.Click(CommandButton(s, s.Vm.AddBarcodeCommand));
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);
        var barcode = Assert.IsType<BarcodeElement>(Assert.Single(s.Vm.Elements));
        await s.Until(() => s.Vm.IsPropertiesOpen && s.Vm.PropertiesWidth == s.Vm.PropertiesExpandedWidth);

        var type = s.Designer.FindControl<ExpansionPanel>("PanelBarcode")!.GetLogicalDescendants().OfType<ComboBox>().Single();
        Assert.True(type.IsEffectivelyVisible);
        type.SelectedItem = s.Vm.BarcodeSymbologies.First(x => x != barcode.Symbology);
        Assert.Equal(type.SelectedItem, barcode.Symbology);

        // The pane's content box sets the value, on the canvas at once, as one undo step.
        var content = ((Panel)s.Designer.FindControl<ExpansionPanel>("PanelBarcode")!.Parent!).Children.OfType<TextBox>().Single(t => t.AcceptsReturn);
        content.Focus();
        content.Text = "ABC123";
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);
        Assert.Equal(("ABC123", "ABC123", null), (barcode.Value, barcode.DisplayValue, barcode.Script));
        s.Vm.UndoCommand.Execute(null);
        Assert.Equal("1234567890", barcode.DisplayValue);
    });

    [Fact]
    public void The_align_menu_lines_up_the_selected_elements_and_a_z_order_step_keeps_the_selection() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        var paper = s.Designer.FindControl<Border>("PaperBorder")!;
        foreach (var (x, y) in new[] { (0.2, 0.2), (0.5, 0.5), (0.7, 0.8) })
        {
            await s.Click(CommandButton(s, s.Vm.AddTextCommand));
            await ClickAt(s, paper, x, y);
        }
        Assert.Equal(3, s.Vm.Elements.Select(e => e.X).Distinct().Count());
        var items = s.Designer.FindControl<ItemsControl>("ElementItems")!;
        for (var i = 0; i < 3; i++)
            await ClickAt(s, items.ContainerFromIndex(i)!, 0.5, 0.5, i == 0 ? RawInputModifiers.None : RawInputModifiers.Control);
        Assert.Equal(3, s.Vm.SelectedElements.Count);

        await s.Click(s.Designer.FindControl<Button>("FmtLayoutButton")!);
        await s.Click(CommandButton(s, s.Vm.AlignLeftCommand, s.Window));
        Assert.Single(s.Vm.Elements.Select(e => e.X).Distinct());
        var first = s.Vm.SelectedElements[0];
        await s.Click(s.Designer.FindControl<Button>("FmtLayoutButton")!);
        await s.Click(CommandButton(s, s.Vm.MakeSameSizeCommand, s.Window));
        Assert.All(s.Vm.Elements, e => Assert.Equal((first.Width, first.Height), (e.Width, e.Height)));

        // A z-order step from the same menu keeps the selection.
        var bottom = s.Vm.Elements[2];
        await ClickAt(s, items.ContainerFromIndex(2)!, 0.5, 0.5);
        await s.Click(s.Designer.FindControl<Button>("FmtLayoutButton")!);
        await s.Click(CommandButton(s, s.Vm.BringToFrontCommand, s.Window));
        await s.Settle();
        Assert.Same(bottom, s.Vm.Elements[0]);
        Assert.Same(bottom, Assert.Single(s.Vm.SelectedElements));
    });

    [Fact]
    public void Undo_in_a_new_label_does_not_bring_back_the_last_label_s_element() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        await s.Click(CommandButton(s, s.Vm.AddTextCommand));
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);
        // Undoing the add leaves nothing selected.
        await s.Click(IconButton(s, MaterialIconKind.Undo));
        Assert.Empty(s.Vm.Elements);
        Assert.Empty(s.Vm.SelectedElements);
        await s.Click(IconButton(s, MaterialIconKind.Redo));
        await ClickAt(s, s.Designer.FindControl<ItemsControl>("ElementItems")!.ContainerFromIndex(0)!, 0.5, 0.5);
        await s.Click(CommandButton(s, s.Vm.DeleteCommand));
        Assert.Empty(s.Vm.Elements);

        // The new label's own step (its page setup) is undone; nothing of the last label comes back.
        await NewLabel(s);
        for (var i = 0; i < 2; i++) await s.Click(IconButton(s, MaterialIconKind.Undo));
        Assert.Empty(s.Vm.Elements);
    });

    [Fact]
    public void An_element_name_given_in_the_element_list_and_a_barcode_s_width_survive_save_and_reopen() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        await s.Click(CommandButton(s, s.Vm.AddTextCommand));
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);

        // A double click on the row's name in the element list opens the name box.
        await s.Click(s.Designer.FindControl<Button>("StatusElementListButton")!);
        var list = s.Designer.FindControl<ListBox>("ElementList")!;
        var name = list.ContainerFromIndex(0)!.GetVisualDescendants().OfType<Panel>().First(p => p.Background is not null);
        await ClickAt(s, name, 0.5, 0.5, clickCount: 2);
        var box = Assert.Single(name.GetVisualDescendants().OfType<TextBox>(), t => t.IsEffectivelyVisible);
        await s.Until(() => box.IsFocused);
        box.Text = "品名";
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);
        Assert.Equal("品名", s.Vm.Elements[0].Name);
        // A placed barcode has the width it is reopened with.
        await s.Click(CommandButton(s, s.Vm.AddBarcodeCommand));
        await ClickAt(s, s.Designer.FindControl<Border>("PaperBorder")!, 0.5, 0.8);
        var width = s.Vm.SelectedElement!.Width;

        await s.Click(IconButton(s, MaterialIconKind.ContentSaveOutline));
        await s.Until(() => s.Vm.CloudLabelId is not null);
        var saved = await LabelLibraryIntegration.Labels!.GetWithContentAsync(s.Vm.CloudLabelId!.Value);
        await NewLabel(s);
        s.Designer.LoadCloudLabel(saved);
        Assert.Equal("品名", Assert.Single(s.Vm.Elements.OfType<TextElement>()).Name);
        Assert.Equal(width, Assert.Single(s.Vm.Elements.OfType<BarcodeElement>()).Width, 2);
    });

    private static async Task NewLabel(DesktopSession s)
    {
        await s.Click(IconButton(s, MaterialIconKind.FilePlusOutline));
        await ConfirmPageSetup(s);
    }

    private static async Task ConfirmPageSetup(DesktopSession s)
    {
        await s.Settle();
        var dialog = s.Window.GetVisualDescendants().OfType<PageSetupControl>().Single();
        await s.Click(dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "OkBtn"));
        await s.Settle();
    }

    private static Button IconButton(DesktopSession s, MaterialIconKind kind) =>
        s.Designer.GetVisualDescendants().OfType<Button>()
            .First(b => b.IsEffectivelyVisible && b.Content is MaterialIcon icon && icon.Kind == kind);

    private static Button CommandButton(DesktopSession s, System.Windows.Input.ICommand command, Visual? root = null) =>
        (root ?? s.Designer).GetVisualDescendants().OfType<Button>()
            .First(b => ReferenceEquals(b.Command, command) && b.IsEffectivelyVisible);

    private static async Task ClickAt(DesktopSession s, Control target, double fx, double fy,
        RawInputModifiers modifiers = RawInputModifiers.None, int clickCount = 1)
    {
        await s.Settle();
        var p = target.TranslatePoint(new Point(target.Bounds.Width * fx, target.Bounds.Height * fy), s.Window)!.Value;
        for (var i = 0; i < clickCount; i++)
        {
            s.Window.MouseDown(p, MouseButton.Left, modifiers);
            s.Window.MouseUp(p, MouseButton.Left, modifiers);
        }
        Dispatcher.UIThread.RunJobs();
    }
}
