using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using BelreLia.Models;
using BelreLia.Core.Icons;

namespace BelreLia.Core.Export
{
    /// <summary>
    /// Renders label elements to PNG (headless, via Avalonia RenderTargetBitmap).
    /// Element item-space is scaled by dpi/96 for drawing.
    /// </summary>
    public static class PngExporter
    {
        /// <summary>
        /// Equals 1/25.4 (inches per millimetre). For example, a 50 mm width at 203 dpi gives 50 ×
        /// 0.03937 × 203 ≈ 399.6 px.
        /// </summary>
        private const double MmToInch = 0.03937007874015748;
        // mm→px uses the printer's real dpi directly (mm * 0.03937 * dpi), so the exported
        // image has exactly the target mm×dpi dimensions. ModelDpi serves only as the
        // element-coordinate base DPI: element item-space is 96dpi-based, so all drawing
        // multiplies element coords by (dpi / ModelDpi) — see `scale`.
        private const double ModelDpi = 96d;

        private static readonly TextDecorationCollection EmptyDecorations = new TextDecorationCollection();

        public static void Export(IEnumerable<ElementBase> elements, double widthMm, double heightMm,
            string filePath, int dpi = 203)
        {
            // Both the bitmap and the stream are disposed after saving. File.Create overwrites a
            // file that already exists at the path.
            using var bmp = Render(elements, widthMm, heightMm, dpi);
            using var fs = File.Create(filePath);
            bmp.Save(fs);
        }

