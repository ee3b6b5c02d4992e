/*
 * A card entry that wraps a remote label DTO. Identity, name, folder and times are read straight
 * from Dto, so they stay in step with it. Card and move state are observable properties.
 * FolderText is plain settable text, and the computed texts raise nothing themselves. After
 * changing Dto data or FolderText, callers must call NotifyChanged so bound views refresh.
 */
using BelreLia.Abp.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using Labeling.Documents;

namespace BelreLia.ViewModels;

/// <summary>底部标签目录条目，包装远程标签DTO。</summary>
public partial class CloudLabelItem : ObservableObject, ICardSelectable
{
    [ObservableProperty] private bool _isCardSelected;

    /// <summary>卡片原位重命名编辑状态。</summary>
    [ObservableProperty] private bool _isRenaming;

    /// <summary>原位重命名输入文本。</summary>
    [ObservableProperty] private string _renameText = "";

    [ObservableProperty] private bool _isMoving;

    [ObservableProperty] private int _moveTargetIndex;

    public required LabelDocumentDto Dto { get; init; }

    /// <summary>
    /// Setting this raises no notification; call NotifyChanged afterwards.
    /// </summary>
    public string FolderText { get; set; } = Loc.T("Msg:LabelsUncategorized");
    public Guid Id => Dto.Id;
    public DateTime CreatedAt => Dto.CreationTime;
    public string Name => Dto.Name;
    public Guid? FolderId => Dto.FolderId;

    public string SizeText => FormatSize(Dto.Size);

    /// <summary>
    /// Uses the last modification time when it is present, otherwise the creation time, converted
    /// to local time at minute precision.
    /// </summary>
    public string ModifiedText => (Dto.LastModificationTime ?? Dto.CreationTime).ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    /// <summary>卡片底部汇总文本（文件夹 · 大小 · 修改日期）。</summary>
    public string SummaryText => $"{FolderText} · {SizeText} · {ModifiedText}";

    /// <summary>
    /// Shorter variant of SummaryText that leaves out the modified date.
    /// </summary>
    public string FolderSizeText => FolderText + " · " + SizeText;

    /// <summary>
    /// Refreshes the name and every folder- or date-dependent text. SizeText and Id are not
    /// included.
    /// </summary>
    public void NotifyChanged()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(FolderText));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(FolderSizeText));
        OnPropertyChanged(nameof(ModifiedText));
    }

    /// <summary>
    /// Values below 1024 show as bytes, and values below 1 MiB as KB with at most one decimal. For
    /// example, 1536 gives "1.5 KB" and 2048 gives "2 KB". Larger values show as MB, so 3145728
    /// gives "3 MB". Negative values fall into the bytes branch.
    /// </summary>
    internal static string FormatSize(int bytes)
    {
        if (bytes < 1024 * 1024)
            return bytes < 1024 ? $"{bytes} B" : $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / 1024.0 / 1024.0:0.#} MB";
    }
}
