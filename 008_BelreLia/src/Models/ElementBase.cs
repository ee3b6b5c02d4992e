/*
 * Model base for an element on a canvas, holding its position, size, rotation, layer order,
 * selection, visibility, data binding, empty-value handling and lock state, plus derived values
 * for drawing borders and selection frames. Each marked field becomes an observable property via
 * the CommunityToolkit generator. The partial change hooks re-raise notifications for the computed
 * properties that read that field, so bound views refresh. Subclasses must supply TypeName and may
 * override offsets, priority, frame rules and the size hook.
 */
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.Models;

public abstract partial class ElementBase : ObservableObject
{
    [ObservableProperty] private double _x;
    [ObservableProperty] private double _y;
    [ObservableProperty] private double _width;
    [ObservableProperty] private double _height;

    // 旋转角度（度）
    [ObservableProperty] private double _rotation;

    // 边界可视化
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _showSizeBadge;

    // Z 轴顺序（越大越靠上）
    [ObservableProperty] private int _zIndex;

    // 元素上直接编辑名称
    [ObservableProperty] private bool _isEditingName;

    // 数据绑定字段（可选）：如 {user_name}、{item_0}、{item_0.name}
    [ObservableProperty] private string? _bindingExpression;

    // 绑定值为空时的处理方式
    [ObservableProperty] private EmptyValueBehavior _emptyValueBehavior;

    // 脚本（可选）
    [ObservableProperty] private string? _script;

    // 绑定值为空且需要隐藏
    [ObservableProperty] private bool _isEmptyValueHidden;

    // 元素锁定
    [ObservableProperty] private bool _isLocked;

    public abstract string TypeName { get; }

    // 可见且未因空值被隐藏
    public bool VisibleAndNotEmpty => Visible && !IsEmptyValueHidden;

    // 以 int 形式提供，便于绑定到下拉框
    public int EmptyValueBehaviorIndex
    {
        get => (int)EmptyValueBehavior;
        // Clamps the incoming index to 0..2 before casting, so a dropdown value of 5 becomes 2 and
        // -1 becomes 0.
        set => EmptyValueBehavior = (EmptyValueBehavior)Math.Clamp(value, 0, 2);
    }

    public bool UsesEmptyPlaceholder => EmptyValueBehavior == EmptyValueBehavior.Placeholder;

    public virtual string DisplayName => TypeName;

    // 元素可见性
    [ObservableProperty] private bool _visible = true;

    // 占位文本
    [ObservableProperty] private string _emptyPlaceholder = "-";

    // 元素名称（用于生成绑定变量如 {item_0.name}）
    [ObservableProperty] private string _name = string.Empty;

    public ElementBorder Border { get; } = new();