        public static RenderTargetBitmap Render(IEnumerable<ElementBase> elements,
            double widthMm, double heightMm, int dpi = 203)
        {
            // The cast truncates toward zero, so 399.6 becomes 399 px. Math.Max keeps zero or
            // negative sizes at 1 px, because a zero-sized bitmap cannot be created.
            int pw = (int)Math.Max(1, widthMm * MmToInch * dpi);
            int ph = (int)Math.Max(1, heightMm * MmToInch * dpi);
            // Element item-space is based on the editor's 96 dpi coordinate model, so all
            // drawing (sizes, stroke widths, font px…) is scaled by dpi/ModelDpi.
            double scale = dpi / ModelDpi;

            var rtb = new RenderTargetBitmap(new PixelSize(pw, ph));
            using (var ctx = rtb.CreateDrawingContext())
            {
                // Paints an opaque white base so that any area no element covers is white in the
                // PNG.
                ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, pw, ph));
                DrawElements(ctx, elements, scale);
            }
            return rtb;
        }

        /// <summary>
        /// Render a multi-cell roll (copies × columns per print row) — the
        /// full-page sheet, not just one cell.
        /// <para>
        /// <paramref name="onBeforeCell"/> (optional): called ONCE per cell, in the SAME
        /// order as <see cref="SheetLayout.Cells"/>, BEFORE drawing that cell; its return
        /// value controls whether the cell is drawn (<c>false</c> → skip). It is also
        /// the per-cell hook where the caller can write the cell's serial preview
        /// value(s) onto the element COPIES before they are drawn.
        /// </para>
        /// <para>
        /// <paramref name="drawCellGuides"/> (optional, default <c>false</c>): when
        /// <c>true</c>, each DRAWN cell gets a thin dashed outline around its
        /// rectangle — layout preview only. Production print/export keeps this off so
        /// the downstream image never burns in guide lines.
        /// </para>
        /// </summary>
        public static RenderTargetBitmap RenderSheet(IEnumerable<ElementBase> elements,
            SheetLayout layout, int dpi = 203, Func<int, bool> onBeforeCell = null,
            bool drawCellGuides = false)
        {
            // Layout/cell positions stay in MILLIMETERS; the OUTPUT image is sized at the
            // printer's TRUE dpi: paper mm * 0.03937 * dpi. Cell item-space (element coords)
            // is still 96dpi-based and keeps the `scale = dpi / ModelDpi` drawing scale;
            // only where cells are placed on the canvas uses real mm→px below.
            double pxPerMm = dpi * MmToInch; // e.g. 203dpi ≈ 8.0 px/mm
            int pw = (int)Math.Max(1, layout.PaperWidthMm * pxPerMm);
            int ph = (int)Math.Max(1, layout.PaperHeightMm * pxPerMm);
            double scale = dpi / ModelDpi;
            // Materialised once because the same element set is drawn again for every cell. The
            // hook's changes to these objects show up in the next cell drawn.
            var all = elements.ToList();

            var rtb = new RenderTargetBitmap(new PixelSize(pw, ph));
            using (var ctx = rtb.CreateDrawingContext())
            {
                ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, pw, ph));

                // Guide-line pen, prepared ONCE (not per cell). Its thickness derives from the
                // same real-px scale as the placement (pxPerMm), at least 1 pixel wide.
                Pen guidePen = null;
                if (drawCellGuides)
                {
                    // Thin, semi-transparent steel-blue dashed outline.
                    double guideThick = Math.Max(1d, pxPerMm * 0.18);
                    guidePen = new Pen(new SolidColorBrush(Color.FromArgb(0xAA, 0x46, 0x78, 0xB4), 1d),
                        guideThick, new DashStyle(new double[] { 4, 3 }, 0));
                }

                // One full set of elements, re-drawn at each cell offset.
                int ci = 0;
                // Cells yield mm offsets. Only placement converts them with pxPerMm; content
                // inside a cell keeps the dpi/96 scale.
                foreach (var (r, c, x, y) in layout.Cells())
                {
                    // Per-cell hook: lets the caller rewrite element COPIES with this
                    // cell's value immediately before the cell is drawn; returning false
                    // skips the cell's draw. The hook is invoked for every cell.
                    bool drawCell = onBeforeCell == null || onBeforeCell(ci);
                    // The index advances before the skip check, so the index passed to the hook
                    // always matches the cell's position in Cells, even when earlier cells were
                    // skipped.
                    ci++;
                    if (!drawCell) continue;

                    // At 203 dpi, pxPerMm ≈ 7.99, while scale ≈ 2.11 px per item unit (one 96-dpi
                    // unit is 0.2646 mm, and 0.2646 × 7.99 ≈ 2.11). The two scales agree.
                    double xp = x * pxPerMm;
                    double yp = y * pxPerMm;
                    using (ctx.PushTransform(Matrix.CreateTranslation(xp, yp)))
                    {
                        DrawElements(ctx, all, scale);
                    }

                    // Cell guide AFTER the cell's content — drawn in its own (untranslated)
                    // frame, offset by the same xp/yp — so the guide is additive-only.
                    if (guidePen != null)
                    {
                        // A stroke is centred on its path, so the outline is inset by half its
                        // thickness to keep it inside the cell. At 203 dpi the thickness is max(1,
                        // 7.99 × 0.18) ≈ 1.44 px, which gives an inset of 0.72 px.
                        double half = guidePen.Thickness / 2;
                        ctx.DrawRectangle(null, guidePen,
                            new Rect(xp + half, yp + half,
                                Math.Max(1, layout.LabelWidthMm * pxPerMm - half * 2),
                                Math.Max(1, layout.LabelHeightMm * pxPerMm - half * 2)));
                    }
                }
            }
            return rtb;
        }

        public static void ExportSheet(IEnumerable<ElementBase> elements, SheetLayout layout,
            string filePath, int dpi = 203, Func<int, bool> onBeforeCell = null)
        {
            // drawCellGuides is never passed here, so exported files never contain guide lines.
            using var bmp = RenderSheet(elements, layout, dpi, onBeforeCell);
            using var fs = File.Create(filePath);
            bmp.Save(fs);
        }

        private static void DrawElements(DrawingContext ctx, IEnumerable<ElementBase> elements, double scale)
        {
            // OrderBy is stable: lower ZIndex draws first and ends up underneath, and elements
            // with equal ZIndex keep their input order.
            foreach (var e in elements.Where(e => e.VisibleAndNotEmpty).OrderBy(e => e.ZIndex))
            {
                // Each element gets its own translation, scoped to this iteration, so the next
                // element starts again from the cell's frame.
                using var st = ctx.PushTransform(Matrix.CreateTranslation(e.X * scale, e.Y * scale));
                // Lines and icons turn themselves; every other element turns about its centre, as
                // on the canvas.
                double cx = e.Width * scale / 2, cy = e.Height * scale / 2;
                using var rt = ctx.PushTransform(e is LineElement or IconSymbolElement ? Matrix.Identity
                    : Matrix.CreateTranslation(-cx, -cy) * Matrix.CreateRotation(e.Rotation * Math.PI / 180d) * Matrix.CreateTranslation(cx, cy));
                switch (e)
                {
                    case TextElement t: DrawText(ctx, t, scale); break;
                    case BarcodeElement b: DrawBarcode(ctx, b, scale); break;
                    case ShapeElement s: DrawShape(ctx, s, scale); break;
                    case LineElement l: DrawLine(ctx, l, scale); break;
                    case IconSymbolElement icon: DrawIcon(ctx, icon, scale); break;
                    case SerialElement s: DrawSerial(ctx, s, scale); break;
                    case ImageElement i: DrawImage(ctx, i, scale); break;
                    case TableElement tb: DrawTable(ctx, tb, scale); break;
                }
            }
        }

        private static void DrawTable(DrawingContext ctx, TableElement table, double scale)
        {
            int rows = Math.Max(1, table.Rows);
            int cols = Math.Max(1, table.Columns);
            // Columns share the width equally; rows can differ in height and come from the
            // resolved offsets.
            double w = table.Width * scale, h = table.Height * scale;
            double colW = w / cols;
            double[] yTop = table.ResolveRowOffsets();
            // The offsets are read up to yTop[rows] and yTop[row + RowSpan] below, so the array
            // must hold rows + 1 entries, top edges plus the bottom edge.
            for (int i = 0; i < yTop.Length; i++) yTop[i] *= scale;
            Pen grid = table.BorderThickness > 0
                ? new Pen(table.BorderBrush, table.BorderThickness * scale) : null;
            ctx.DrawRectangle(table.SurfaceBrush, null, new Rect(0, 0, w, h));
            // Grid lines are drawn only between ADJACENT spans — never inside a
            // merged span — so vertical edges are suppressed inside a multi-column
            // span and horizontal edges inside a multi-row span.
            if (grid != null)
            {
                // Edge i lies between columns i-1 and i. It is drawn row by row, and only where
                // the two sides belong to different anchors, so it breaks at merged spans.
                for (int i = 1; i < cols; i++)
                {
                    double xx = i * colW;
                    for (int r = 0; r < rows; r++)
                        if (!ReferenceEquals(table.AnchorAt(r, i - 1), table.AnchorAt(r, i)))
                            ctx.DrawLine(grid, new Point(xx, yTop[r]), new Point(xx, yTop[r + 1]));
                }
                for (int j = 1; j < rows; j++)
                {
                    double yy = yTop[j];
                    for (int c = 0; c < cols; c++)
                        if (!ReferenceEquals(table.AnchorAt(j - 1, c), table.AnchorAt(j, c)))
                            ctx.DrawLine(grid, new Point(c * colW, yy), new Point((c + 1) * colW, yy));
                }
                // The outer frame is drawn last, over the ends of the inner segments.
                ctx.DrawRectangle(null, grid, new Rect(0, 0, w, h));
            }
            foreach (var cell in table.Cells)
            {
                // Covered cells sit inside another cell's span; their area is drawn from the
                // anchor using its span size.
                if (cell.IsCovered || string.IsNullOrEmpty(cell.RenderText)) continue;
                var (row, col) = table.PositionOf(cell);
                // For example, with colW = 50 and ColumnSpan = 2, the rect is 100 wide and starts
                // at col × 50.
                var rect = new Rect(col * colW, yTop[row],
                    cell.ColumnSpan * colW, yTop[row + cell.RowSpan] - yTop[row]);
                var typeface = new Typeface(new FontFamily(cell.ResolvedFontFamily),
                    cell.FontStyleValue, cell.FontWeightValue);
                var layout = new FormattedText(cell.RenderText, CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, typeface,
                    cell.ResolvedFontSize * scale, cell.ForegroundBrush)
                {
                    TextAlignment = cell.ResolvedTextAlignment,
                    MaxTextWidth = Math.Max(1, rect.Width - 4 * scale)
                };
                string plain = cell.RenderText;
                bool hasItalic = false;
                foreach (var seg in cell.Segments)
                {
                    // Segments reaching outside the text are skipped so that the Set* calls only
                    // address valid character ranges.
                    if (seg.Start < 0 || seg.Length <= 0 || seg.Start + seg.Length > plain.Length) continue;
                    var weight = seg.Bold ? FontWeight.Bold : FontWeight.Normal;
                    layout.SetFontFamily(new FontFamily(seg.FontFamily), seg.Start, seg.Length);
                    layout.SetFontSize(seg.FontSize * scale, seg.Start, seg.Length);
                    layout.SetFontWeight(weight, seg.Start, seg.Length);
                    layout.SetFontStyle(seg.Italic ? FontStyle.Italic : FontStyle.Normal, seg.Start, seg.Length);
                    // A colour string that cannot be parsed falls back to black instead of failing
                    // the export.
                    layout.SetForegroundBrush(ParseBrush(seg.Foreground), seg.Start, seg.Length);
                    // Per-segment underline so an underlined range shows an underline
                    // in the exported PNG.
                    layout.SetTextDecorations(
                        seg.Underline
                            ? Core.Geometry.TextDecorationStyles.CreateUnderlines(seg.FontSize * scale)
                            : EmptyDecorations,
                        seg.Start, seg.Length);
                    // Per-range synthetic-italic hint: a run that really needs the shear
                    // makes the whole cell text sheared below. Runs whose own family has
                    // a real oblique face are not sheared.
                    hasItalic |= Core.Geometry.SyntheticItalic.Needed(seg.Italic, seg.FontFamily, weight);
                }
                // Vertical text alignment inside the cell rect.
                double cellY;
                // Any value other than Top or Bottom centres the text vertically.
                switch (cell.ResolvedTextVerticalAlignment)
                {
                    case Avalonia.Layout.VerticalAlignment.Top:
                        cellY = rect.Y + 2 * scale; break;
                    case Avalonia.Layout.VerticalAlignment.Bottom:
                        cellY = rect.Bottom - layout.Height - 2 * scale; break;
                    default:
                        cellY = rect.Y + (rect.Height - layout.Height) / 2; break;
                }
                // Synthetic italic: shear the cell text about its vertical centre
                // instead of typesetting at a missing oblique face.
                using var itCell = hasItalic
                    ? ctx.PushTransform(Geometry.SyntheticItalic.ExportMatrix(cellY + layout.Height / 2)) : default(DrawingContext.PushedState?);
                ctx.DrawText(layout, new Point(rect.X + 2 * scale, cellY));
            }
        }

        private static IBrush ParseBrush(string hex)
        {
            try { return new SolidColorBrush(Color.Parse(hex)); }
            catch { return Brushes.Black; }
        }

        private static void DrawText(DrawingContext ctx, TextElement t, double scale)
        {
            // The border is drawn before the content, so the text lies over it.
            Core.Geometry.ElementBorderRenderer.Draw(ctx, t.Border, t.Width, t.Height, scale);
            var typeface = new Typeface(new FontFamily(t.FontFamily),
                t.Italic ? FontStyle.Italic : FontStyle.Normal,
                t.Bold ? FontWeight.Bold : FontWeight.Normal);
            var layout = new FormattedText(t.DisplayText ?? "", CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, t.FontSize * scale, t.ForegroundBrush);
            if (t.Underline) layout.SetTextDecorations(Core.Geometry.TextDecorationStyles.CreateUnderlines(t.FontSize * scale, null, t.LineHeightValue * scale));

            // Alignment width counts only the area alignment may use: Width minus
            // the paddings.
            double contentW = Math.Max(1, (t.Width - t.PaddingLeft - t.PaddingRight) * scale);

            // Math.Max(0, …) keeps text wider than the content area from shifting left past the
            // left padding.
            double AlignDx(double textWidth) => t.TextAlignment switch
            {
                TextAlignment.Center => Math.Max(0, (contentW - textWidth) / 2),
                TextAlignment.Right => Math.Max(0, contentW - textWidth),
                _ => 0
            };

            // Wrapped text gets the configured alignment explicitly, so it is
            // laid out inside the content width instead of defaulting to Left.
            bool wrapped = t.TextWrapping == TextWrapping.Wrap;
            if (wrapped)
            {
                layout.MaxTextWidth = contentW;
                layout.TextAlignment = t.TextAlignment;
            }

            // Non-zero letter spacing is drawn through a TextLayout (line height and
            // letter spacing applied per glyph advance); otherwise the FormattedText
            // above is drawn directly.
            double ox = t.PaddingLeft * scale;
            double oy = t.PaddingTop * scale;
            // Synthetic italic: when the font has no real oblique face for this
            // weight, shear about the text's vertical centre.
            using var itText = Geometry.SyntheticItalic.Needed(t.Italic, t.FontFamily, TextWeight(t))
                ? ctx.PushTransform(Geometry.SyntheticItalic.ExportMatrix(oy + layout.Height / 2)) : default(DrawingContext.PushedState?);
            // This path lays out without wrapping and with left alignment; any horizontal shift
            // comes only from AlignDx.
            if (t.LetterSpacing != 0d)
            {
                var textLayout = new TextLayout(
                    t.DisplayText ?? "", typeface,
                    t.FontSize * scale,
                    t.ForegroundBrush, TextAlignment.Left,
                    TextWrapping.NoWrap, TextTrimming.None,
                    t.Underline ? Core.Geometry.TextDecorationStyles.CreateUnderlines(t.FontSize * scale, null, t.LineHeightValue * scale) : null,
                    FlowDirection.LeftToRight, double.PositiveInfinity,
                    double.PositiveInfinity, t.LineHeightValue * scale,
                    t.LetterSpacing * scale);
                textLayout.Draw(ctx, new Point(ox + (wrapped ? 0 : AlignDx(textLayout.Width)), oy));
                // Returns here so the FormattedText is not drawn a second time.
                return;
            }
            // Wrapped text is aligned via MaxTextWidth + TextAlignment above; unwrapped
            // single-line text is nudged by the alignment dx.
            ctx.DrawText(layout, new Point(ox + (wrapped ? 0 : AlignDx(layout.Width)), oy));
        }

        // Composite weight for the synthetic-italic check: the element's Bold as FontWeight.
        private static FontWeight TextWeight(TextElement t)
            => t.Bold ? FontWeight.Bold : FontWeight.Normal;

        private static void DrawBarcode(DrawingContext ctx, BarcodeElement b, double scale)
        {
            Core.Geometry.ElementBorderRenderer.Draw(ctx, b.Border, b.Width, b.Height, scale);
            double w = b.Width * scale, h = b.Height * scale;
            FormattedText text = null;
            if (b.ShowText && !string.IsNullOrEmpty(b.DisplayValue))
            {
                double fs = Math.Max(1, b.TextFontSize * scale);
                text = new FormattedText(b.DisplayValue, CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(new FontFamily(b.TextFontFamily), FontStyle.Normal, b.TextFontWeightValue),
                    fs, b.BarColorBrush)
                {
                    // Barcode text is limited to the element width and trimmed with an ellipsis
                    // when it is too long.
                    MaxTextWidth = Math.Max(1, w),
                    MaxLineCount = 1,
                    TextAlignment = b.TextAlignment,
                    Trimming = TextTrimming.CharacterEllipsis
                };
            }
            // Text may take at most 60% of the height, so the bars keep at least 40%. For example,
            // h = 100 allows textH ≤ 60 and bars ≥ 40.
            double textH = Math.Min(text?.Height ?? 0, h * 0.6);
            // With text on top, the bars start below it; otherwise the text sits in the bottom
            // textH band.
            double topY = b.TextAtTop ? textH : 0;
            double textY = b.TextAtTop ? 0 : h - textH;

            // When there is no barcode image, only the text (if any) is drawn.
            var img = b.BarcodeImage;
            if (img != null)
            {
                // Keeps the bar area at least 1 px tall.
                double barH = Math.Max(1, h - textH);
                ctx.DrawImage(img, new Rect(0, topY, w, barH));
            }
            if (text != null)
                ctx.DrawText(text, new Point(0, textY));
        }

        private static void DrawImage(DrawingContext ctx, ImageElement im, double scale)
        {
            Core.Geometry.ElementBorderRenderer.Draw(ctx, im.Border, im.Width, im.Height, scale);
            var img = im.Image;
            // When there is no image, only the border is drawn.
            if (img == null) return;
            ctx.DrawImage(img, new Rect(0, 0, im.Width * scale, im.Height * scale));
        }

        private static void DrawShape(DrawingContext ctx, ShapeElement s, double scale)
        {
            double w = s.Width * scale, h = s.Height * scale;
            var pen = s.BorderThickness > 0 ? new Pen(s.BorderBrush, s.BorderThickness * scale) : null;
            switch (s.Shape)
            {
                case ShapeKind.Rectangle:
                    ctx.DrawRectangle(s.FillBrush, pen, new Rect(0, 0, w, h)); break;
                case ShapeKind.Ellipse:
                    ctx.DrawEllipse(s.FillBrush, pen, new Point(w / 2, h / 2), w / 2, h / 2); break;
                case ShapeKind.Triangle:
                {
                    var geo = new StreamGeometry();
                    using (var g = geo.Open())
                    {
                        g.BeginFigure(new Point(w / 2, 0), true);
                        g.LineTo(new Point(w, h), true);
                        g.LineTo(new Point(0, h), true);
                        g.EndFigure(true);
                    }
                    ctx.DrawGeometry(s.FillBrush, pen, geo);
                    break;
                }
                case ShapeKind.Rhombus:
                {
                    var geo = new StreamGeometry();
                    using (var g = geo.Open())
                    {
                        g.BeginFigure(new Point(w / 2, 0), true);
                        g.LineTo(new Point(w, h / 2), true);
                        g.LineTo(new Point(w / 2, h), true);
                        g.LineTo(new Point(0, h / 2), true);
                        g.EndFigure(true);
                    }
                    ctx.DrawGeometry(s.FillBrush, pen, geo);
                    break;
                }
            }
        }

        private static void DrawIcon(DrawingContext ctx, IconSymbolElement icon, double scale)
        {
            var symbol = icon.Symbol;
            if (symbol is null)
            {
                return;
            }

            double w = icon.Width * scale;
            double h = icon.Height * scale;
            // Degenerate sizes are skipped; they would also make the scale below collapse toward
            // zero.
            if (w <= 0.01 || h <= 0.01)
            {
                return;
            }

            IBrush brush = icon.ColorBrush;
            // Rotates about the icon's centre: the centre is moved to the origin, rotated, then
            // moved back.
            using var rotationScope = ctx.PushTransform(Matrix.CreateTranslation(-w / 2, -h / 2) *
                Matrix.CreateRotation(icon.Rotation * System.Math.PI / 180d) *
                Matrix.CreateTranslation(w / 2, h / 2));
            // Icon geometry is defined in a 100 × 100 box and stretched to w × h. For example, w =
            // 200 gives a scale of 2 on X. The pen width is in box units and is stretched with it.
            using var scaleScope = ctx.PushTransform(Matrix.CreateScale(w / 100d, h / 100d));
            var pen = new Pen(brush, IconGeometry.StrokeThickness(icon.LineWeight, icon.Width, icon.Height))
            {
                LineJoin = PenLineJoin.Round,
                LineCap = PenLineCap.Round
            };
            // The stroke layer is drawn first, and the fill layer is painted over it.
            ctx.DrawGeometry(null, pen, IconGeometry.ForSymbol(symbol, IconLayerStyle.Stroke));
            ctx.DrawGeometry(brush, null, IconGeometry.ForSymbol(symbol, IconLayerStyle.Fill));
        }

        private static void DrawLine(DrawingContext ctx, LineElement l, double scale)
        {
            // A floor of 0.5 px keeps a zero or tiny thickness visible.
            var pen = new Pen(l.ColorBrush, Math.Max(l.Thickness * scale, 0.5))
            {
                LineCap = l.StrokeLineCapKind
            };
            if (l.DashArray.Count > 0) pen.DashStyle = new DashStyle(l.DashArray, 0);
            double len = l.Width * scale;
            // With Avalonia's row-vector matrices, the rotation applies first, about the line's
            // centre, which the translation then moves to (Width / 2, 0) as on the canvas.
            using (ctx.PushTransform(Matrix.CreateRotation(l.AngleInRadians)
                                     * Matrix.CreateTranslation(l.Width * scale / 2, 0)))
            {
                ctx.DrawLine(pen, new Point(-len / 2, 0), new Point(len / 2, 0));
            }
        }

        private static void DrawSerial(DrawingContext ctx, SerialElement s, double scale)
        {
            Core.Geometry.ElementBorderRenderer.Draw(ctx, s.Border, s.Width, s.Height, scale);
            var typeface = new Typeface(new FontFamily(s.FontFamily), FontStyle.Normal,
                s.Bold ? FontWeight.Bold : FontWeight.Normal);
            var layout = new FormattedText(s.PreviewValue ?? "", CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, s.FontSize * scale, s.ForegroundBrush);
            // Drawn at the element origin without alignment or padding; PreviewValue is where the
            // per-cell hook can write a serial value.
            ctx.DrawText(layout, new Point(0, 0));
        }
    }
}
