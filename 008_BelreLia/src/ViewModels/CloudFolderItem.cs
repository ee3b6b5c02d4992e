/*
 * A folder entry shared by the side tree and the cards. Selection, renaming, sort-target and
 * drop-target flags are source-generated observable properties, so setting them raises change
 * notifications. Folder data is init-only and fixed after creation. The display texts are computed
 * from that data, so they never need notifications of their own.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.ViewModels;

/// <summary>云端文件夹条目（侧边树和卡片通用）。</summary>
public sealed partial class CloudFolderItem : ObservableObject, ICardSelectable
{
    /// <summary>选中状态。</summary>
    [ObservableProperty] private bool _isSelected;

    /// <summary>卡片选择状态。</summary>
    [ObservableProperty] private bool _isCardSelected;

    /// <summary>卡片原位重命名编辑状态。</summary>
    [ObservableProperty] private bool _isRenaming;

    /// <summary>原位重命名输入文本。</summary>
    [ObservableProperty] private string _renameText = "";

    /// <summary>排序放置目标指示。</summary>
    [ObservableProperty] private bool _isSortTarget;

    /// <summary>文件拖拽移动放置目标指示。</summary>
    [ObservableProperty] private bool _isDropTarget;

    /// <summary>显示名称。</summary>
    public required string Name { get; init; }

    /// <summary>文件夹ID。</summary>
    public Guid? Id { get; init; }

    /// <summary>是否为虚拟"全部"条目。</summary>
    public bool IsAll { get; init; }

    /// <summary>
    /// Computed from the init-only Count, so this and FolderCountText cannot change after
    /// construction.
    /// </summary>
    public string CountText => Count.ToString();

    public string FolderCountText => $"{Count} 个标签";

    /// <summary>
    /// The virtual "all" entry counts as a folder here, so only an entry with neither flag shows
    /// the uncategorized subtitle.
    /// </summary>
    public string CardSubtitle => IsFolder || IsAll ? "文件夹" : "未分类";

    /// <summary>是否为真实文件夹。</summary>
    public bool IsFolder { get; init; }

    /// <summary>标签数量。</summary>
    public int Count { get; init; }

    /// <summary>父文件夹ID，用于构建树形结构。</summary>
    public Guid? ParentId { get; init; }

    /// <summary>排序位置。</summary>
    public int SortOrder { get; init; }

    /// <summary>创建时间。</summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Returning Name means a control that shows the item without a template still displays the
    /// folder name.
    /// </summary>
    public override string ToString() => Name;
}
