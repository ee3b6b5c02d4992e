using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BelreLia.Core.DataSource;
using BelreLia.Core.Integration;
using BelreLia.Models;
using BelreLia.Views;
using Membership;

namespace BelreLia.Tests.Views;

/// <summary>
/// The data card (data panel) and the content editors in the designer, signed in against the
/// stand-in server in this process.
/// </summary>
public class DataPanelTests
{
    private const string Gate = "当前会员等级不可用该功能";

    [Fact]
    public void A_csv_imported_through_the_data_card_says_so_and_an_edited_value_reaches_the_json_view_and_the_label() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        var text = await AddTextAsync(s, "{品名}");
        var panel = await OpenDataCardAsync(s);
        byte[] file = [];
        PlatformFilePicker.PickOverride = _ => Task.FromResult<IReadOnlyList<PickedFile>>([new PickedFile("1", "货品.csv", file.Length, Preloaded: file)]);
        try
        {
            await MenuAsync(s, panel, "导入 CSV…");
            Assert.Equal("CSV 文件里没有可导入的数据。", panel.VariableStatusText.Text);

            file = Encoding.UTF8.GetBytes("品名,单号\n苹果,A1\n香蕉,B2\n");
            await MenuAsync(s, panel, "导入 CSV…");
        }
        finally
        {
            PlatformFilePicker.PickOverride = null;
        }
        Assert.True(panel.VariableStatusText.IsEffectivelyVisible);
        Assert.StartsWith("已导入 货品", panel.VariableStatusText.Text);

