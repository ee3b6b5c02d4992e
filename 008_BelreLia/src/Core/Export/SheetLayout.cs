namespace BelreLia.Core.Export;

/// <summary>
/// Physical arrangement of labels on an A4/Letter (or custom) sheet for the
/// multi-label print output.
///
/// All distances are expressed in millimetres – the same units as
/// TemplateConfiguration.PageWidth/PageHeight, so a layout can be applied
/// directly to a template without further conversion.
///
/// The arrangement is a regular grid with rows and columns limited to
/// 1..MaxRows / 1..MaxColumns.
/// </summary>
public sealed class SheetLayout
{
    /// <summary>Maximum supported rows or columns on one sheet.</summary>
    public const int MaxRows = 50;
    public const int MaxColumns = 50;

    /// <summary>Paper width in millimetres.</summary>
    public double PaperWidthMm  { get; init; } = 100;

    /// <summary>Paper height in millimetres.</summary>
    public double PaperHeightMm { get; init; } = 60;

    /// <summary>Single label width in millimetres (TemplateConfiguration.PageWidth).</summary>
    public double LabelWidthMm  { get; init; } = 100;

    /// <summary>Single label height in millimetres (TemplateConfiguration.PageHeight).</summary>
    public double LabelHeightMm { get; init; } = 60;

    /// <summary>Margin from each paper edge to the leftmost / topmost label.</summary>
    public double MarginMm      { get; init; } = 0;

    /// <summary>Horizontal gap between adjacent labels in mm.</summary>
    public double SpacingXMm    { get; init; } = 0;

    /// <summary>Vertical gap between adjacent labels in mm.</summary>
    public double SpacingYMm    { get; init; } = 0;

    /// <summary>Number of rows (1..MaxRows).</summary>
    public int Rows    { get; init; } = 1;

    /// <summary>Number of columns (1..MaxColumns).</summary>
    public int Columns { get; init; } = 1;

    /// <summary>
    /// Extra offset applied on top of the margin (positive moves the whole grid
    /// right / down).  Used to center the grid on the paper.
    /// </summary>
    public double OffsetXMm { get; init; }
    public double OffsetYMm { get; init; }

    /// <summary>Total number of cells on the grid (Rows * Columns, ≥ 1).</summary>
    public int CellCount => Math.Max(1, Rows) * Math.Max(1, Columns);

    /// <summary>Width of the whole label block including all gaps.</summary>
    public double UsedWidthMm  => Math.Max(1, Columns) * LabelWidthMm  + Math.Max(0, Columns - 1) * SpacingXMm;
    /// <summary>
    /// Gaps number one fewer than labels, so a single row or column adds no spacing.
    /// </summary>
    public double UsedHeightMm => Math.Max(1, Rows)    * LabelHeightMm + Math.Max(0, Rows    - 1) * SpacingYMm;

    /// <summary>
    /// Origin (left-top corner) of a cell.  Origins are expressed in the
    /// same MM coordinate system as PaperWidthMm/PaperHeightMm with Y
    /// growing downward.
    /// </summary>
    public (double X, double Y) CellOriginMm(int row, int col)
    {
        // Row and column are not range-checked; each step adds one label pitch (size plus gap).
        var x = OffsetXMm + MarginMm + col * (LabelWidthMm  + SpacingXMm);
        var y = OffsetYMm + MarginMm + row * (LabelHeightMm + SpacingYMm);
        return (x, y);
    }

