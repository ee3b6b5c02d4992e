using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using BelreLia.Core.Integration;
using BelreLia.Models;
using BelreLia.ViewModels;

namespace BelreLia.Views;

/// <summary>
/// 把代码里构建的模板挂到布局上：画布元素（按元素类型）、选中框与删除钮、分类标签页、联想列表、对话气泡、形状 / 图标面板。
/// </summary>
public partial class MainView : UserControl
{
    private void WireTemplates()
    {
        var services = new TemplateServices(this);
        if (_elementItems is not null)
        {
            _elementItems.ItemsPanel = ItemsCanvasPanelTemplate;
            _elementItems.DataTemplates.Add(new FuncDataTemplate<TextElement>((_, _) => BuildElementItem()));
            _elementItems.DataTemplates.Add(new FuncDataTemplate<BarcodeElement>((_, _) => (Control)CanvasItemTemplates.BuildBarcodeItem(services)));
            _elementItems.DataTemplates.Add(new FuncDataTemplate<TableElement>((_, _) => (Control)CanvasItemTemplates.BuildTableItem(services)));
            _elementItems.DataTemplates.Add(new FuncDataTemplate<ShapeElement>((_, _) => BuildShapeItem()));
            _elementItems.DataTemplates.Add(new FuncDataTemplate<IconSymbolElement>((_, _) => BuildRotatedIcon()));
            _elementItems.DataTemplates.Add(new FuncDataTemplate<LineElement>((_, _) => BuildLineItem()));
            _elementItems.DataTemplates.Add(new FuncDataTemplate<RfidRegionElement>((_, _) => BuildRfidRegionItem()));
            _elementItems.DataTemplates.Add(new FuncDataTemplate<SerialElement>((_, _) => BuildTextItemTemplate()));
            _elementItems.DataTemplates.Add(new FuncDataTemplate<ImageElement>((_, _) => BuildImageItemTemplate()));
        }
        if (_selectionOverlay is not null)
        {
            _selectionOverlay.ItemsPanel = new FuncTemplate<Panel?>(BuildOverlayItemsPanel);
            _selectionOverlay.ItemTemplate = new FuncDataTemplate<ElementBase>((_, _) => BuildSelectionFrame());
        }
        if (this.FindControl<ItemsControl>("SelectionDeleteOverlay") is { } deleteOverlay)
        {
            deleteOverlay.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)CanvasItemTemplates.BuildDeleteOverlayPanel(services));
            deleteOverlay.ItemTemplate = new FuncDataTemplate<ElementBase>((_, _) => BuildDeleteHandleLayer(services));
        }
        if (CategoryTabsItems is not null)
        {
            CategoryTabsItems.ItemsPanel = HorizontalTabsPanelTemplate();
            CategoryTabsItems.ItemTemplate = CategoryTabTemplate();
        }
        if (_suggestList is not null)
            _suggestList.ItemTemplate = new FuncDataTemplate<InlineSuggestItem>((_, _) => BuildTitleDetailRow());
        if (this.FindControl<ItemsControl>("AssistantMessageList") is { } messages)
            messages.ItemTemplate = CreateChatBubbleTemplate();
        if (this.FindControl<ItemsControl>("ShapePaletteList") is { } shapes)
        {
            shapes.ItemsPanel = CreateShapeGridPanelTemplate();
            shapes.ItemTemplate = new FuncDataTemplate<ShapePaletteItemViewModel>((_, _) => (Control)BuildShapeChip());
        }
        if (this.FindControl<ItemsControl>("IconCategoryTabList") is { } iconTabs)
            iconTabs.ItemTemplate = CreateIconCategoryTabTemplate();
    }

    /// <summary>
    /// 变换（RotateTransform 等）不是控件，没有 DataContext：绑定改从 anchor 控件取 DataContext，
    /// 与编译后的 XAML 一样经 ReflectionBindingExtension 生成。
    /// </summary>
    private static ReflectionBinding AnchoredBinding(string path, StyledElement anchor)
        => new ReflectionBindingExtension(path).ProvideValue(new TemplateServices(anchor));

    /// <summary>
    /// 代码模板取资源、本地化文本时用的服务：根对象（本视图或绑定的 anchor）排在父级栈首位，其后是应用。
    /// </summary>
    private sealed class TemplateServices : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlParentStackProvider
    {
        public TemplateServices(object root) => RootObject = root;

        public object RootObject { get; }

        public object IntermediateRootObject => RootObject;

        public IEnumerable<object> Parents
        {
            get
            {
                yield return RootObject;
                if (Application.Current is { } app) yield return app;
            }
        }

        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }

    private partial class CanvasItemTemplates
    {
        /// <summary>表格单元格模板：MainView.axaml 里的 TableCellTemplate。</summary>
        public static object BuildTableCell(IServiceProvider serviceProvider)
        {
            var root = (MainView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;
            return ((IDataTemplate)root.Resources["TableCellTemplate"]!).Build(null)!;
        }
    }

    /// <summary>下拉菜单（Flyout）里点了按钮就收起菜单：Click 冒泡时按钮的命令还没执行，收起推迟到它之后。</summary>
    private void SetupFlyoutAutoClose()
    {
        foreach (var name in new[] { "AppBarMoreButton", "FmtTableButton", "FmtLayoutButton" })
        {
            if (this.FindControl<Button>(name) is { Flyout: Flyout { Content: Control content } flyout })
                content.AddHandler(Button.ClickEvent, (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(flyout.Hide));
        }
    }

    /// <summary>形状 / 图标面板的页签：Tag "shape" 为形状页，其余为图标分类。</summary>
    private void OnShapePaletteTabClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || sender is not Control { Tag: string tag } tab) return;
        vm.IsShapePaletteTabActive = tag == "shape";
        if (tab.DataContext is IconCategoryTabViewModel category)
            category.SelectCommand.Execute(category);
    }

    /// <summary>工具栏「图片」：选图后进入放置模式。</summary>
    private async void OnAddImageClick(object? sender, RoutedEventArgs e)
    {
        if (await PickImageAsync() is { } image)
            Vm?.AddImageElement(image.Bytes, image.File.Name, image.File.LocalPath);
    }

    /// <summary>双击图片元素：换一张图，版面属性不变。</summary>
    private async Task ReplaceSelectedImageAsync()
    {
        if (await PickImageAsync() is { } image)
            Vm?.ReplaceSelectedImage(image.Bytes, image.File.Name, image.File.LocalPath);
    }

    private async Task<(PickedFile File, byte[] Bytes)?> PickImageAsync()
    {
        if (Vm is null) return null;
        var picked = await PickSingleFileAsync(new FilePickRequest(ImageFileType.Name, ImageFileType.Patterns!.ToArray()));
        if (picked is null) return null;
        var bytes = await PlatformFilePicker.ReadAsync(picked);
        return bytes is { Length: > 0 } ? (picked, bytes) : null;
    }
}
