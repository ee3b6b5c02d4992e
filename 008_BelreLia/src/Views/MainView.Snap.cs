using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using BelreLia.Core.Geometry;
using BelreLia.Models;

namespace BelreLia.Views;

/// <summary>
/// 拖动 / 缩放时的吸附与辅助线：对齐线、间距标注、线条端点吸附标记（纸张坐标，线宽保持 1 屏幕像素）。
/// </summary>
public partial class MainView : UserControl
{
    /// <summary>96 DPI 下每毫米的像素数。</summary>
    private const double SnapPxPerMm = 96 / 25.4;

    /// <summary>被拖动元素在拖动开始时的合并外框：(左, 上, 右, 下)。</summary>
    private (double MinX, double MinY, double MaxRight, double MaxBottom) OriginsBounds()
    {
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxRight = double.MinValue, maxBottom = double.MinValue;
        foreach (var (el, origin) in _origins)
        {
            minX = Math.Min(minX, origin.X);
            minY = Math.Min(minY, origin.Y);
            maxRight = Math.Max(maxRight, origin.X + el.Width);
            maxBottom = Math.Max(maxBottom, origin.Y + el.Height);
        }
        return (minX, minY, maxRight, maxBottom);
    }

    /// <summary>可作吸附目标的元素：画布上其余可见元素。</summary>
    private IEnumerable<ElementBase> SnapTargets(IEnumerable<ElementBase> exclude)
    {
        if (Vm is not { } vm) return Enumerable.Empty<ElementBase>();
        var skip = new HashSet<ElementBase>(exclude);
        return vm.Elements.Where(el => !skip.Contains(el) && el.VisibleAndNotEmpty).ToList();
    }

    private void ShowAlignGuides(AlignSnap snap)
    {
        if (Vm is not { } vm) return;
        double t = 1 / Math.Max(vm.ZoomLevel, 0.01);
        if (_alignGuideV is not null)
        {
            _alignGuideV.IsVisible = snap.HasX;
            if (snap.HasX)
            {
                _alignGuideV.Width = t;
                _alignGuideV.Height = vm.PageHeightPx;
                Canvas.SetLeft(_alignGuideV, snap.GuideX - t / 2);
                Canvas.SetTop(_alignGuideV, 0);
            }
        }
        if (_alignGuideH is not null)
        {
            _alignGuideH.IsVisible = snap.HasY;
            if (snap.HasY)
            {
                _alignGuideH.Width = vm.PageWidthPx;
                _alignGuideH.Height = t;
                Canvas.SetLeft(_alignGuideH, 0);
                Canvas.SetTop(_alignGuideH, snap.GuideY - t / 2);
            }
        }
    }

    /// <summary>收起对齐线与间距标注。</summary>
    private void HideAlignGuides()
    {
        if (_alignGuideV is not null) _alignGuideV.IsVisible = false;
        if (_alignGuideH is not null) _alignGuideH.IsVisible = false;
        HideSpacingGuides();
    }

    /// <summary>与上下左右最近邻元素的间距（毫米），最多 4 条。</summary>
    private void ShowSpacingGuides(ElementBounds moving, IEnumerable<ElementBase> exclude)
    {
        if (Vm is not { } vm || _spacingLines is null || _spacingLabels is null) return;
        var guides = SpacingGuideFinder.Find(moving, SnapTargets(exclude));
        double t = 1 / Math.Max(vm.ZoomLevel, 0.01);
        for (int i = 0; i < _spacingLines.Length; i++)
        {
            var line = _spacingLines[i];
            var label = i < _spacingLabels.Length ? _spacingLabels[i] : null;
            bool show = i < guides.Count;
            if (line is not null) line.IsVisible = show;
            if (label is not null) label.IsVisible = show;
            if (!show) continue;
            var g = guides[i];
            var from = g.IsHorizontal ? new Point(g.From, g.At) : new Point(g.At, g.From);
            var to = g.IsHorizontal ? new Point(g.To, g.At) : new Point(g.At, g.To);
            if (line is not null)
            {
                line.StartPoint = from;
                line.EndPoint = to;
                line.StrokeThickness = t;
            }
            if (label is not null)
            {
                label.Text = $"{g.Distance / SnapPxPerMm:0.#}";
                label.FontSize = 10 * t;
                Canvas.SetLeft(label, (from.X + to.X) / 2 + 2 * t);
                Canvas.SetTop(label, (from.Y + to.Y) / 2 + 2 * t);
            }
        }
    }

    private void HideSpacingGuides()
    {
        if (_spacingLines is not null)
            foreach (var line in _spacingLines)
                if (line is not null) line.IsVisible = false;
        if (_spacingLabels is not null)
            foreach (var label in _spacingLabels)
                if (label is not null) label.IsVisible = false;
    }

    /// <summary>线条端点吸附到其他元素的端点 / 边上最近点；吸附时显示标记。</summary>
    private Point SnapLinePoint(Point p, LineElement line)
    {
        if (Vm is not { IsSnapEnabled: true } vm)
        {
            HideSnapMarker();
            return p;
        }
        var hit = ElementSnap.FindSnapPoint(p, line, vm.Elements.Where(el => el.VisibleAndNotEmpty), vm.ZoomLevel);
        if (hit is not { } snapped)
        {
            HideSnapMarker();
            return p;
        }
        if (_snapMarker is not null)
        {
            double t = 1 / Math.Max(vm.ZoomLevel, 0.01);
            double size = 8 * t;
            _snapMarker.Width = size;
            _snapMarker.Height = size;
            _snapMarker.StrokeThickness = t;
            Canvas.SetLeft(_snapMarker, snapped.X - size / 2);
            Canvas.SetTop(_snapMarker, snapped.Y - size / 2);
            _snapMarker.IsVisible = true;
        }
        return snapped;
    }

    private void HideSnapMarker()
    {
        if (_snapMarker is not null) _snapMarker.IsVisible = false;
    }

    /// <summary>缩放把手拖动的边吸附到对齐目标（只动正在拖的那条边）。</summary>
    private ElementBounds SnapResizeResult(ElementBounds r, ElementBase el)
    {
        if (Vm is not { IsSnapEnabled: true } vm || _handleDir is not { } dir)
        {
            HideAlignGuides();
            return r;
        }
        var xProbe = dir.Contains('L') ? SnapProbe.Left : dir.Contains('R') ? SnapProbe.Right : SnapProbe.None;
        var yProbe = el.HorizontalResizeOnly ? SnapProbe.None
            : dir.Contains('T') ? SnapProbe.Top : dir.Contains('B') ? SnapProbe.Bottom : SnapProbe.None;
        var snap = ElementAlignSnap.Find(r, xProbe, yProbe, SnapTargets(new[] { el }),
            vm.PageWidthPx, vm.PageHeightPx, vm.ZoomLevel,
            ManualGuideCoordinates(true), ManualGuideCoordinates(false));
        double x = r.X, y = r.Y, w = r.Width, h = r.Height;
        if (snap.HasX)
        {
            if (xProbe == SnapProbe.Left) { x += snap.Dx; w -= snap.Dx; }
            else w += snap.Dx;
        }
        if (snap.HasY)
        {
            if (yProbe == SnapProbe.Top) { y += snap.Dy; h -= snap.Dy; }
            else h += snap.Dy;
        }
        // A snap that would collapse the element is not taken.
        if (w < MinElementSize || h < MinElementSize)
        {
            HideAlignGuides();
            return r;
        }
        ShowAlignGuides(snap);
        return new ElementBounds(x, y, w, h);
    }
}