        var row = panel.GetVisualDescendants().OfType<Border>().First(b => b.DataContext is VariableItem { Name: "品名" });
        await s.Click(row);
        row.GetVisualDescendants().OfType<TextBox>().Single(b => b.Classes.Contains("mud-src-field-value")).Text = "橙子";
        await s.Click(row.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible));
        await s.Click(panel.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("mud-data-json-btn")));

        Assert.True(panel.JsonEditor.IsEffectivelyVisible);
        Assert.Contains("\"品名\": \"橙子\"", panel.JsonEditor.Text);
        Assert.Equal("橙子", text.DisplayText);
        Assert.Contains(panel.GetVisualDescendants().OfType<TextBlock>(), b => b.DataContext is RecordCellItem { FieldName: "品名" } && b.Text == "橙子");

        // An added record becomes current; a click on the first moves the label and the field rows back to it.
        await s.Click(s.Visible(b => b.Classes.Contains("mud-data-table-btn"), panel)!);
        await s.Click(s.Visible(b => ReferenceEquals(b.Command, s.Vm.AddRecordCommand), panel)!);
        await s.Click(panel.GetVisualDescendants().OfType<Border>().First(b => b.DataContext is RecordRowItem { Index: 0 } && b.Classes.Contains("mud-row-head-cell")));
        Assert.Equal("橙子", text.DisplayText);
        Assert.Contains(panel.GetVisualDescendants().OfType<TextBlock>(), b => b.DataContext is VariableItem { Name: "品名" } && b.Text == "橙子");
    });

    [Fact]
    public void Accepting_a_function_in_the_inline_editor_sets_the_script_and_keeps_the_text_with_undo() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        var text = await AddTextAsync(s, "Price: {name}");
        var element = s.Designer.GetVisualDescendants().OfType<Control>().First(c => c.DataContext == text && c.Name is null && c.IsEffectivelyVisible && c.Bounds.Width > 0);
        var center = element.TranslatePoint(new(element.Bounds.Width / 2, element.Bounds.Height / 2), s.Window)!.Value;

        for (var i = 0; i < 2; i++)
        {
            s.Window.MouseDown(center, MouseButton.Left);
            s.Window.MouseUp(center, MouseButton.Left);
        }
        await s.Settle();
        s.Window.KeyTextInput("upp");
        await s.Settle();
        s.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await s.Settle();
        s.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await s.Settle();

        Assert.Equal("Price: {name}", text.Text);
        Assert.StartsWith("upper(", text.Script);
        s.Vm.UndoCommand.Execute(null);
        Assert.True(string.IsNullOrEmpty(text.Script));
        Assert.Equal("Price: {name}", text.Text);
    });

    [Fact]
    public void At_level_2_a_database_query_of_the_data_card_fills_its_result_table_and_is_saved_as_a_profile_quick_print_lists() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        s.SetLevel(MemberLevels.Professional);
        await s.SignInAsync();
        var panel = await OpenDataCardAsync(s);
        await MenuAsync(s, panel, "数据库查询…");
        var page = panel.DatabasePageBody;
        Assert.True(page.IsEffectivelyVisible);
        s.Vm.DbQueryConnectionString = "Server=db;Database=Goods";
        s.Vm.DbQuerySql = "SELECT code, name FROM goods";

        await s.Click(page.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "查询")));
        await s.Until(() => s.Vm.DbQueryStatus.StartsWith("已生成数据表"));
        await s.Settle();
        Assert.False(panel.DatabaseResults.EmptyHint.IsVisible);
        Assert.Equal("1-1 / 1", panel.DatabaseResults.ResultSummary.Text);

        page.Profiles.ProfileName = "货品库";
        await s.Click(page.Profiles.SaveBtn);
        await s.Until(() => page.Profiles.StatusText.Text == "已保存档案「货品库」。");
        // The chosen profile runs with its saved connection when none is typed.
        s.Vm.DbQueryConnectionString = "";
        await s.Click(page.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "查询")));
        await s.Until(() => s.Vm.DbQueryStatus == "已生成数据表「货品库」。");
        var quickPrint = new QuickPrintDialog();
        quickPrint.Initialize(s.Vm, Guid.NewGuid(), "标签");
        await s.Until(() => quickPrint.ProfileCombo.ItemsSource is IEnumerable<string> items && items.Contains("货品库 · 数据库"));

        // Opened again, the page acts as on its first opening: no profile runs or is overwritten.
        await s.Click(panel.DatabasePageHeader.GetVisualDescendants().OfType<Button>().First());
        await MenuAsync(s, panel, "数据库查询…");
        page = panel.DatabasePageBody;
        await s.Until(() => page.Profiles.ProfileCombo.ItemCount == 1);
        await s.Click(page.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "查询")));
        await s.Until(() => s.Vm.DbQueryStatus == "请先填写数据库连接字符串。");
        page.Profiles.ProfileName = "新档案";
        s.Vm.DbQuerySql = "SELECT code FROM goods";
        await s.Click(page.Profiles.SaveBtn);
        await s.Until(() => page.Profiles.StatusText.Text == "已保存档案「新档案」。");
        var names = page.Profiles.ProfileCombo.Items.Select(o => o!.ToString()).ToList();
        Assert.Equivalent(new[] { "新档案", "货品库" }, names, strict: true);
        page.Profiles.ProfileCombo.SelectedIndex = names.IndexOf("货品库");
        await s.Until(() => s.Vm.DbQuerySql == "SELECT code, name FROM goods");
    });

    [Fact]
    public void At_the_free_level_the_database_page_of_the_data_card_answers_with_the_gates_message() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        var panel = await OpenDataCardAsync(s);
        await MenuAsync(s, panel, "数据库查询…");
        var page = panel.DatabasePageBody;
        s.Vm.DbQueryConnectionString = "Server=db;Database=Goods";

        await s.Until(() => page.Profiles.StatusText.Text?.Contains(Gate) == true);
        await s.Click(page.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "查询")));
        await s.Until(() => s.Vm.DbQueryStatus.Contains(Gate));
    });

    /// <summary>Adds a text from the toolbar and gives it its content through the content box.</summary>
    private static async Task<TextElement> AddTextAsync(DesktopSession s, string content)
    {
        await s.Click(s.Designer.GetVisualDescendants().OfType<Button>()
            .First(b => ReferenceEquals(b.Command, s.Vm.AddTextCommand) && b.IsEffectivelyVisible));
        await s.Click(s.Designer.FindControl<Border>("PaperBorder")!);
        var text = Assert.IsType<TextElement>(Assert.Single(s.Vm.Elements));
        s.Vm.ElementContentEditorText = content;
        await s.Settle();
        return text;
    }

    private static async Task<DataPanelView> OpenDataCardAsync(DesktopSession s)
    {
        await s.Click(s.Designer.FindControl<Button>("QuickDataButton")!);
        return s.Designer.GetVisualDescendants().OfType<DataPanelView>().Single(v => v.IsEffectivelyVisible);
    }

    /// <summary>Picks an entry of the data card's menu.</summary>
    private static async Task MenuAsync(DesktopSession s, DataPanelView panel, string header)
    {
        var menu = panel.GetVisualDescendants().OfType<Border>().First(b => b.ContextMenu is not null).ContextMenu!;
        menu.Items.OfType<MenuItem>().Single(i => Equals(i.Header, header)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await s.Settle();
    }
}