    protected ElementBase()
    {
        // The handler ignores which Border property changed and raises all four border-dependent
        // values each time.
        Border.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(VisibleBorderOutset));
            OnPropertyChanged(nameof(SelectionFrameOutset));
            OnPropertyChanged(nameof(SelectionFrameMargin));
            OnPropertyChanged(nameof(HoverFrameMargin));
        };
    }

    /// <summary>
    /// Defaults to ZIndex, but subclasses may order rendering differently from the stored layer
    /// value.
    /// </summary>
    public virtual int RenderPriority => ZIndex;

    public virtual bool HorizontalResizeOnly => false;

    public virtual double ContentTopOffset => 0;

    /// <summary>
    /// Moves the content top upward by the subclass offset, e.g. Y 100 with offset 12 gives 88.
    /// </summary>
    public double ContentTop => Y - ContentTopOffset;

    /// <summary>
    /// Yields zero thickness when the border draws nothing, so frames then sit on the element
    /// bounds.
    /// </summary>
    public Thickness VisibleBorderOutset =>
        Border.HasVisibleContent ? Border.OutsetPx : default;

    public virtual Thickness SelectionFrameOutset => VisibleBorderOutset;

    public virtual Thickness SnapOutset => SelectionFrameOutset;

    public virtual double SelectionFrameGap => 2;

    public virtual Thickness HoverFrameMargin
    {
        get
        {
            var outset = VisibleBorderOutset;
            // Negated so the hover frame grows outward by the border outset, e.g. outset 3 gives
            // margin -3 on that side.
            return new Thickness(-outset.Left, -outset.Top, -outset.Right, -outset.Bottom);
        }
    }

    // 选中虚线框相对边框扩展一段间隔
    public Thickness SelectionFrameMargin
    {
        get
        {
            var outset = SelectionFrameOutset;
            var gap = SelectionFrameGap;
            // Outset plus gap, negated, e.g. outset 3 and the default gap 2 give a margin of -5 on
            // each side.
            return new Thickness(
                -(outset.Left + gap),
                -(outset.Top + gap),
                -(outset.Right + gap),
                -(outset.Bottom + gap));
        }
    }

    public double HalfWidth => Width / 2;
    public double HalfHeight => Height / 2;

    public string SizeAngleText
    {
        get
        {
            // Both sides are scaled by one factor and shown with at most one decimal, e.g. 100 by
            // 50 gives "26.5 × 13.2".
            var s = $"{Width * 0.26458333333333334:0.#} × {Height * 0.26458333333333334:0.#}";
            // Rotation whose magnitude is below 0.05 is left out; rotation 30 appends " · 30°".
            if (Math.Abs(Rotation) >= 0.05)
                s += $" · {Rotation:0.#}°";
            return s;
        }
    }

    /// <summary>
    /// Runs after width or height changes, once their derived notifications have been raised.
    /// </summary>
    protected virtual void OnSizeChanged()
    {
    }

    public IBrush SelectionBrush => IsSelected ? Brushes.DodgerBlue : Brushes.Transparent;

    public double SelectionThickness => IsSelected ? 1.5 : 0;

    public virtual bool ShowSelectionFrame => IsSelected && Visible;

    public virtual bool ShowSelectionRectangle => true;

    public virtual void NotifyFontFamilyChanged()
    {
    }

    partial void OnYChanged(double value)
    {
        OnPropertyChanged(nameof(ContentTop));
    }

    partial void OnWidthChanged(double value)
    {
        OnPropertyChanged(nameof(HalfWidth));
        OnPropertyChanged(nameof(SizeAngleText));
        OnSizeChanged();
    }

    partial void OnHeightChanged(double value)
    {
        OnPropertyChanged(nameof(HalfHeight));
        OnPropertyChanged(nameof(SizeAngleText));
        OnSizeChanged();
    }

    partial void OnRotationChanged(double value)
    {
        OnPropertyChanged(nameof(SizeAngleText));
    }

    /// <summary>
    /// Brush, thickness and frame visibility all read IsSelected, so each must be re-raised here.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectionBrush));
        OnPropertyChanged(nameof(SelectionThickness));
        OnPropertyChanged(nameof(ShowSelectionFrame));
    }

    /// <summary>
    /// ShowSelectionFrame and VisibleAndNotEmpty both read Visible.
    /// </summary>
    partial void OnVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowSelectionFrame));
        OnPropertyChanged(nameof(VisibleAndNotEmpty));
    }

    /// <summary>
    /// The index and placeholder flags both read EmptyValueBehavior, so they are re-raised here.
    /// </summary>
    partial void OnEmptyValueBehaviorChanged(EmptyValueBehavior value)
    {
        OnPropertyChanged(nameof(EmptyValueBehaviorIndex));
        OnPropertyChanged(nameof(UsesEmptyPlaceholder));
    }

    /// <summary>
    /// VisibleAndNotEmpty also reads IsEmptyValueHidden, so it is re-raised here.
    /// </summary>
    partial void OnIsEmptyValueHiddenChanged(bool value)
    {
        OnPropertyChanged(nameof(VisibleAndNotEmpty));
    }
}