    /// <summary>Iterates cells in row-major order.</summary>
    public IEnumerable<(int Row, int Col, double X, double Y)> Cells()
    {
        // These floors match CellCount, so a layout built with Rows or Columns of 0 still yields
        // one cell; no upper limit is applied here.
        var rows = Math.Max(1, Rows);
        var cols = Math.Max(1, Columns);
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < cols; c++)
            {
                var (x, y) = CellOriginMm(r, c);
                yield return (r, c, x, y);
            }
    }

    /// <summary>
    /// Fit as many labels as possible on a paper of the given size. Returns
    /// (rows, columns) in the range 1..MaxRows / 1..MaxColumns. The available
    /// area is kept at 1 mm minimum and spacing is normalised; if a label cannot fit
    /// even a single cell, rows / columns default to 1.
    /// </summary>
    public static (int Rows, int Columns) FitCount(
        double paperWidthMm,  double paperHeightMm,
        double labelWidthMm,  double labelHeightMm,
        double marginMm,      double spacingXMm,   double spacingYMm)
    {
        // Floored at 1 so margins wider than the paper cannot make the available area zero or
        // negative.
        var availW = Math.Max(1, paperWidthMm  - marginMm * 2);
        var availH = Math.Max(1, paperHeightMm - marginMm * 2);
        // The 0.1 floor keeps the divisor above zero when label size and spacing are both zero.
        var lw = Math.Max(0.1, labelWidthMm);
        var lh = Math.Max(0.1, labelHeightMm);
        var sx = Math.Max(0,   spacingXMm);
        var sy = Math.Max(0,   spacingYMm);

        // n labels with n-1 gaps fit when n*lw + (n-1)*sx ≤ availW, which rearranges to this
        // floor. Example: availW 200, lw 60, sx 10 gives 210/70 = 3, and 3*60 + 2*10 = 200 fits
        // exactly.
        var cols = (int)Math.Floor((availW + sx)  / (lw + sx));
        var rows = (int)Math.Floor((availH + sy) / (lh + sy));

        // Clamping to 1 means a label larger than the paper still yields one cell, which then
        // extends past the sheet.
        rows = Math.Clamp(rows, 1, MaxRows);
        cols = Math.Clamp(cols, 1, MaxColumns);
        return (rows, cols);
    }

    /// <summary>
    /// Build a SheetLayout from explicit MM values, clamping the grid values:
    /// rows / columns within [1, MaxRows/MaxColumns], margin & spacing non-negative.
    /// When centering, the grid is moved into the middle of the area inside the margins.
    /// </summary>
    public static SheetLayout Create(
        double paperWidthMm, double paperHeightMm,
        double labelWidthMm, double labelHeightMm,
        double marginMm, double spacingXMm, double spacingYMm,
        int rows, int columns,
        bool center)
    {
        rows    = Math.Clamp(rows,    1, MaxRows);
        columns = Math.Clamp(columns, 1, MaxColumns);
        marginMm = Math.Max(0, marginMm);
        var sx = Math.Max(0, spacingXMm);
        var sy = Math.Max(0, spacingYMm);

        var used_w = columns * labelWidthMm  + (columns - 1) * sx;
        var used_h = rows    * labelHeightMm + (rows    - 1) * sy;

        double offsetX = 0, offsetY = 0;
        if (center)
        {
            // The offset is floored at 0, so a grid wider than the area inside the margins starts
            // at the margin and runs past the far edge rather than shifting back. Example: paper
            // 100, margin 5, two 40 mm labels with a 4 mm gap use 84, giving offset 3 and a first
            // label at x = 8.
            offsetX = Math.Max(0, (paperWidthMm  - marginMm * 2 - used_w) / 2);
            offsetY = Math.Max(0, (paperHeightMm - marginMm * 2 - used_h) / 2);
        }

        // Paper and label sizes are stored as given; only margin, spacing, rows and columns are
        // normalised.
        return new SheetLayout
        {
            PaperWidthMm  = paperWidthMm,  PaperHeightMm = paperHeightMm,
            LabelWidthMm  = labelWidthMm,  LabelHeightMm = labelHeightMm,
            MarginMm      = marginMm,      SpacingXMm    = sx, SpacingYMm = sy,
            Rows          = rows,          Columns       = columns,
            OffsetXMm     = offsetX,       OffsetYMm      = offsetY,
        };
    }
}
