/*
 * Bindable state for one label category tab. The generated properties notify the view, while Id
 * and PendingJson are plain properties without change notification.
 */
using System;

using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.ViewModels;

/// <summary>标签分类标签页。</summary>
public partial class LabelCategoryTab : ObservableObject
{
    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isEditingName;

    /// <summary>是否显示关闭按钮。</summary>
    [ObservableProperty]
    private bool _showClose;

    /// <summary>
    /// Null when no Id was supplied at init.
    /// </summary>
    public Guid? Id { get; init; }

    /// <summary>未落库的总库 JSON。</summary>
    public string? PendingJson { get; set; }
}
