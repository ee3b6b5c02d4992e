/*
 * View-model items for a template browser: preview-card options that wrap a page template,
 * industry filter entries with counts, and template cards that wrap a label template DTO. The
 * template card builds its display text from the DTO and holds thumbnail and preview bitmaps. Its
 * generated change hooks raise notifications for the derived properties, so bindings refresh when
 * Thumbnail, Preview or IsPreviewLoading change.
 */
using System;
using Avalonia.Media.Imaging;
using BelreLia.Abp.Localization;
using BelreLia.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Labeling.Templates;

namespace BelreLia.ViewModels;

public partial class PreviewCardOption : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isCurrent;

    public required PageTemplate Template { get; init; }

    public string Name => Template.Name;

    public string SizeText => Template.SizeText;
}

public sealed partial class TemplateIndustryItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public required string Name { get; init; }

    public string Code { get; init; } = "";

    public string Icon { get; init; } = "";

    public Guid? Id { get; init; }

    public int Count { get; init; }

    public bool IsAll { get; init; }

    public string CountText => Count.ToString();

    public override string ToString() => Name;
}

public sealed partial class TemplateCardItem : ObservableObject, ICardSelectable
{
    [ObservableProperty]
    private Bitmap? _thumbnail;

    [ObservableProperty]
    private Bitmap? _preview;

    [ObservableProperty]
    private bool _isPreviewLoading;

    [ObservableProperty]
    private bool _isCardSelected;

    [ObservableProperty]
    private bool _isApplying;

    public required LabelTemplateDto Dto { get; init; }

    public Guid Id => Dto.Id;

    public string Name => Dto.Name;

    public string CategoryText =>
        string.IsNullOrWhiteSpace(Dto.CategoryName) ? Loc.T("Msg:LabelsUncategorized") : Dto.CategoryName;

    /// <summary>
    /// A dash is shown when either dimension is zero or negative; otherwise up to two decimals are
    /// kept, e.g. 50 and 30.5 give "50 × 30.5 mm".
    /// </summary>
    public string SizeText => Dto.WidthMm <= 0 || Dto.HeightMm <= 0
        ? "—"
        : $"{Dto.WidthMm:0.##} × {Dto.HeightMm:0.##} mm";

    public string MetaText => $"{CategoryText} · {SizeText} · {Dto.ElementCount} 元素";

    public bool HasThumbnail => Dto.HasThumbnail;

    public string ThumbnailError => Dto.ThumbnailError;

    /// <summary>
    /// Pending means the DTO reports a thumbnail but no bitmap has been assigned yet.
    /// </summary>
    public bool IsThumbnailPending => Dto.HasThumbnail && Thumbnail == null;

    /// <summary>
    /// Preview takes priority over Thumbnail when both are set.
    /// </summary>
    public Bitmap? PreviewSource => Preview ?? Thumbnail;

    /// <summary>
    /// The spinner shows only while loading and no image of either kind is available.
    /// </summary>
    public bool IsPreviewSpinnerVisible => IsPreviewLoading && PreviewSource == null;

    /// <summary>
    /// Lets callers raise IsThumbnailPending without assigning Thumbnail.
    /// </summary>
    public void NotifyThumbnailState() => OnPropertyChanged(nameof(IsThumbnailPending));

    /// <summary>
    /// The derived properties have no backing fields, so their notifications must be raised here or
    /// bound views keep stale values.
    /// </summary>
    partial void OnThumbnailChanged(Bitmap? value)
    {
        OnPropertyChanged(nameof(IsThumbnailPending));
        OnPropertyChanged(nameof(PreviewSource));
        OnPropertyChanged(nameof(IsPreviewSpinnerVisible));
    }

    partial void OnPreviewChanged(Bitmap? value)
    {
        OnPropertyChanged(nameof(PreviewSource));
        OnPropertyChanged(nameof(IsPreviewSpinnerVisible));
    }

    partial void OnIsPreviewLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsPreviewSpinnerVisible));
    }
}
