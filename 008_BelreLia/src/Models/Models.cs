/*
 * Models an editable label document that holds page templates and tracks which one is active. Each
 * template has its own size, grid, guides, data sources and RFID settings. Observable fields
 * notify bindings, and the computed display values are re-announced by hand whenever the fields
 * they read change.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using BelreLia.ViewModels;

namespace BelreLia.Models;

public partial class PageTemplate : ObservableObject
{
    public Guid Id { get; } = Guid.NewGuid();
    [ObservableProperty] private string _name = "卡片 1";
    [ObservableProperty] private double _widthMm = 100;
    [ObservableProperty] private double _heightMm = 60;
    [ObservableProperty] private double _cornerRadiusMm = 0;
    [ObservableProperty] private double _gridSpacingMm = 5;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isEditingName;
    public ObservableCollection<DesignerGuide> Guides { get; } = new();
    [ObservableProperty] private BelreLia.Core.DataSource.DataSourceDefinition? _dataSource;
    [ObservableProperty] private BelreLia.Core.DataSource.DataSourceDefinition? _runtimeDataSource;
    public RfidSettings Rfid { get; } = new();

    /// <summary>
    /// These border values follow IsActive, and OnIsActiveChanged raises change notices for all
    /// three so bound views refresh.
    /// </summary>
    public string BorderColor => IsActive ? "#594AE2" : "#BDBDBD";
    public double BorderThickness => IsActive ? 2 : 1;
    public Thickness BorderThicknessValue => new(BorderThickness);
    public string SizeText => $"{WidthMm:0.##} × {HeightMm:0.##} mm";
    public bool ShowThumbActions => !IsEditingName;

    /// <summary>
    /// SizeText is computed, so width and height changes must notify it explicitly.
    /// </summary>
    partial void OnWidthMmChanged(double value) => OnPropertyChanged(nameof(SizeText));
    partial void OnHeightMmChanged(double value) => OnPropertyChanged(nameof(SizeText));
    partial void OnIsActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(BorderColor));
        OnPropertyChanged(nameof(BorderThickness));
        OnPropertyChanged(nameof(BorderThicknessValue));
    }
    partial void OnIsEditingNameChanged(bool value) => OnPropertyChanged(nameof(ShowThumbActions));
}

public partial class LabelDocument : ObservableObject
{
    [ObservableProperty] private string _name = "未命名";
    [ObservableProperty] private bool _isEditingName;
    public ObservableCollection<PageTemplate> PageTemplates { get; } = new();
    [ObservableProperty] private PageTemplate? _activeTemplate;

    public PageTemplate AddTemplate(string? name = null)
    {
        // The default name is based on the current count, so with two templates the new one is
        // named 卡片 3. The new template is not activated; SetActive does that.
        var n = name ?? $"卡片 {PageTemplates.Count + 1}";
        var t = new PageTemplate { Name = n };
        PageTemplates.Add(t);
        return t;
    }
    public void SetActive(PageTemplate? tpl)
    {
        // Marks only the given template active and clears the rest. Passing null, or a template
        // outside the collection, leaves none active.
        foreach (var t in PageTemplates) t.IsActive = t == tpl;
        ActiveTemplate = tpl;
    }
    /// <summary>
    /// Names are compared exactly, and the template being renamed is skipped so it does not clash
    /// with itself.
    /// </summary>
    public bool NameExists(string name, PageTemplate? except) =>
        PageTemplates.Any(t => t != except && t.Name == name);
}
