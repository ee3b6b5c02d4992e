using BelreLia.Core.Persistence;
using BelreLia.Models;
using BelreLia.ViewModels;

namespace BelreLia.Tests.Designer;

/// <summary>
/// The designer's jobs as a user drives them through MainViewModel's commands, in the desktop
/// program signed in against the stand-in server.
/// </summary>
public class DesignerJobTests
{
    [Fact]
    public void A_user_designs_binds_and_saves_a_label() => Ui.RunAsync(async () =>
    {
        await using var s = await DesktopSession.StartAsync();
        await s.SignInAsync();
        var vm = s.Vm;
        vm.NewDocumentCommand.Execute(null);
        Assert.NotNull(vm.ActiveTemplate);
        Assert.Empty(vm.Elements);

        // Add a text and a barcode: pick the tool, click the canvas.
        vm.AddTextCommand.Execute(null);
        var text = Assert.IsType<TextElement>(vm.PlaceAt(100, 40));
        vm.AddBarcodeCommand.Execute(null);
        var barcode = Assert.IsType<BarcodeElement>(vm.PlaceAt(200, 150));
        Assert.Equal(2, vm.Elements.Count);

        // Move the text, then undo and redo the move.
        // The properties pane writes the place back through its millimetre boxes, so places agree to six digits.
        var (x0, y0) = (text.X, text.Y);
        vm.SelectElement(text);
        vm.Nudge(10, 5);
        Assert.Equal(x0 + 10, text.X, 6);
        Assert.Equal(y0 + 5, text.Y, 6);
        vm.UndoCommand.Execute(null);
        Assert.Equal(x0, text.X, 6);
        Assert.Equal(y0, text.Y, 6);
        vm.RedoCommand.Execute(null);
        Assert.Equal(x0 + 10, text.X, 6);

        // Align both to the left edge of the leftmost.
        vm.SelectElement(text);
        vm.SelectElement(barcode, isAdditive: true);
        vm.AlignLeftCommand.Execute(null);
        Assert.Equal(Math.Min(x0 + 10, 200 - barcode.Width / 2), text.X, 6);
        Assert.Equal(text.X, barcode.X);

        // Bind {品名} to a data source with two records and step to the second. Imported data goes
        // to the preview as print data when that switch is on; otherwise the card keeps one sample.
        vm.BindFetchedDataToPreview = true;
        vm.ImportVariables("货品", Core.DataSource.DataSourceType.CsvFile, ["品名"],
            [new() { ["品名"] = "苹果" }, new() { ["品名"] = "香蕉" }]);
        text.Text = "{品名}";
        vm.RefreshBindings();
        Assert.Equal("苹果", text.DisplayText);
        vm.NextRecordCommand.Execute(null);
        Assert.Equal("香蕉", text.DisplayText);

        // Save to JSON and load it into a new view model of this session.
        var json = DocumentStore.ToJson(vm.CaptureDocumentFile());
        var reopened = new MainViewModel();
        reopened.ApplyDocumentFile(DocumentStore.LoadFromJson(json));
        Assert.Equal(2, reopened.Elements.Count);
        var reText = Assert.Single(reopened.Elements.OfType<TextElement>());
        Assert.Equal(("{品名}", text.X, text.Y), (reText.Text, reText.X, reText.Y));
        Assert.Equal(barcode.Value, Assert.Single(reopened.Elements.OfType<BarcodeElement>()).Value);
    });
}
