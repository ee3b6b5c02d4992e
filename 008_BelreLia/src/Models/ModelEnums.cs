namespace BelreLia.Models;

// 设计元素与界面共用的枚举。元素文件按数值存这些枚举，新值只能加在末尾。

/// <summary>形状元素的轮廓。</summary>
public enum ShapeKind
{
    Rectangle,
    Ellipse,
    Triangle,
    Rhombus,
    /// <summary>ISO 7010 式警示三角（带感叹号）。</summary>
    IsoWarning,
}

public enum LineStyleKind
{
    Solid,
    Dash,
    Dot,
    DashDot,
}

/// <summary>绑定字段取到空值时元素的表现。</summary>
public enum EmptyValueBehavior
{
    /// <summary>照常显示（显示原文）。</summary>
    Keep,
    Hide,
    /// <summary>显示占位文字。</summary>
    Placeholder,
}

public enum ElementBorderType
{
    None,
    Rectangle,
    Ellipse,
    Frame,
}

public enum BorderDashKind
{
    Solid,
    Dash,
    Dot,
    DashDot,
    DashDotDot,
}

/// <summary>复合线：单线、双线、粗细线、三线。</summary>
public enum BorderCompoundKind
{
    Single,
    Double,
    ThickThin,
    ThinThick,
    Triple,
}

public enum BorderJoinKind
{
    Miter,
    Bevel,
    Round,
}

public enum BorderCornerKind
{
    Square,
    Round,
}

/// <summary>圆角作用于哪些角。</summary>
public enum BorderCornerScope
{
    All,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

public enum ToastSeverity
{
    Info,
    Success,
    Warning,
    Error,
    Normal,
}

/// <summary>确认框的选择。</summary>
public enum ConfirmResult
{
    Cancel,
    Delete,
    SaveAndDelete,
}

/// <summary>EPC 编码方式（选择器下标 0–2）。</summary>
public enum RfidEncoding
{
    Gs1Sgtin96,
    AsHex,
    AsAscii,
}

/// <summary>EPC 的来源（选择器下标 0–2）：取字段，或由服务端按前缀 / GS1 编码发号。</summary>
public enum RfidDataSource
{
    Field,
    FixedPrefixSerial,
    Gs1Serial,
}

/// <summary>写码的存储区（选择器下标 0–2）。</summary>
public enum RfidBank
{
    Epc,
    User,
    Tid,
}
