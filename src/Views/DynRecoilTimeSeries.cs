using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using KeyMouseMapper.Models;

namespace KeyMouseMapper.Views;

/// <summary>
/// 时间序列视图（类 MATLAB）：横轴 = 发射时间 ms，纵轴 = 归一化尺度（按百分比标注），
/// 两条折线分别 = Rx 累计 / Ry 累计。
/// 滚轮=横向缩放 · Shift+滚轮=纵向缩放 · 右键拖动=横向移动 · 单击脉冲=选中。
/// </summary>
public class DynRecoilTimeSeries : FrameworkElement
{
    /// <summary>
    /// Fractional ms values are allowed because panning and zooming move this continuously.
    /// </summary>
    private double _t0;        // 视图左端对应的发射时间（ms）
    private double _vCenter;   // 纵轴中心（归一化尺度）
    private bool _panning;
    private Point _panLast;

    private const double PadLeft = 46;
    private const double PadBottom = 18;

    public System.Windows.Media.Brush BgBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0x0F, 0x14, 0x1F));
    public System.Windows.Media.Brush GridBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0x22, 0x2C, 0x3D));
    public System.Windows.Media.Brush AxisBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0x3B, 0x4A, 0x63));
    public System.Windows.Media.Brush XBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0x60, 0xA5, 0xFA));
    public System.Windows.Media.Brush YBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0xFB, 0x92, 0x3C));
    public System.Windows.Media.Brush TickBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0x4B, 0x55, 0x63));
    public System.Windows.Media.Brush TextBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0xA8, 0xB3, 0xC7));
    public System.Windows.Media.Brush HintBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));

    public DynRecoilTimeSeries()
    {
        // Must stay focusable so the click handler's Focus() routes arrow keys to OnKeyDown.
        Focusable = true;
        // Curves and labels far outside the view are still drawn, so clipping keeps them inside
        // the control.
        ClipToBounds = true;
    }

    #region 对外接口
    public event Action<int>? SelectionChanged;
    public event Action? ViewChanged;

    public IReadOnlyList<DynSeriesPoint> Series
    {
        get => _series;
        set
        {
            // A null series becomes an empty list, so later code never null-checks the list
            // itself.
            _series = value ?? new List<DynSeriesPoint>();
            // A selection past the end of the new series is dropped rather than clamped.
            if (_sel >= _series.Count) _sel = -1;
            InvalidateVisual();
        }
    }
    private IReadOnlyList<DynSeriesPoint> _series = new List<DynSeriesPoint>();

    public int Rpm
    {
        get => _rpm;
        // Clamped to at least 1 so IntervalMs never divides by zero.
        set { _rpm = Math.Max(1, value); InvalidateVisual(); }
    }
    private int _rpm = 600;

    public int SelectedIndex => _sel;

    public void SetSelected(int index, bool raise = true)
    {
        int v = index >= 0 && index < _series.Count ? index : -1;
        // Returns early when nothing changed, so no redundant SelectionChanged fires. Callers
        // syncing from outside pass raise=false.
        if (v == _sel) return;
        _sel = v;
        InvalidateVisual();
        if (raise) SelectionChanged?.Invoke(_sel);
    }

    public void Refresh() => InvalidateVisual();

    /// <summary>
    /// For example, 600 rpm gives 100 ms per shot. Shot i is plotted at (i+1)·IntervalMs.
    /// </summary>
    public double IntervalMs => 60000.0 / Math.Max(1, _rpm);
    public double TotalMs => (_series?.Count ?? 0) * IntervalMs;
    #endregion

    #region 视图变换
    private int _sel = -1;
    private double _k = 0.08;        // 横轴：像素 / ms
    private double _vScale = 2000;   // 纵轴：像素 / 单位尺度
    private double Tx(double ms) => PadLeft + (ms - _t0) * _k;
    private double Ty(double v) => ActualHeight / 2 - (v - _vCenter) * _vScale;
    private double Vx(double px) => (px - PadLeft) / _k + _t0;
    private double Vy(double py) => _vCenter + (ActualHeight / 2 - py) / _vScale;

    /// <summary>自动视野：横轴铺满发射总时长，纵轴以 0 为中心、按最大累计量留出余量。</summary>
    public void FitAll()
    {
        if (ActualWidth < 40 || ActualHeight < 40) { InvalidateVisual(); return; }
        double total = TotalMs;
        // With no shots, the time axis shows a 600 ms span.
        if (total <= 0) { _t0 = 0; _k = ActualWidth / 600.0; _vCenter = 0.0; _vScale = ActualHeight / 0.02; }
        else
        {
            // Leaves a 4% lead before time 0 and fits 110% of the total across the width. For
            // example, 3000 ms gives _t0 = -120 and _k = width / 3300.
            _t0 = -total * 0.04;
            _k = ActualWidth / (total * 1.1);
        }
        double peak = 0;
        foreach (var p in _series) if (p != null) peak = Math.Max(peak, Math.Max(Math.Abs(p.Rx), Math.Abs(p.Ry)));
        // The range spans ±1.1·peak around 0, at least 0.02 in total. 26 px of height are held
        // back as margin.
        double vr = Math.Max(peak * 2.2, 0.02);
        _vCenter = 0.0;
        _vScale = (ActualHeight - 26) / vr;
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    /// <summary>横向缩放（以视图中心为锚点）。</summary>
    public void ZoomX(double factor)
    {
        if (ActualWidth < 10) return;
        double anchor = Vx(ActualWidth / 2);
        // Horizontal scale is kept within 0.001–50 px per ms.
        _k = Math.Max(0.001, Math.Min(_k * factor, 50.0));
        _t0 = anchor - (ActualWidth / 2 - PadLeft) / _k;
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    public void ZoomAt(Point p, double factor, bool vertical)
    {
        if (vertical)
        {
            // The value under the cursor stays at the same screen row after zooming.
            double vAnchor = Vy(p.Y);
            // Vertical scale is kept within 50–20,000,000 px per unit.
            _vScale = Math.Max(50, Math.Min(_vScale * factor, 20_000_000));
            _vCenter = vAnchor - (ActualHeight / 2 - p.Y) / _vScale;
        }
        else
        {
            double tAnchor = Vx(p.X);
            _k = Math.Max(0.001, Math.Min(_k * factor, 50.0));
            _t0 = tAnchor - (p.X - PadLeft) / _k;
        }
        InvalidateVisual();
        ViewChanged?.Invoke();
    }
    #endregion

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Too small to lay out anything.
        if (w < 4 || h < 4) return;
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var mono = new Typeface("Consolas");

        dc.DrawRectangle(BgBrush, null, new Rect(0, 0, w, h));

        double left = PadLeft, bottom = PadBottom;
        double plotW = Math.Max(10, w - left - 8), plotH = Math.Max(10, h - bottom - 8);

        DrawGrid(dc, left, plotW, plotH, dpi, mono);
        DrawShotTicks(dc, left, plotH, dpi, mono);

        // 累计轨迹
        var ptsX = new List<Point> { new(Tx(0), Ty(0)) };
        var ptsY = new List<Point> { new(Tx(0), Ty(0)) };
        for (int i = 0; i < _series.Count; i++)
        {
            var p = _series[i];
            // Null shots leave a gap in the polyline rather than a zero point.
            if (p == null) continue;
            double tms = (i + 1) * IntervalMs;
            ptsX.Add(new Point(Tx(tms), Ty(p.Rx)));
            ptsY.Add(new Point(Tx(tms), Ty(p.Ry)));
        }
        DrawCurve(dc, ptsX, XBrush);
        DrawCurve(dc, ptsY, YBrush);

        // 选中标记（空发没有数据可标）
        if (_sel >= 0 && _sel < _series.Count && _series[_sel] != null)
        {
            double tms = (_sel + 1) * IntervalMs;
            double px = Tx(tms);
            var vp = new Pen(new SolidColorBrush(Color.FromArgb(200, 0xF8, 0x71, 0x71)), 1.6)
            { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };
            dc.DrawLine(vp, new Point(px, 4), new Point(px, plotH + 6));
            var pt = _series[_sel];
            var d = new Pen(Brushes.White, 1.6);
            dc.DrawEllipse(null, d, new Point(px, Ty(pt.Rx)), 4, 4);
            dc.DrawEllipse(null, d, new Point(px, Ty(pt.Ry)), 4, 4);
            var ft = new FormattedText(
                $"第 {_sel + 1} 发 · t={tms:0}ms · Rx={pt.Rx:0.0000} · Ry={pt.Ry:0.0000} · I={pt.Intensity:0.0#}",
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, mono, 11, TextBrush, dpi);
            // The label follows the marker but is pulled left so it never overflows the right
            // edge, and never further left than the plot.
            dc.DrawText(ft, new Point(Math.Min(px + 8, Math.Max(left, w - ft.Width - 8)), 4));
        }

        // 光标速读
        if (!double.IsNaN(_hover.X) && _hover.X >= left && _hover.X <= left + plotW)
        {
            var cursor = new Pen(HintBrush, 1);
            cursor.DashStyle = new DashStyle(new double[] { 2, 3 }, 0);
            dc.DrawLine(cursor, new Point(_hover.X, 2), new Point(_hover.X, plotH + 4));
            double tAt = Vx(_hover.X);
            CumAt(tAt, out double cx, out double cy);
            var readout = new FormattedText(
                $"t={tAt:0}ms   Rx={cx:0.0000} ({cx * 1920:0.#}px)   Ry={cy:0.0000} ({cy * 1080:0.#}px)",
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, mono, 11, TextBrush, dpi);
            // Keeps the readout box inside the control on both sides.
            double rx = Math.Min(Math.Max(2, _hover.X + 8), Math.Max(2, w - readout.Width - 10));
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(220, 0x0B, 0x10, 0x1A)), null,
                new Rect(rx - 4, h - bottom - readout.Height - 8, readout.Width + 8, readout.Height + 6));
            dc.DrawText(readout, new Point(rx, h - bottom - readout.Height - 5));
            dc.DrawEllipse(XBrush, null, new Point(_hover.X, Ty(cx)), 3, 3);
            dc.DrawEllipse(YBrush, null, new Point(_hover.X, Ty(cy)), 3, 3);
        }

        // 左上图例
        var lbx = new FormattedText("Rx 累计", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, mono, 10, XBrush, dpi);
        dc.DrawRectangle(XBrush, null, new Rect(6, 8, 10, 3));
        dc.DrawText(lbx, new Point(20, 3));
        var lby = new FormattedText("Ry 累计", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, mono, 10, YBrush, dpi);
        dc.DrawRectangle(YBrush, null, new Rect(6, 22, 10, 3));
        dc.DrawText(lby, new Point(20, 17));
    }

    /// <summary>
    /// Linear interpolation of the cumulative offset at time t. Segment i covers [i·interval,
    /// (i+1)·interval] and runs from the previous value to shot i's value. For example, interval
    /// 100 and t = 250 lands halfway between shots 2 and 3. Times ≤ 0 give 0, and times past the
    /// end give the last value.
    /// </summary>
    private void CumAt(double t, out double x, out double y)
    {
        x = 0; y = 0;
        double interval = IntervalMs;
        if (interval <= 0 || _series.Count == 0) return;
        double px = 0, py = 0;
        for (int i = 0; i < _series.Count; i++)
        {
            var p = _series[i];
            if (p == null) continue;
            double tms = i * interval;
            if (t <= tms) { x = px; y = py; return; }
            double f = Math.Min(1, (t - tms) / interval);
            x = px + (p.Rx - px) * f;
            y = py + (p.Ry - py) * f;
            // Only a completed segment becomes the new base. A partial one is already the answer.
            if (f >= 1) { px = p.Rx; py = p.Ry; } else return;
        }
    }

    /// <summary>坐标网格：X=1–2–5 时间步进，Y=归一化尺度（按百分比标注）。</summary>
    private static readonly double[] XSteps = { 10, 20, 50, 100, 200, 250, 500, 1000, 2000, 5000 };
    private static readonly double[] YSteps = { 0.0005, 0.001, 0.002, 0.005, 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1.0 };

    private void DrawGrid(DrawingContext dc, double left, double plotW, double plotH, double dpi, Typeface mono)
    {
        double xstep = XSteps[XSteps.Length - 1];
        // Picks the smallest step that is at least 64 px apart, falling back to the largest. For
        // example, _k = 0.08 gives 1000 ms (80 px).
        foreach (var s in XSteps) if (s * _k >= 64) { xstep = s; break; }
        double ystep = YSteps[YSteps.Length - 1];
        // Same rule with 34 px. For example, _vScale = 2000 gives 0.02, labelled 2%.
        foreach (var s in YSteps) if (s * _vScale >= 34) { ystep = s; break; }

        var fineGrid = new Pen(GridBrush, 1) { DashStyle = new DashStyle(new double[] { 2, 4 }, 0) };
        fineGrid.Freeze();
        // Starts on a multiple of the step at or left of the plot edge, so grid lines sit on round
        // values.
        double v0 = Math.Floor(Vx(left) / xstep) * xstep;
        for (double v = v0; ; v += xstep)
        {
            double px = Tx(v);
            if (px > left + plotW + 1) break;
            if (px >= left - 1)
            {
                dc.DrawLine(fineGrid, new Point(px, 2), new Point(px, plotH + 6));
                var ft = new FormattedText(v.ToString("0"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    mono, 9, HintBrush, dpi);
                dc.DrawText(ft, new Point(px - ft.Width / 2, plotH + 8));
            }
            // Bounds the loop to about 400 lines at extreme zoom-out.
            if (v > v0 + xstep * 400) break;
        }

        double ymin = Vy(plotH + 4), ymax = Vy(2);
        double y0 = Math.Floor(ymin / ystep) * ystep;
        for (double v = y0; ; v += ystep)
        {
            double py = Ty(v);
            // Values climb upward on screen, so this stops once past the top.
            if (py < -1) break;
            if (py <= plotH + 6)
            {
                dc.DrawLine(fineGrid, new Point(left, py), new Point(left + plotW, py));
                var ft = new FormattedText((v * 100).ToString("0.##") + "%", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    mono, 9, HintBrush, dpi);
                dc.DrawText(ft, new Point(left - ft.Width - 4, py - ft.Height / 2));
            }
            if (v > ymax + ystep * 200) break;
        }

        var axis = new Pen(AxisBrush, 1.2);
        double pz = Ty(0);
        if (pz >= 2 && pz <= plotH + 6) dc.DrawLine(axis, new Point(left, pz), new Point(left + plotW, pz));
        // 绘图区边框
        dc.DrawRectangle(null, new Pen(AxisBrush, 1), new Rect(left, 2, plotW, plotH + 4));
    }

    private void DrawShotTicks(DrawingContext dc, double left, double plotH, double dpi, Typeface mono)
    {
        if (_series.Count == 0) return;
        double interval = IntervalMs;
        // Shot numbers only appear when there are at most 40 shots and ticks are at least 18 px
        // apart.
        bool labels = _series.Count <= 40 && interval * _k >= 18;
        for (int i = 0; i < _series.Count; i++)
        {
            double tms = (i + 1) * interval;
            double px = Tx(tms);
            // Ticks outside the visible plot are skipped.
            if (px < left - 2 || px > ActualWidth - 2) continue;
            var p = new Pen(TickBrush, 1);
            dc.DrawLine(p, new Point(px, 2), new Point(px, plotH + 4));
            if (labels)
            {
                var ft = new FormattedText((i + 1).ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    mono, 9, HintBrush, dpi);
                dc.DrawText(ft, new Point(px - ft.Width / 2, 4));
            }
        }
    }

    private static void DrawCurve(DrawingContext dc, List<Point> pts, Brush brush)
    {
        if (pts.Count < 2) return;
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // Open, unfilled polyline.
            c.BeginFigure(pts[0], false, false);
            for (int i = 1; i < pts.Count; i++) c.LineTo(pts[i], true, false);
        }
        g.Freeze();
        var pen = new Pen(brush, 2) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    private Point _hover = new Point(double.NaN, double.NaN);

    private int HitShot(Point p)
    {
        if (_series.Count == 0) return -1;
        // Only a tick within 12 px of the click counts. Otherwise -1 is returned and the selection
        // is kept.
        double best = 12;
        int besti = -1;
        double interval = IntervalMs;
        for (int i = 0; i < _series.Count; i++)
        {
            double px = Tx((i + 1) * interval);
            double d = Math.Abs(p.X - px);
            if (d < best) { best = d; besti = i; }
        }
        return besti;
    }

    // —— 交互 ——————————————————————————————————————————————————
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = e.GetPosition(this);
        if (_panning)
        {
            // Dragging right moves the view to earlier times. The vertical position is left alone.
            _t0 -= (p.X - _panLast.X) / _k;   // 仅横向移动
            _panLast = p;
            InvalidateVisual();
            ViewChanged?.Invoke();
            return;
        }
        // The hover readout updates only while not panning.
        _hover = p;
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = new Point(double.NaN, double.NaN);
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Focus();
        int hit = HitShot(e.GetPosition(this));
        // A miss leaves the current selection as is.
        if (hit >= 0) SetSelected(hit, true);
        e.Handled = true;
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonDown(e);
        _panning = true;
        _panLast = e.GetPosition(this);
        // Capture keeps the drag alive outside the control and makes sure the button-up arrives.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        if (_panning)
        {
            _panning = false;
            ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // A capture lost mid-drag (window switch) brings no button-up, so the drag ends here.
        _panning = false;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        bool vertical = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        ZoomAt(e.GetPosition(this), e.Delta > 0 ? 1.2 : 1 / 1.2, vertical);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Arrow keys step the selection without wrapping. With nothing selected, they do nothing.
        if (e.Key == Key.Left && _sel > 0) { SetSelected(_sel - 1, true); e.Handled = true; }
        else if (e.Key == Key.Right && _sel >= 0 && _sel < _series.Count - 1) { SetSelected(_sel + 1, true); e.Handled = true; }
    }
}
