/*
 * Builds the item template for an icon category tab strip and the items panel for a shape grid.
 * Each data item becomes a button whose tooltip, text, underline colour and text colour bind to
 * the item's Name, IndicatorBrush and ForegroundBrush, so the bound items need those members.
 */
using System.Buffers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BelreLia.Models;
using BelreLia.ViewModels;
using Volo.Abp.DependencyInjection;

namespace BelreLia.Views;

public partial class MainView : UserControl
{
    private IDataTemplate CreateIconCategoryTabTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                Tag = "icon"
            };
            button.Classes.Add("icon-cat");
            // Listening on both the direct and bubbling routes lets the shared palette tab handler
            // receive this button's click.
            button.AddHandler(Button.ClickEvent, OnShapePaletteTabClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            button.Bind(ToolTip.TipProperty, new Binding("Name"));

            // The 2-pixel bottom border acts as the tab's underline, and its brush is bound, so
            // changing IndicatorBrush recolours it.
            var indicator = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 2),
                Padding = new Thickness(4, 6, 4, 6)
            };
            indicator.Bind(Border.BorderBrushProperty, new Binding("IndicatorBrush"));
            button.Content = indicator;

            var title = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            title.Bind(TextBlock.ForegroundProperty, new Binding("ForegroundBrush"));
            indicator.Child = title;

            return button;
        });
    }

    private static ITemplate<Panel?> CreateShapeGridPanelTemplate()
    {
        // The factory runs once per panel it creates, so each items host gets its own UniformGrid.
        return new FuncTemplate<Panel?>(() =>
        {
            var grid = new UniformGrid();
            // Template priority ranks below local values, so a column count set directly on the
            // grid overrides these five.
            grid.SetValue(UniformGrid.ColumnsProperty, 5, BindingPriority.Template);
            return grid;
        });
    }
}
