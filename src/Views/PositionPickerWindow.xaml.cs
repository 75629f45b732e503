/*
 * A WPF dialog that draws a letterboxed phone screen at the scheme's reference aspect ratio and
 * lets the user pick normalized 0..1 positions on it, in one of two modes chosen by the
 * constructor used. Pick builds the point-picking window: clicks, drags and arrow keys move one
 * point or a start/end pair, and OK packs them into a PickResult. EditMacro builds the macro
 * window: it edits a cloned list of macro actions through a step list, parameter boxes and
 * draggable canvas dots, and writes the list back to the component only on save. Both modes share
 * the _screen rectangle computed by RedrawPad, the ToPad/PadToNorm conversions, zoom and the
 * background image. Hit tests and drawing return early until RedrawPad has run with a measured
 * Pad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using KeyMouseMapper.Models;

namespace KeyMouseMapper.Views;

public partial class PositionPickerWindow : Window
{
    /// <summary>
    /// True only when built through the macro constructor; RedrawMark, UpdateReadout, mouse
    /// handling, Nudge and OK all branch on it.
    /// </summary>
    private bool _macroMode;
    private ComponentModel? _macroComp;
    private SchemeModel?    _macroScheme;
    /// <summary>
    /// Re-entrancy guard: set while code fills the list or the parameter boxes, so the resulting
    /// SelectionChanged/LostFocus events do not commit half-filled values back into an action.
    /// </summary>
    private bool _mSuppress;
    /// <summary>
    /// Whether the last grabbed dot was a swipe end point. It is not reset on mouse up, so
    /// arrow-key nudges keep moving the same end of the selected swipe.
    /// </summary>
    private bool _mDragEnd;
    /// <summary>
    /// Name the component had on entry; used when the name box is left blank at save.
    /// </summary>
    private string _mOrigName = "";

    /// <summary>
    /// Working copy of the actions, cloned in the constructor, so Cancel leaves the component's own
    /// list untouched.
    /// </summary>
    private List<MacroActModel> _macroActs = new();
    private string _macroName = "";
    /// <summary>
    /// Index into _macroActs of the selected step, or -1 for none.
    /// </summary>
    private int _mActSel  = -1;
    /// <summary>
    /// Action index whose dot is being dragged, or -1 when no drag is in progress.
    /// </summary>
    private int _mDragIdx = -1;

    private readonly SchemeModel?    _scheme;
    private readonly ComponentModel? _self;
    /// <summary>
    /// In pick mode, true when a start and an end point are edited (a swipe), false for a single
    /// point.
    /// </summary>
    private readonly bool _twoPoints;

    /// <summary>
    /// Pick-mode coordinates, normalized to the screen rectangle and kept in 0..1 by Clamp01 or
    /// PadToNorm on every write.
    /// </summary>
    private float _x, _y, _x2, _y2;

    /// <summary>
    /// Decoded background image, or null when none is set or loading failed; EnsureBackground
    /// refreshes it.
    /// </summary>
    private ImageSource? _bg;

    /// <summary>
    /// Set on mouse down inside the pad and cleared on mouse up, or on leave once the button is
    /// released.
    /// </summary>
    private bool _dragging;

    /// <summary>
    /// Which of the two pick-mode points clicks and keys move: false for the start point, true for
    /// the end point.
    /// </summary>
    private bool _targetEnd;

    /// <summary>
    /// Set only by OK in pick mode; Pick returns it to the caller.
    /// </summary>
    private PickResult? _result;
    /// <summary>
    /// Dots drawn for other macro steps: passed in by the caller in pick mode, rebuilt from
    /// _macroActs in macro mode.
    /// </summary>
    private IReadOnlyList<Mark>? _marks;

    /// <summary>
    /// Distance in pad pixels within which a click or hover counts as hitting a dot.
    /// </summary>
    private const double HitRadius = 16;

    /// <summary>
    /// Picked coordinates returned by Pick; X2/Y2 carry the end point and are also copied when only
    /// one point was picked.
    /// </summary>
    public sealed class PickResult
    {
        public float X, Y, X2, Y2;
    }

    /// <summary>
    /// One numbered dot on the canvas, with normalized X/Y, an optional label that replaces the
    /// step number, and whether it is a swipe's end point.
    /// </summary>
    public sealed class Mark
    {
        public int Seq;
        public float X, Y;
        public string? Label;
        public bool IsEnd;
        /// <summary>
        /// Index of the macro action the dot belongs to; drawing and hit tests in macro mode skip
        /// dots left at -1.
        /// </summary>
        public int ActIndex = -1;
    }

    /// <summary>
    /// Set just before a successful macro save closes the window; EditMacro reports it.
    /// </summary>
    public bool MacroSaved { get; private set; }

    /// <summary>
    /// Bounds-checked lookup, so stale or -1 indices give null instead of throwing.
    /// </summary>
    private MacroActModel? M_ActByIndex(int i) => i < 0 || i >= _macroActs.Count ? null : _macroActs[i];

    private MacroActModel? M_Selected => M_ActByIndex(_mActSel);

    /// <summary>
    /// Opens the macro editor modally over owner and returns whether the user saved. A null
    /// component returns false without showing anything.
    /// </summary>
    public static bool EditMacro(Window owner, ComponentModel comp, SchemeModel? scheme)
    {
        if (comp == null) return false;
        var wnd = new PositionPickerWindow(scheme, comp, true) { Owner = owner };
        wnd.ShowDialog();
        return wnd.MacroSaved;
    }

    /// <summary>
    /// Macro-mode constructor: copies name and actions out of the component, shows the macro
    /// panels, hides the start/end toggle, and selects the first step if there is one.
    /// </summary>
    public PositionPickerWindow(SchemeModel? scheme, ComponentModel macroComp, bool macroMode)
    {
        InitializeComponent();

        _macroMode   = macroMode;
        _macroScheme = scheme;
        _macroComp   = macroComp;
        _scheme      = scheme;
        _self        = macroComp;
        _macroName   = macroComp.Name ?? "";
        _mOrigName   = _macroName;
        // A null MacroActs list is treated as empty.
        foreach (var act in macroComp.MacroActs ?? new List<MacroActModel>())
            _macroActs.Add(act.Clone());

        MacroPanel.Visibility    = Visibility.Visible;
        MacroSeqPanel.Visibility = Visibility.Visible;
        RowTarget.Visibility     = Visibility.Collapsed;

        TxtTitle.Text = "编辑宏动作";
        TxtSub.Text   = "左：加动作 / 调参数；中：你的手机画面（按住圆点直接拖就能改位置）；右：动作序列。";
        BtnOk.Content     = "保存到组件";
        BtnCancel.Content = "取消";

        // Adds one button per MacroOp value plus the stick direction choices, before the list is
        // filled and M_ShowParams selects a direction.
        M_BuildAddButtons();
        M_TxtName.Text = _macroName;
        M_RefreshList(_macroActs.Count > 0 ? 0 : -1);

        // Pad sizes are only known after layout, so the first SyncPadSize and RedrawPad wait for
        // Loaded; focus goes to the pad so arrow keys nudge straight away.
        Loaded += (_, _) =>
        {
            SyncPadSize();
            UpdateZoomText();
            RedrawPad();
            Pad.Focus();
        };
    }

    /// <summary>
    /// Creates an add button for every MacroOp value, tagged with the op so M_AddBtn_Click can tell
    /// which was pressed; the optional "BtnSm" style is applied only when it resolves.
    /// </summary>
    private void M_BuildAddButtons()
    {
        foreach (string dir in MacroActModel.StickDirNames)
            M_CmbStickDir.Items.Add(dir);

        foreach (var op in Enum.GetValues<MacroOp>())
        {
            var btn = new Button
            {
                Content = MacroActModel.OpName(op), Tag = op,
                Margin  = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(9, 7, 9, 7),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                HorizontalAlignment        = HorizontalAlignment.Stretch
            };
            if (TryFindResource("BtnSm") is Style st) btn.Style = st;
            btn.Click += M_AddBtn_Click;
            M_AddPanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// Saves the current step's typed values first, then appends the new action and selects it, so
    /// the edit lands on the old step rather than the new one.
    /// </summary>
    private void M_AddBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: MacroOp op }) return;

        M_CommitParams();
        _macroActs.Add(MacroActModel.CreateDefault(op));
        // A Tap is always followed by an automatic 10 ms Wait step, so adding one Tap grows the
        // list by two.
        if (op == MacroOp.Tap)
            _macroActs.Add(new MacroActModel { Op = MacroOp.Wait, DurMs = 10 });
        M_RefreshList(_macroActs.Count - 1);
        MacroRebuildMarks();
        RedrawPad();
    }

    /// <summary>
    /// Renumbers every action 1..n, rebinds the list to a fresh snapshot so the rows redraw, picks
    /// a valid selection and refreshes the parameter panel and dots.
    /// </summary>
    private void M_RefreshList(int selectIndex)
    {
        // Seq is the 1-based number the list and dots show; it must be rewritten after every
        // insert, delete or swap.
        for (int i = 0; i < _macroActs.Count; i++) _macroActs[i].Seq = i + 1;

        // Changing ItemsSource and SelectedIndex raises SelectionChanged; suppression stops that
        // handler from redoing the work here.
        _mSuppress = true;
        M_StepList.ItemsSource = _macroActs.ToList();
        M_StepCount.Text = _macroActs.Count == 0
            ? "共 0 步　·　从上面点一个动作开始"
            : "共 " + _macroActs.Count + " 步　·　顺序即执行顺序";
        // An out-of-range request falls back to the last step, or to -1 on an empty list; for
        // example, with 3 steps a request for 5 selects index 2.
        int sel = selectIndex >= 0 && selectIndex < _macroActs.Count
            ? selectIndex
            : (_macroActs.Count > 0 ? _macroActs.Count - 1 : -1);
        M_StepList.SelectedIndex = sel;
        _mActSel   = sel;
        _mSuppress = false;

        M_ShowParams();
        MacroRebuildMarks();
        RedrawMark();
    }

    /// <summary>
    /// Rebinds the list after a single step changed so its row text updates, keeping the same
    /// selection and restoring the caller's suppression state rather than clearing it.
    /// </summary>
    private void M_RefreshCurrentRow()
    {
        int sel   = _mActSel;
        // Saved rather than forced to false, because callers such as MacroPadUp may already be
        // inside a suppressed section.
        bool prev = _mSuppress;
        _mSuppress = true;
        M_StepList.ItemsSource   = _macroActs.ToList();
        M_StepList.SelectedIndex = sel;
        _mSuppress = prev;
        MacroRebuildMarks();
        RedrawMark();
    }

    /// <summary>
    /// Selection from the user: updates _mActSel and shows that step's values. It does not commit
    /// the previous step's boxes; those are saved by LostFocus or Enter.
    /// </summary>
    private void M_StepList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_mSuppress) return;
        int i = M_StepList.SelectedIndex;
        _mActSel = i >= 0 && i < _macroActs.Count ? i : -1;
        M_ShowParams();
        RedrawMark();
    }

    /// <summary>
    /// Swaps the selected step with the one above it and keeps the moved step selected; the first
    /// step, or no selection, does nothing.
    /// </summary>
    private void M_BtnUp_Click(object sender, RoutedEventArgs e)
    {
        int i = _mActSel;
        if (i <= 0 || i >= _macroActs.Count) return;
        M_CommitParams();
        (_macroActs[i - 1], _macroActs[i]) = (_macroActs[i], _macroActs[i - 1]);
        M_RefreshList(i - 1);
    }

    /// <summary>
    /// Mirror of the up button: swaps with the next step; the last step cannot move down.
    /// </summary>
    private void M_BtnDown_Click(object sender, RoutedEventArgs e)
    {
        int i = _mActSel;
        if (i < 0 || i + 1 >= _macroActs.Count) return;
        M_CommitParams();
        (_macroActs[i + 1], _macroActs[i]) = (_macroActs[i], _macroActs[i + 1]);
        M_RefreshList(i + 1);
    }

    /// <summary>
    /// Removes the selected step and selects the step that moved into its place, or the new last
    /// one. Deleting the only step leaves -1.
    /// </summary>
    private void M_BtnDel_Click(object sender, RoutedEventArgs e)
    {
        int i = _mActSel;
        if (i < 0 || i >= _macroActs.Count) return;
        _macroActs.RemoveAt(i);
        M_RefreshList(Math.Min(i, _macroActs.Count - 1));
    }

    /// <summary>
    /// Asks for confirmation through UiBox before emptying the list; an empty list skips the
    /// prompt.
    /// </summary>
    private void M_BtnClear_Click(object sender, RoutedEventArgs e)
    {
        if (_macroActs.Count == 0) return;
        if (UiBox.Show(this, "确定要清空这个宏的全部 " + _macroActs.Count + " 个动作吗？", "清空宏",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        _macroActs.Clear();
        M_RefreshList(-1);
    }

    /// <summary>
    /// Tracks the typed name and shows it in the title; the stored name is only trimmed and written
    /// at save time.
    /// </summary>
    private void M_TxtName_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent is still creating controls, before this
        // field is assigned.
        if (M_TxtName == null) return;
        _macroName = M_TxtName.Text ?? "";
        TxtTitle.Text = string.IsNullOrWhiteSpace(_macroName) ? "编辑宏动作" : "编辑宏动作 · " + _macroName.Trim();
    }

    /// <summary>
    /// Fills the parameter boxes from the selected action and shows only the rows its op uses; with
    /// no selection a hint is shown instead. Runs suppressed so filling the boxes does not commit
    /// them back.
    /// </summary>
    private void M_ShowParams()
    {
        bool prev = _mSuppress;
        _mSuppress = true;

        var act = M_Selected;
        if (act == null)
        {
            M_ParamPanel.Visibility = Visibility.Collapsed;
            M_ParamHint.Visibility  = Visibility.Visible;
            _mSuppress = prev;
            return;
        }

        M_ParamHint.Visibility  = Visibility.Collapsed;
        M_ParamPanel.Visibility = Visibility.Visible;

        var op = act.Op;
        // Tap, Down and Swipe carry a position; Tap, Wait, Swipe and Stick carry a duration. Other
        // ops show no position or duration row.
        bool hasPos = op is MacroOp.Tap or MacroOp.Down or MacroOp.Swipe;
        bool hasDur = op is MacroOp.Tap or MacroOp.Wait or MacroOp.Swipe or MacroOp.Stick;

        M_RowPos.Visibility       = hasPos                ? Visibility.Visible : Visibility.Collapsed;
        M_RowPos2.Visibility      = op == MacroOp.Swipe   ? Visibility.Visible : Visibility.Collapsed;
        M_RowDur.Visibility       = hasDur                ? Visibility.Visible : Visibility.Collapsed;
        M_RowRadius.Visibility    = op == MacroOp.Tap     ? Visibility.Visible : Visibility.Collapsed;
        M_RowSwipeMode.Visibility = op == MacroOp.Swipe   ? Visibility.Visible : Visibility.Collapsed;
        M_RowStick.Visibility     = op == MacroOp.Stick   ? Visibility.Visible : Visibility.Collapsed;
        M_RowStrength.Visibility  = op == MacroOp.Stick   ? Visibility.Visible : Visibility.Collapsed;

        if (op == MacroOp.Stick)
        {
            M_LblStrength.Text     = "摇杆强度 (0~1)";
            M_TxtStrengthHint.Text = "1.0 = 推到摇杆半径的尽头。摇杆中心自动取方案里的摇杆组件；方案里没有摇杆组件时，用本动作自己的坐标。";
        }
        else
        {
            M_TxtStrengthHint.Text = "";
        }

        M_LblPos.Text = op == MacroOp.Swipe ? "起点（0~1，可拖图上圆点）" : "位置（0~1，可拖图上圆点）";
        M_LblDur.Text = op switch
        {
            MacroOp.Tap   => "按下时长 (ms)",
            MacroOp.Wait  => "等待时长 (ms)",
            MacroOp.Swipe => "滑动时长 (ms)",
            MacroOp.Stick => "持续时长 (ms)",
            _             => "时长 (ms)"
        };

        M_TxtX.Text        = act.X.ToString("0.0000");
        M_TxtY.Text        = act.Y.ToString("0.0000");
        M_TxtX2.Text       = act.X2.ToString("0.0000");
        M_TxtY2.Text       = act.Y2.ToString("0.0000");
        M_TxtDur.Text      = act.DurMs.ToString();
        M_TxtStrength.Text = act.Strength.ToString("0.00");
        M_TxtRadius.Text   = act.Radius.ToString("0.000");
        // Flag means swipe mode for Swipe actions; values other than 1 and 2 show as the first
        // choice.
        M_CmbSwipeMode.SelectedIndex = act.Flag == 2 ? 2 : (act.Flag == 1 ? 1 : 0);
        // For Stick actions Flag is the direction index among eight choices, clamped to 0..7
        // before it selects a combo item.
        M_CmbStickDir.SelectedIndex  = Math.Clamp(act.Flag, 0, 7);

        _mSuppress = prev;
    }

    /// <summary>
    /// Reads every box back into the selected action, whatever its op. Unparsable text keeps the
    /// old value, and each field is clamped to its range.
    /// </summary>
    private void M_CommitParams()
    {
        var act = M_Selected;
        if (act == null) return;

        // Positions are normalized to the screen, so typed values outside 0..1 clamp; for example
        // 1.3 becomes 1.
        act.X        = M_ClampF(M_ParseF(M_TxtX.Text,  act.X),  0f, 1f);
        act.Y        = M_ClampF(M_ParseF(M_TxtY.Text,  act.Y),  0f, 1f);
        act.X2       = M_ClampF(M_ParseF(M_TxtX2.Text, act.X2), 0f, 1f);
        act.Y2       = M_ClampF(M_ParseF(M_TxtY2.Text, act.Y2), 0f, 1f);
        // Duration is truncated to whole milliseconds and clamped to 0..600000 (ten minutes);
        // "12.9" stores 12.
        act.DurMs    = Math.Clamp((int)M_ParseF(M_TxtDur.Text, act.DurMs), 0, 600000);
        act.Strength = M_ClampF(M_ParseF(M_TxtStrength.Text, act.Strength), 0f, 1f);
        act.Radius   = M_ClampF(M_ParseF(M_TxtRadius.Text,   act.Radius),   0f, 0.15f);

        // Flag is only rewritten for ops whose combo is shown, so other ops keep whatever Flag
        // they already had.
        switch (act.Op)
        {
            case MacroOp.Swipe:
                act.Flag = M_CmbSwipeMode.SelectedIndex;
                break;
            case MacroOp.Stick:
                act.Flag = Math.Clamp(M_CmbStickDir.SelectedIndex, 0, 7);
                break;
        }
    }

    /// <summary>
    /// Committing on focus loss means tabbing or clicking away saves a typed value without pressing
    /// Enter.
    /// </summary>
    private void M_Param_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_mSuppress || M_Selected == null) return;
        M_CommitParams();
        M_RefreshCurrentRow();
    }

    private void M_Param_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_mSuppress || M_Selected == null) return;
        M_CommitParams();
        M_RefreshCurrentRow();
    }

    /// <summary>
    /// Enter commits the boxes, refreshes the row and drops keyboard focus, marking the key handled
    /// so it goes no further.
    /// </summary>
    private void M_ParamBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        M_CommitParams();
        M_RefreshCurrentRow();
        Keyboard.ClearFocus();
        e.Handled = true;
    }

    /// <summary>
    /// Parses with the current culture after trimming; null, empty, unparsable, NaN and infinite
    /// input all return the fallback.
    /// </summary>
    private static float M_ParseF(string? s, float def)
    {
        if (!float.TryParse((s ?? "").Trim(), out float v) || float.IsNaN(v) || float.IsInfinity(v)) return def;
        return v;
    }

    private static float M_ClampF(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);

    /// <summary>
    /// Builds the dot list from the actions: one dot for Tap and Down, two for Swipe, none for
    /// other ops. Both swipe dots share the step number.
    /// </summary>
    private void MacroRebuildMarks()
    {
        var list = new List<Mark>();
        for (int i = 0; i < _macroActs.Count; i++)
        {
            var act = _macroActs[i];
            switch (act.Op)
            {
                case MacroOp.Tap:
                case MacroOp.Down:
                    list.Add(new Mark { Seq = i + 1, X = act.X, Y = act.Y, ActIndex = i });
                    break;
                case MacroOp.Swipe:
                    list.Add(new Mark { Seq = i + 1, X = act.X,  Y = act.Y,  ActIndex = i });
                    // The end dot is labeled with the step number plus a suffix so it reads apart
                    // from the start dot.
                    list.Add(new Mark { Seq = i + 1, X = act.X2, Y = act.Y2, ActIndex = i, IsEnd = true, Label = (i + 1) + "·终" });
                    break;
            }
        }
        _marks = list;
    }

    /// <summary>
    /// Redraws all macro dots on the mark layer: dots of the selected step are orange, others
    /// green, swipes get a dashed start-to-end line, and taps with a radius get a ring.
    /// </summary>
    private void MacroRedrawMarks()
    {
        var canvas = PadMark;
        if (canvas == null) return;
        canvas.Children.Clear();
        if (_screen.IsEmpty || _screen.Width < 2) return;
        if (_marks == null) return;

        Brush green  = TryFindResource("BrushSuccess")   as Brush ?? Brushes.LimeGreen;
        Brush orange = TryFindResource("BrushOrange")    as Brush ?? Brushes.Orange;
        Brush faint  = TryFindResource("BrushTextFaint") as Brush ?? Brushes.Gray;

        foreach (var mk in _marks)
        {
            if (mk.ActIndex < 0) continue;

            // While dragging, only the grabbed end of the selected swipe is highlighted; with no
            // drag, both dots of the selected step are.
            bool hot = mk.ActIndex == _mActSel && (mk.IsEnd == _mDragEnd || _mDragIdx < 0);
            bool sel = mk.ActIndex == _mActSel;
            var p = ToPad(mk.X, mk.Y);

            // The line starts from the action's current start point rather than from a start dot,
            // so it follows edits even before the dots are rebuilt.
            if (mk.IsEnd && mk.ActIndex < _macroActs.Count)
            {
                var startAct = _macroActs[mk.ActIndex];
                var s = ToPad(startAct.X, startAct.Y);
                canvas.Children.Add(new Line
                {
                    X1 = s.X, Y1 = s.Y, X2 = p.X, Y2 = p.Y,
                    Stroke = hot ? orange : faint, StrokeThickness = 1.6,
                    StrokeDashArray = new DoubleCollection { 3, 2 }, Opacity = 0.85
                });
            }

            canvas.Children.Add(MarkDot(p, sel ? orange : green,
                string.IsNullOrEmpty(mk.Label) ? mk.Seq.ToString() : mk.Label,
                active: hot || (_mDragIdx == mk.ActIndex && mk.IsEnd == _mDragEnd)));

            // Radius is a fraction of the screen width; for example 0.05 on a 700 px wide screen
            // gives a 35 px ring radius, skipped at 0.001 or below.
            if (!mk.IsEnd && mk.ActIndex < _macroActs.Count)
            {
                var tapAct = _macroActs[mk.ActIndex];
                if (tapAct.Op == MacroOp.Tap && tapAct.Radius > 0.001f)
                {
                    double rad = tapAct.Radius * _screen.Width;
                    var ring = new Ellipse
                    {
                        Width = rad * 2, Height = rad * 2,
                        Stroke = sel ? orange : green, StrokeThickness = 1.4,
                        Fill = Brushes.Transparent, Opacity = sel ? 0.9 : 0.55,
                        StrokeDashArray = new DoubleCollection { 3, 2 }
                    };
                    Canvas.SetLeft(ring, p.X - rad);
                    Canvas.SetTop(ring,  p.Y - rad);
                    canvas.Children.Add(ring);
                }
            }
        }
    }

    /// <summary>
    /// Returns the nearest dot within HitRadius pixels, or null. Because the test is &lt;=, a later
    /// dot at the same distance wins over an earlier one.
    /// </summary>
    private Mark? MacroHitMark(Point p)
    {
        if (_screen.IsEmpty || _marks == null) return null;
        Mark? best = null;
        double bestDist = HitRadius;
        foreach (var mk in _marks)
        {
            if (mk.ActIndex < 0) continue;
            double d = Dist(p, ToPad(mk.X, mk.Y));
            // bestDist starts at the radius, so anything farther than 16 px is never chosen.
            if (d <= bestDist)
            {
                bestDist = d;
                best = mk;
            }
        }
        return best;
    }

    /// <summary>
    /// Starts a drag on the dot under the cursor and selects its step in the list without
    /// triggering the list's selection handler.
    /// </summary>
    private void MacroPadDown(Point p)
    {
        var mk = MacroHitMark(p);
        if (mk == null) return;
        _mDragIdx = mk.ActIndex;
        _mDragEnd = mk.IsEnd;
        _mActSel  = mk.ActIndex;
        // The list selection is set directly here, so the handler's own M_ShowParams call is
        // suppressed; the explicit call below does it once.
        _mSuppress = true;
        M_StepList.SelectedIndex = mk.ActIndex;
        _mSuppress = false;
        M_ShowParams();
        MacroRedrawMarks();
    }

    /// <summary>
    /// Moves the dragged point to the cursor, clamped into the screen. Only Swipe actions can move
    /// X2/Y2; any other op moves X/Y even if an end dot was grabbed.
    /// </summary>
    private void MacroPadMove(Point p)
    {
        if (_mDragIdx < 0) return;
        var act = M_ActByIndex(_mDragIdx);
        if (act == null) return;

        PadToNorm(p, out double nx, out double ny);
        // Mark objects are edited in place instead of rebuilding the list, so the drag redraws
        // without allocating new marks.
        bool end = act.Op == MacroOp.Swipe && _mDragEnd;
        if (end) { act.X2 = (float)nx; act.Y2 = (float)ny; }
        else     { act.X  = (float)nx; act.Y  = (float)ny; }

        if (_marks != null)
            foreach (var mk in _marks)
            {
                if (mk.ActIndex == _mDragIdx && mk.IsEnd == end)
                {
                    mk.X = act.X2; mk.Y = act.Y2;
                    break;
                }
            }
        // The start dot of the dragged step is set from X/Y, so it matches the action after the
        // end-dot update above.
        if (_marks != null)
            foreach (var mk in _marks)
            {
                if (mk.ActIndex == _mDragIdx && !mk.IsEnd)
                {
                    mk.X = act.X; mk.Y = act.Y;
                    break;
                }
            }

        MacroRedrawMarks();
        M_RefillPosBoxes(act);
    }

    /// <summary>
    /// Ends a macro drag: commits the boxes, which were refilled during the drag, then refreshes
    /// the row and the parameter panel.
    /// </summary>
    private void MacroPadUp()
    {
        if (_mDragIdx < 0) return;
        _mDragIdx = -1;
        M_CommitParams();
        M_RefreshCurrentRow();
        M_ShowParams();
    }

    /// <summary>
    /// Writes only the four position boxes, suppressed, so a drag does not rewrite the other boxes
    /// or commit them.
    /// </summary>
    private void M_RefillPosBoxes(MacroActModel? act)
    {
        if (act == null) return;
        _mSuppress = true;
        M_TxtX.Text  = act.X.ToString("0.0000");
        M_TxtY.Text  = act.Y.ToString("0.0000");
        M_TxtX2.Text = act.X2.ToString("0.0000");
        M_TxtY2.Text = act.Y2.ToString("0.0000");
        _mSuppress = false;
    }

    /// <summary>
    /// Arrow-key nudge in macro mode: moves the selected action's start point, or a swipe's end
    /// point when the end was last grabbed, clamped to 0..1. Returns false with no selection.
    /// </summary>
    private bool MacroNudge(double dx, double dy)
    {
        var act = M_Selected;
        if (act == null) return false;
        if (act.Op == MacroOp.Swipe && _mDragEnd)
        {
            act.X2 = (float)Math.Clamp(act.X2 + dx, 0, 1);
            act.Y2 = (float)Math.Clamp(act.Y2 + dy, 0, 1);
        }
        else
        {
            act.X = (float)Math.Clamp(act.X + dx, 0, 1);
            act.Y = (float)Math.Clamp(act.Y + dy, 0, 1);
        }
        MacroRebuildMarks();
        MacroRedrawMarks();
        M_RefillPosBoxes(act);
        return true;
    }

    /// <summary>
    /// Macro readout: the selected step's normalized coordinates and the start point converted to
    /// reference pixels; for example X 0.5 on a 1280-wide reference shows 640.
    /// </summary>
    private void MacroUpdateReadout()
    {
        string Px(float nx, float ny) => "(" + Math.Round(nx * RefW).ToString("0") + ", " + Math.Round(ny * RefH).ToString("0") + ")";

        if (TxtReadout == null) return;

        var act = M_Selected;
        if (act == null)
        {
            TxtReadout.Text = "未选中动作";
            TxtHint.Text    = "在左侧列表选一个动作，或直接点图上的圆点；拖动圆点即可改位置。";
            return;
        }

        TxtReadout.Text = act.Op == MacroOp.Swipe
            ? $"第 {_mActSel + 1} 步 · 滑动　起 ({act.X:0.0000}, {act.Y:0.0000}) → 终 ({act.X2:0.0000}, {act.Y2:0.0000})"
            : $"第 {_mActSel + 1} 步 · {MacroActModel.OpName(act.Op)}　({act.X:0.0000}, {act.Y:0.0000})";
        TxtHint.Text = RefW.ToString("0") + "×" + RefH.ToString("0") + " 下 ≈ " + Px(act.X, act.Y)
                       + "　·　拖动圆点改位置；方向键微调 1 像素，Shift + 方向键 10 像素";
    }

    /// <summary>
    /// Commits the open boxes, writes name and a fresh clone of every action into the component,
    /// then closes.
    /// </summary>
    private void MacroCommitAndClose()
    {
        M_CommitParams();
        string name = (_macroName ?? "").Trim();
        // A blank or whitespace name keeps the component's original name.
        if (name.Length == 0) name = _mOrigName;
        _macroComp!.Name      = name;
        // Cloned again so the component does not share objects with this window's list.
        _macroComp.MacroActs = _macroActs.Select(a => a.Clone()).ToList();
        MacroSaved = true;
        // Setting DialogResult throws when the window was not shown as a dialog; the exception is
        // ignored so Close still runs.
        try { DialogResult = true; } catch { }
        Close();
    }

    /// <summary>
    /// Shows the picker modally and returns true only when OK was pressed and a result exists; on
    /// cancel or close, result is null.
    /// </summary>
    public static bool Pick(
        Window owner, SchemeModel? scheme, ComponentModel? self,
        float x, float y, float x2, float y2,
        bool twoPoints, bool startFocus,
        out PickResult? result,
        IEnumerable<Mark>? marks = null)
    {
        var wnd = new PositionPickerWindow(scheme, self, x, y, x2, y2, twoPoints, startFocus, marks) { Owner = owner };
        bool ok = wnd.ShowDialog() == true;
        result = ok ? wnd._result : null;
        return ok && result != null;
    }

    /// <summary>
    /// Pick-mode constructor: clamps the incoming points to 0..1, takes the marks to draw as fixed
    /// context, and chooses which point starts active.
    /// </summary>
    public PositionPickerWindow(SchemeModel? scheme, ComponentModel? self,
        float x, float y, float x2, float y2, bool twoPoints, bool startFocus,
        IEnumerable<Mark>? marks = null)
    {
        InitializeComponent();

        _scheme    = scheme;
        _self      = self;
        _twoPoints = twoPoints;
        // An existing read-only list is used as is; any other sequence is copied once so it can be
        // counted and re-enumerated on every redraw.
        _marks     = marks as IReadOnlyList<Mark> ?? marks?.ToList();

        _x  = Clamp01(x);  _y  = Clamp01(y);
        _x2 = Clamp01(x2); _y2 = Clamp01(y2);

        // startFocus true, or a single-point pick, starts on the start point; two points with
        // startFocus false start on the end point.
        _targetEnd = twoPoints && !startFocus;

        TxtTitle.Text = "选择位置" + (self != null && !string.IsNullOrEmpty(self.Name) ? "　·　" + self.Name : "");
        TxtSub.Text   = "按方案的 " + RefW.ToString("0") + "×" + RefH.ToString("0") + " 等比摆出「手机屏幕」，在图上点哪取哪；载入底图后画布就是你的手机画面。"
                        + (twoPoints ? "　滑动有起点和终点两个点：用左上角「正在设」切换，或直接用鼠标拖动圆点。" : "　按住可以拖着微调。")
                        + ((_marks != null && _marks.Count > 0) ? "　图上绿色圈 + 数字 = 这条宏的其它动作位置（数字 = 步骤顺序）。" : "");

        RowTarget.Visibility = twoPoints ? Visibility.Visible : Visibility.Collapsed;
        if (_targetEnd)                                                RbEnd.IsChecked   = true;
        else                                                           RbStart.IsChecked = true;

        Loaded += (_, _) =>
        {
            SyncPadSize();
            UpdateZoomText();
            RedrawPad();
            Pad.Focus();
        };
    }

    /// <summary>
    /// Reference resolution from the scheme, defaulting to 1280×720 when the scheme is missing or
    /// holds a non-positive size. Nudge steps and pixel readouts use these.
    /// </summary>
    private double RefW => _scheme is { RefWidth: > 0 }  ? _scheme.RefWidth  : 1280;
    private double RefH => _scheme is { RefHeight: > 0 } ? _scheme.RefHeight : 720;

    private void PadScroll_SizeChanged(object sender, SizeChangedEventArgs e) => SyncPadSize();

    private void Pad_SizeChanged(object sender, SizeChangedEventArgs e) => RedrawPad();

    private double _zoom = 1;

    /// <summary>
    /// Sizes the pad to the scroll viewport times the zoom factor, leaving room for scrollbars;
    /// below 80 px either way nothing changes.
    /// </summary>
    private void SyncPadSize()
    {
        if (Pad == null || PadScroll == null) return;
        // Scrollbar sizes are always subtracted, so a zoomed pad does not push the viewport into
        // needing a second scrollbar.
        double w = PadScroll.ActualWidth  - SystemParameters.VerticalScrollBarWidth;
        double h = PadScroll.ActualHeight - SystemParameters.HorizontalScrollBarHeight;
        if (w < 80 || h < 80) return;
        double tw = Math.Round(w * _zoom);
        double th = Math.Round(h * _zoom);
        // Assigning only when the size moves by more than half a pixel keeps the pad's SizeChanged
        // from redrawing on rounding noise.
        if (double.IsNaN(Pad.Width)  || Math.Abs(Pad.Width  - tw) > 0.5 ||
            double.IsNaN(Pad.Height) || Math.Abs(Pad.Height - th) > 0.5)
        {
            Pad.Width  = tw;
            Pad.Height = th;
        }
    }

    private void BtnZoomFit_Click(object sender, RoutedEventArgs e) => SetZoom(1);

    private void BtnZoomIn_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom * 1.25);

    private void BtnZoomOut_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom / 1.25);

    /// <summary>
    /// Zoom is clamped to 1x..6x; from 1x, zoom in steps 1.25, 1.5625 and so on, and zoom out
    /// cannot go below fit.
    /// </summary>
    private void SetZoom(double z)
    {
        _zoom = Math.Clamp(z, 1.0, 6.0);
        SyncPadSize();
        RedrawPad();
        UpdateZoomText();
    }

    private void UpdateZoomText()
    {
        if (TxtZoom == null) return;
        TxtZoom.Text = _zoom <= 1.001
            ? "适应窗口　·　要看细节用「+」放大"
            : Math.Round(_zoom * 100) + "%　·　画布可滚动";
    }

    /// <summary>
    /// Fits the largest rectangle of the reference aspect ratio into the pad, centered, then
    /// redraws everything. A pad of 2 px or less empties _screen, which stops hits and drawing.
    /// </summary>
    private void RedrawPad()
    {
        if (PadStatic == null || PadMark == null || Pad == null) return;

        double pw = Pad.ActualWidth, ph = Pad.ActualHeight;
        if (pw <= 2 || ph <= 2) { _screen = Rect.Empty; return; }

        // Example: a 1000×800 pad with 1280×720 gives 1000×562.5 at y 118.75; a 1000×400 pad is
        // height-bound, giving 711.1×400 at x 144.4.
        double refAspect = RefW / RefH;
        double sw = pw, sh = sw / refAspect;
        if (sh > ph) { sh = ph; sw = sh * refAspect; }
        _screen = new Rect((pw - sw) / 2, (ph - sh) / 2, sw, sh);

        RebuildStatic();
        RedrawMark();
        UpdateReadout();
    }

    private Rect _screen = Rect.Empty;

    /// <summary>
    /// Rebuilds the static layer: screen background and border, the background image, third grid
    /// lines, dashed outlines of the scheme's other components, and in pick mode the given marks.
    /// </summary>
    private void RebuildStatic()
    {
        var kids = PadStatic.Children;
        kids.Clear();
        if (_screen.IsEmpty || _screen.Width < 2) return;

        var bgBrush     = TryFindResource("BrushCanvasBg")    as Brush ?? Brushes.Black;
        var borderBrush = TryFindResource("BrushBorderLight") as Brush ?? Brushes.Gray;
        var faintBrush  = TryFindResource("BrushTextFaint")   as Brush ?? Brushes.Gray;

        var r = new Rectangle { Width = _screen.Width, Height = _screen.Height, Fill = bgBrush, Stroke = borderBrush, StrokeThickness = 1 };
        Canvas.SetLeft(r, _screen.X);
        Canvas.SetTop(r,  _screen.Y);
        kids.Add(r);

        // Loads or reuses the image only when the scheme's path changed since the last call.
        EnsureBackground();
        if (_bg != null)
        {
            // The image is scaled uniformly to fit inside the screen and centered; a zero size
            // falls back to the screen size, and a bad scale factor falls back to 1.
            double iw = _bg.Width  > 0 ? _bg.Width  : _screen.Width;
            double ih = _bg.Height > 0 ? _bg.Height : _screen.Height;
            double fit = Math.Min(_screen.Width / iw, _screen.Height / ih);
            if (double.IsNaN(fit) || double.IsInfinity(fit) || fit <= 0) fit = 1;
            double dw = iw * fit, dh = ih * fit;
            var img = new Image
            {
                Source = _bg, Width = dw, Height = dh,
                Stretch = Stretch.Fill
            };
            Canvas.SetLeft(img, _screen.X + (_screen.Width  - dw) / 2);
            Canvas.SetTop(img,  _screen.Y + (_screen.Height - dh) / 2);
            kids.Add(img);
        }

        // Translucent white lines splitting the screen into thirds each way; the brush is frozen
        // because it is shared by four lines.
        var gridBrush = new SolidColorBrush(Color.FromArgb(0x4C, 0xFF, 0xFF, 0xFF));
        gridBrush.Freeze();
        for (int i = 1; i <= 2; i++)
        {
            double gx = _screen.X + _screen.Width * i / 3;
            double gy = _screen.Y + _screen.Height * i / 3;
            kids.Add(new Line { X1 = gx, Y1 = _screen.Y, X2 = gx, Y2 = _screen.Bottom, Stroke = gridBrush, StrokeThickness = 1 });
            kids.Add(new Line { X1 = _screen.X, Y1 = gy, X2 = _screen.Right, Y2 = gy, Stroke = gridBrush, StrokeThickness = 1 });
        }

        // Components are drawn centered on their normalized X/Y with W/H as fractions of the
        // screen, at least 4 px each way. The component being edited is skipped.
        if (_scheme?.Components != null)
            foreach (var c in _scheme.Components)
            {
                if (ReferenceEquals(c, _self)) continue;
                double cw = Math.Max(4, c.W * _screen.Width), ch = Math.Max(4, c.H * _screen.Height);
                var ghost = new Rectangle
                {
                    Width = cw, Height = ch,
                    Stroke = faintBrush, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 2 },
                    RadiusX = 2, RadiusY = 2, Opacity = 0.85
                };
                Canvas.SetLeft(ghost, _screen.X + c.X * _screen.Width  - cw / 2);
                Canvas.SetTop(ghost,  _screen.Y + c.Y * _screen.Height - ch / 2);
                kids.Add(ghost);
            }

        // In macro mode the marks are live dots on PadMark (MacroRedrawMarks), not static rings.
        if (!_macroMode && _marks is { Count: > 0 })
        {
            var markBrush = new SolidColorBrush(Color.FromArgb(0xEB, 0x27, 0xB3, 0x6B));
            markBrush.Freeze();
            foreach (var mk in _marks)
            {
                double mx = _screen.X + mk.X * _screen.Width, my2 = _screen.Y + mk.Y * _screen.Height;
                var ring = new Ellipse { Width = 14, Height = 14, Stroke = markBrush, StrokeThickness = 2, Fill = Brushes.Transparent };
                Canvas.SetLeft(ring, mx - 7); Canvas.SetTop(ring, my2 - 7);
                kids.Add(ring);
                var tag = new TextBlock
                {
                    Text = string.IsNullOrEmpty(mk.Label) ? mk.Seq.ToString() : mk.Label,
                    FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = markBrush
                };
                Canvas.SetLeft(tag, mx + 9); Canvas.SetTop(tag, my2 - 8);
                kids.Add(tag);
            }
        }
    }

    /// <summary>
    /// Draws the editable points on the mark layer, which is cleared and rebuilt on each call;
    /// macro mode draws its step dots instead.
    /// </summary>
    private void RedrawMark()
    {
        if (_macroMode)
        {
            MacroRedrawMarks();
            return;
        }

        if (PadMark == null) return;
        var kids = PadMark.Children;
        kids.Clear();
        if (_screen.IsEmpty || _screen.Width < 2) return;

        Brush orange = TryFindResource("BrushOrange") as Brush ?? Brushes.Orange;
        Brush cyan   = TryFindResource("BrushCyan")   as Brush ?? Brushes.DeepSkyBlue;

        if (_twoPoints)
        {
            var p = ToPad(_x,  _y);
            var q = ToPad(_x2, _y2);
            kids.Add(new Line
            {
                X1 = p.X, Y1 = p.Y, X2 = q.X, Y2 = q.Y,
                Stroke = orange, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 3, 2 }, Opacity = 0.9
            });
            kids.Add(MarkDot(p, cyan,   "起", active: !_targetEnd));
            kids.Add(MarkDot(q, orange, "终", active:  _targetEnd));
        }
        else
        {
            var p = ToPad(_x, _y);
            kids.Add(MarkCross(p, orange));
            kids.Add(MarkDot(p, orange, null, active: true));
        }
    }

    /// <summary>
    /// Normalized 0..1 to pad pixels inside the letterboxed screen; PadToNorm is the inverse.
    /// </summary>
    private Point ToPad(double nx, double ny) => new(_screen.X + nx * _screen.Width, _screen.Y + ny * _screen.Height);

    /// <summary>
    /// Clamps to 0..1, so dragging past the screen edge pins the point to the edge.
    /// </summary>
    private void PadToNorm(Point p, out double nx, out double ny)
    {
        nx = Math.Clamp((p.X - _screen.X) / _screen.Width,  0, 1);
        ny = Math.Clamp((p.Y - _screen.Y) / _screen.Height, 0, 1);
    }

    /// <summary>
    /// Inclusive test against the screen rectangle; clicks in the letterbox bars are outside.
    /// </summary>
    private bool PadInside(Point p) =>
        !_screen.IsEmpty && p.X >= _screen.X && p.X <= _screen.Right && p.Y >= _screen.Y && p.Y <= _screen.Bottom;

    /// <summary>
    /// A dot centered on p: 18 px with a white halo when active, 15 px and faded otherwise, with
    /// optional centered text.
    /// </summary>
    private FrameworkElement MarkDot(Point p, Brush fill, string? tag, bool active)
    {
        double d = active ? 18 : 15;
        var g = new Grid { Width = d, Height = d, Opacity = active ? 1.0 : 0.62 };
        if (active)
            g.Children.Add(new Ellipse { Width = d, Height = d, Fill = Brushes.Transparent, Stroke = Brushes.White, StrokeThickness = 2, Opacity = 0.85 });
        g.Children.Add(new Ellipse { Width = d - 5, Height = d - 5, Fill = fill, Stroke = Brushes.White, StrokeThickness = 1.5,
                                     HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        if (!string.IsNullOrEmpty(tag))
            g.Children.Add(new TextBlock { Text = tag, FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                                           HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        Canvas.SetLeft(g, p.X - d / 2);
        Canvas.SetTop(g,  p.Y - d / 2);
        return g;
    }

    /// <summary>
    /// A 30 px crosshair centered on p, drawn under the single-point dot.
    /// </summary>
    private FrameworkElement MarkCross(Point p, Brush b)
    {
        var g = new Grid { Width = 30, Height = 30, Opacity = 0.75 };
        g.Children.Add(new Line { X1 = 15, Y1 = 0,  X2 = 15, Y2 = 30, Stroke = b, StrokeThickness = 1 });
        g.Children.Add(new Line { X1 = 0,  Y1 = 15, X2 = 30, Y2 = 15, Stroke = b, StrokeThickness = 1 });
        Canvas.SetLeft(g, p.X - 15);
        Canvas.SetTop(g,  p.Y - 15);
        return g;
    }

    /// <summary>
    /// The "\0" value differs from any path read below, including the empty one, so the first call
    /// and any call after a reset go past the equality check and reload.
    /// </summary>
    private string? _bgPath = "\0";

    /// <summary>
    /// Loads the scheme's background path into _bg when it changed; a missing file or a decode
    /// error leaves _bg null.
    /// </summary>
    private void EnsureBackground()
    {
        string path = _scheme?.BackgroundImage ?? "";
        if (path == _bgPath) return;
        _bgPath = path;
        _bg = null;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file during EndInit and releases the file; Freeze lets the
            // image be shared as a read-only source.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource   = new Uri(path, UriKind.Absolute);
            bi.EndInit();
            bi.Freeze();
            _bg = bi;
        }
        catch { _bg = null; }
    }

    /// <summary>
    /// Shows the picked coordinates, both normalized and converted to reference pixels, plus key
    /// hints; macro mode delegates to MacroUpdateReadout.
    /// </summary>
    private void UpdateReadout()
    {
        string Px(float nx, float ny) => "(" + Math.Round(nx * RefW).ToString("0") + ", " + Math.Round(ny * RefH).ToString("0") + ")";

        if (TxtReadout == null || TxtHint == null) return;

        if (_macroMode)
        {
            MacroUpdateReadout();
            return;
        }

        if (_twoPoints)
        {
            TxtReadout.Text = $"起点 ({_x:0.0000}, {_y:0.0000})　→　终点 ({_x2:0.0000}, {_y2:0.0000})";
            TxtHint.Text    = "正在设「" + (_targetEnd ? "终点" : "起点") + "」"
                              + "　·　" + RefW.ToString("0") + "×" + RefH.ToString("0")
                              + " 下：起点 " + Px(_x, _y) + "、终点 " + Px(_x2, _y2)
                              + "　·　方向键微调 1 像素，Shift + 方向键 10 像素";
        }
        else
        {
            TxtReadout.Text = $"({_x:0.0000}, {_y:0.0000})";
            TxtHint.Text    = RefW.ToString("0") + "×" + RefH.ToString("0") + " 下 ≈ " + Px(_x, _y)
                              + "　·　方向键微调 1 像素，Shift + 方向键 10 像素";
        }
    }

    /// <summary>
    /// Returns 1 for the end point, 0 for the start point, or -1. The end point is tested first, so
    /// it wins when both are within reach.
    /// </summary>
    private int HitWhich(Point p)
    {
        if (_screen.IsEmpty) return -1;
        if (_twoPoints && Dist(p, ToPad(_x2, _y2)) <= HitRadius) return 1;
        if (Dist(p, ToPad(_x, _y)) <= HitRadius) return 0;
        return -1;
    }

    private static double Dist(Point a, Point b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Macro mode only starts a drag when a dot is hit, and clicks elsewhere do nothing. Pick mode
    /// jumps the active point to any click inside the screen.
    /// </summary>
    private void Pad_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_screen.IsEmpty) return;
        var p = e.GetPosition(Pad);

        // Handled even on a miss, so the click does not go on to other handlers.
        if (_macroMode)
        {
            Pad.Focus();
            if (MacroHitMark(p) != null)
            {
                _dragging = true;
                Pad.CaptureMouse();
                MacroPadDown(p);
            }
            e.Handled = true;
            return;
        }

        // Clicks in the letterbox bars are ignored in pick mode.
        if (!PadInside(p)) return;

        _dragging = true;
        Pad.CaptureMouse();
        Pad.Focus();

        // Clicking on a dot first makes it the active target, so the click grabs that point
        // instead of moving the other one there.
        if (_twoPoints)
        {
            int w = HitWhich(p);
            if (w == 1) SetTarget(true);
            else if (w == 0) SetTarget(false);
        }
        ApplyPoint(p);
        e.Handled = true;
    }

    /// <summary>
    /// While dragging, the point follows the mouse; otherwise the cursor shows a move shape over a
    /// dot, and in pick mode a crosshair elsewhere.
    /// </summary>
    private void Pad_MouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(Pad);

        if (_macroMode)
        {
            if (_dragging)
            {
                MacroPadMove(p);
                return;
            }
            Pad.Cursor = MacroHitMark(p) != null ? Cursors.SizeAll : Cursors.Arrow;
            return;
        }

        if (_dragging) { ApplyPoint(p); return; }
        Pad.Cursor = HitWhich(p) >= 0 ? Cursors.SizeAll : Cursors.Cross;
    }

    /// <summary>
    /// Ends a drag and releases mouse capture; macro mode then commits the dragged position.
    /// </summary>
    private void Pad_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        Pad.ReleaseMouseCapture();
        if (_macroMode) MacroPadUp();
    }

    /// <summary>
    /// Leaving the pad ends a drag only if the button is already up, so a drag with the button held
    /// continues under capture. This path does not call MacroPadUp.
    /// </summary>
    private void Pad_MouseLeave(object sender, MouseEventArgs e)
    {
        if (!_dragging || e.LeftButton == MouseButtonState.Pressed) return;
        _dragging = false;
        Pad.ReleaseMouseCapture();
    }

    /// <summary>
    /// Arrow keys move the active point one reference pixel, or ten with Shift; with 1280 width a
    /// step is 1/1280 ≈ 0.00078, and 0.0078 with Shift. Tab swaps start and end in two-point mode.
    /// </summary>
    private void Pad_KeyDown(object sender, KeyEventArgs e)
    {
        if (_screen.IsEmpty) return;
        // The X and Y steps differ because each is one pixel of its own reference dimension.
        double step  = 1.0 / RefW;
        double stepY = 1.0 / RefH;
        bool big = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        if (big) { step *= 10; stepY *= 10; }

        switch (e.Key)
        {
            case Key.Left:  Nudge(-step, 0);
                break;
            case Key.Right: Nudge(+step, 0);
                break;
            case Key.Up:    Nudge(0, -stepY);
                break;
            case Key.Down:  Nudge(0, +stepY);
                break;
            // Tab is marked handled even in single-point mode, so it never moves focus out of the
            // pad.
            case Key.Tab:   if (_twoPoints) SetTarget(!_targetEnd);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Moves the active point by a normalized offset with 0..1 clamping; in macro mode the selected
    /// action is moved instead.
    /// </summary>
    private void Nudge(double dx, double dy)
    {
        if (_macroMode)
        {
            MacroNudge(dx, dy);
            return;
        }

        if (_twoPoints && _targetEnd)
        {
            _x2 = Clamp01(_x2 + (float)dx);
            _y2 = Clamp01(_y2 + (float)dy);
        }
        else
        {
            _x = Clamp01(_x + (float)dx);
            _y = Clamp01(_y + (float)dy);
        }
        RedrawMark();
        UpdateReadout();
    }

    /// <summary>
    /// Switches the active point and syncs the radio buttons; a single-point picker always stays on
    /// the start point.
    /// </summary>
    private void SetTarget(bool end)
    {
        _targetEnd = end && _twoPoints;
        if (RbStart == null || RbEnd == null) return;
        if (_targetEnd) RbEnd.IsChecked   = true;
        else            RbStart.IsChecked = true;
        RedrawMark();
        UpdateReadout();
    }

    /// <summary>
    /// Radio handler: the end point is active whenever the start button is not checked. It returns
    /// early while controls are still being created.
    /// </summary>
    private void Target_Checked(object sender, RoutedEventArgs e)
    {
        if (RbStart == null || TxtReadout == null) return;
        _targetEnd = RbStart.IsChecked != true;
        RedrawMark();
        UpdateReadout();
    }

    /// <summary>
    /// Moves the active point to a pad position, clamped into the screen.
    /// </summary>
    private void ApplyPoint(Point p)
    {
        PadToNorm(p, out double nx, out double ny);
        if (_twoPoints && _targetEnd) { _x2 = (float)nx; _y2 = (float)ny; }
        else                          { _x  = (float)nx; _y  = (float)ny; }
        RedrawMark();
        UpdateReadout();
    }

    /// <summary>
    /// Stores the chosen image path on the scheme and, unless the scheme's reference size is
    /// locked, resets the reference size to the image's pixel size so picks match its resolution.
    /// </summary>
    private void BtnLoadBg_Click(object sender, RoutedEventArgs e)
    {
        if (_scheme == null)
        {
            UiBox.Show(this, "当前没有活动方案，底图无处可存。", "底图", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "选择底图（手机 / 投屏截图；只用于辅助取点，不会发送到手机）",
            Filter = "图片 (*.png;*.jpg;*.jpeg;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.webp|全部文件|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource   = new Uri(dlg.FileName, UriKind.Absolute);
            bi.EndInit();

            // The path is stored only after EndInit succeeds; a decode failure jumps to the catch
            // and leaves the scheme unchanged.
            _scheme.BackgroundImage = dlg.FileName;

            // For example, a 1080×2400 screenshot sets the reference to 1080×2400, which changes
            // the screen aspect and the pixel readouts.
            if (bi.PixelWidth > 0 && bi.PixelHeight > 0 && !_scheme.RefLocked)
            {
                _scheme.RefWidth  = bi.PixelWidth;
                _scheme.RefHeight = bi.PixelHeight;
            }

            // Resets the sentinel so EnsureBackground reloads even when the same path is picked
            // again.
            _bgPath = "\0";
            RedrawPad();
            UpdateReadout();
            SyncPadSize();
        }
        catch (Exception ex)
        {
            UiBox.Show(this, "底图载入失败：" + ex.Message, "底图", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Clears the scheme's background path and forces a redraw without the image.
    /// </summary>
    private void BtnClearBg_Click(object sender, RoutedEventArgs e)
    {
        if (_scheme == null) return;
        _scheme.BackgroundImage = "";
        _bgPath = "\0";
        RedrawPad();
        SyncPadSize();
    }

    /// <summary>
    /// Macro mode saves the actions; pick mode snapshots all four coordinates into the result,
    /// including the unused end point of a single pick.
    /// </summary>
    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        if (_macroMode)
        {
            MacroCommitAndClose();
            return;
        }

        _result = new PickResult { X = _x, Y = _y, X2 = _x2, Y2 = _y2 };
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Closing with false leaves _result and MacroSaved unset, so Pick and EditMacro both report no
    /// change.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Comparisons against NaN are false, so a NaN input comes back as NaN.
    /// </summary>
    private static float Clamp01(float v) => v < 0 ? 0 : (v > 1 ? 1 : v);
}
