/*
 * Opens the printer settings dialog, warms up two toolbar flyout menus in the background,
 * registers value converters as named resources, and builds the horizontal category tab strip and
 * its chip template. Each chip binds by reflection to IsActive, Name, IsEditingName and ShowClose
 * on its item, and routes pointer, double-tap, key, focus and click events to the class's
 * OnCategoryTab handlers. AddConverterResources has to run before chips are built, because the
 * template looks up InverseBoolConverter by key at that moment.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Converters;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    async void OpenPrinterSettings()
    {
        // Without a view model there is nothing to configure, so the dialog is not opened.
        if (Vm == null) return;

        // The overflow flyout is closed first so it is not left open under the dialog.
        AppBarMoreButton?.Flyout?.Hide();
        await ShowDialogAsync(
            new PrinterSettingsDialog(),
            Loc.T("Msg:MiscPrinterSettings"),
            true, false, true, 820, 560, true, true, false, 8, new Thickness(32));
    }

    async void PreloadQuickMenus()
    {
        // The flag is set before any await, so a call made during the delays returns at once and
        // the preload runs at most once per view, even when a desktop host skips it.
        if (_quickMenuPreloadScheduled) return;
        _quickMenuPreloadScheduled = true;
        if (DialogHost.IsDesktopHost(this)) return;

        await Task.Delay(2500);
        // The toolbar scroll viewer's template is applied before the buttons are looked up by
        // name.
        this.FindControl<ScrollViewer>("FormatToolbarScroll")?.ApplyTemplate();

        foreach (var buttonName in new[] { "FmtTableButton", "FmtLayoutButton" })
        {
            // Each button gets up to three tries, 500 ms apart, so the worst case per button is 3
            // × 500 + 200 = 1700 ms.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // If the view has left the visual tree, the whole preload stops, not just this
                // button.
                if (VisualRoot == null) return;

                var button = this.FindControl<Button>(buttonName);
                if (button == null) break;
                if (button.Flyout is not Flyout flyout) break;
                if (flyout.Content is not Control content) break;

                try
                {
                    // A true result from PrepareMenu counts as done; a missing button, flyout or
                    // content, or an exception, also ends the tries for that button.
                    if (DialogHost.PrepareMenu(button, content)) break;
                }
                catch
                {
                    break;
                }

                await Task.Delay(500);
            }

            await Task.Delay(200);
        }
    }

    /// <summary>
    /// The resources are registered under fixed keys that the chip template looks up by name.
    /// </summary>
    void AddConverterResources()
    {
        Resources["InverseBoolConverter"] = new InverseBoolConverter();
        Resources["AllTrueConverter"] = new AllTrueConverter();
        Resources["StringEmptyConverter"] = new StringEmptyConverter();
        Resources["ActiveTemplateBackgroundConverter"] = new ActiveTemplateBackgroundConverter();
        Resources["CellFrameInsetConverter"] = new CellFrameInsetConverter();
        Resources["CellFrameThicknessConverter"] = new CellFrameThicknessConverter();
    }

    /// <summary>
    /// The tabs are laid out in one horizontal row with 2 px between chips.
    /// </summary>
    static ITemplate<Panel> HorizontalTabsPanelTemplate() =>
        new FuncTemplate<Panel>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        });

    IDataTemplate CategoryTabTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var chip = new Border();
            chip.Classes.Add("appcat-tab-chip");
            // The chip's "active" class follows the item's IsActive value.
            chip.BindClass("active", new ReflectionBinding("IsActive"), null);
            chip.Bind(ToolTip.TipProperty, new ReflectionBinding("Name"));
            chip.PointerPressed += OnCategoryTabPointerPressed;

            var nameText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 150,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            // The label is shown while IsEditingName is false and the rename box below while it is
            // true. If the converter key is not registered, the cast yields null and no converter
            // is set.
            nameText.Bind(IsVisibleProperty, new ReflectionBinding("IsEditingName")
            {
                Converter = this.FindResource("InverseBoolConverter") as IValueConverter
            });
            nameText.DoubleTapped += OnCategoryTabNameDoubleTapped;

            var renameBox = new TextBox
            {
                MinWidth = 90,
                MaxWidth = 170,
                VerticalAlignment = VerticalAlignment.Center
            };
            // TwoWay writes typed text back to Name, and Name also feeds the label and the chip
            // tooltip.
            renameBox.Bind(TextBox.TextProperty, new ReflectionBinding("Name") { Mode = BindingMode.TwoWay });
            renameBox.Bind(IsVisibleProperty, new ReflectionBinding("IsEditingName"));
            renameBox.KeyDown += OnCategoryTabNameKeyDown;
            renameBox.LostFocus += OnCategoryTabNameLostFocus;
            renameBox.Classes.Add("sheet-rename");
            renameBox.Classes.Add("appcat-rename");

            var closeButton = new Button
            {
                Content = new MaterialIcon
                {
                    Kind = MaterialIconKind.Close,
                    Width = SelKnobSize,
                    Height = SelKnobSize
                }
            };
            closeButton.Classes.Add("appcat-close-btn");
            closeButton.Click += OnCategoryTabCloseClick;
            closeButton.Bind(IsVisibleProperty, new ReflectionBinding("ShowClose"));
            ToolTip.SetTip(closeButton, Loc.T("Ui:CloseCategoryTab"));

            chip.Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(14, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Children = { nameText, renameBox, closeButton }
            };
            return chip;
        });
}
