/*
 * A modal WPF dialog edits a working copy of one macro component's action list. The left panel
 * appends actions, the step list picks one, and the right panel shows and parses that step's
 * parameters. CommitParams writes the boxes back into the selected step before the selection
 * moves, steps are added or reordered, a position is picked, or OK is pressed, so typed values
 * survive. The _suppress flag stops the change handlers from committing while code fills the
 * controls. Only BtnOk_Click writes to the component and notifies EngineService; Cancel and Esc
 * leave it unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KeyMouseMapper.Models;
using KeyMouseMapper.Services;

#nullable enable
namespace KeyMouseMapper.Views
{
    /// <summary>
    /// 宏（连锁宏）的编辑器 —— 就这么几排动作，左边点一个、右边改一改，按顺序执行。
    /// 落回组件（ComponentModel.MacroActs）。取消什么都不写。
    /// </summary>
    public partial class MacroEditorWindow : Window
    {
        private readonly ComponentModel _comp;
        private readonly List<MacroActModel> _acts;  // 工作副本，确定时才写回 _comp
        /// <summary>
        /// The step whose parameters the right panel shows and CommitParams writes into. It is null
        /// when the list is empty or nothing is selected.
        /// </summary>
        private MacroActModel? _sel;
        /// <summary>
        /// The edited name. OK applies it only when it is not blank.
        /// </summary>
        private string _name;
        private readonly SchemeModel? _scheme;    // 用来给「选择位置…」提供截图/分辨率；可为 null
        private bool _suppress;                  // 装参数值时屏蔽 SelectionChanged / TextChanged

        /// <summary>点了「确定」才为 true。</summary>
        public bool Saved { get; private set; }

        /// <summary>静态入口：用宏编辑器改一个宏组件的动作列表。返回是否确定保存。
        /// scheme 用来给「选择位置…」提供截图和分辨率（传当前编辑中的方案副本最合适）。</summary>
        public static bool Edit(Window owner, ComponentModel comp, SchemeModel? scheme = null)
        {
            // A null component returns false without opening the dialog.
            if (comp == null) return false;
            var dlg = new MacroEditorWindow(comp, scheme) { Owner = owner };
            // Both conditions are needed. Only BtnOk_Click sets Saved and a true DialogResult.
            bool ok = dlg.ShowDialog() == true && dlg.Saved;
            return ok;
        }

        /// <summary>以一个宏组件为目标编辑它的动作列表。scheme 用来给「选择位置…」提供截图和分辨率。</summary>
        public MacroEditorWindow(ComponentModel comp, SchemeModel? scheme = null)
        {
            InitializeComponent();
            _comp = comp;
            _scheme = scheme;

            // The list is built from Clone() of each act, and OK writes clones back. A null
            // MacroActs starts with an empty list.
            _acts = comp.MacroActs?.Select(a => a.Clone()).ToList() ?? new List<MacroActModel>();

            TxtTitle.Text = "编辑宏动作 · " + comp.Name;
            // Trigger key, mode, stop key and loop count come from the component and are shown
            // read-only here.
            TxtSub.Text = "触发键 " + KeyNameService.DisplayName(comp.KeyVk) + "\u3000·\u3000"
                        + TriggerName(comp.TriggerMode) + "\u3000·\u3000终止键 " + KeyNameService.DisplayName(comp.KeyVk2)
                        + "\u3000·\u3000循环 " + LoopText(comp.Param2) + "（以上在组件属性面板里改；触发键留空则该宏只能手动触发）";

            _name = comp.Name ?? "";
            // This keeps TxtName_TextChanged from rerunning while the initial name is loaded.
            _suppress = true;
            TxtName.Text = _name;
            _suppress = false;

            BuildAddButtons();
            foreach (string d in MacroActModel.StickDirNames) CmbStickDir.Items.Add(d);

            // Passing -1 selects the last step, or nothing when the list is empty.
            RefreshList(-1);
        }

        /// <summary>
        /// Any mode without a case gets the PressHold label.
        /// </summary>
        private static string TriggerName(TriggerMode m) => m switch
        {
            TriggerMode.PressHold => "按下即按住",
            TriggerMode.ReleaseTap => "松开触发",
            TriggerMode.LongPress => "长按触发",
            TriggerMode.DoubleTap => "双击触发",
            TriggerMode.Repeat => "按住持续连发（宏已停用）",
            _ => "按下即按住",
        };

        /// <summary>
        /// Param2 is read as a loop count. A negative value means endless, 0 or 1 shows as once,
        /// and 5 shows as "5 次".
        /// </summary>
        private static string LoopText(int loop) => loop < 0 ? "无限直到终止键或松手" : (loop > 1 ? loop + " 次" : "1 次");

        // ==================================================== 左栏・加动作 ==

        /// <summary>按动作种类（MacroOp 各个值）生成左栏的「加动作」按钮，点击加到宏末尾。</summary>
        private void BuildAddButtons()
        {
            foreach (MacroOp op in Enum.GetValues<MacroOp>())
            {
                // Recoil gets no add button, so it can't be created from this dialog.
                if (op == MacroOp.Recoil) continue;   // 压枪不在这里提供
                var b = new Button
                {
                    Content = MacroActModel.OpName(op),
                    Tag = op,
                    Margin = new Thickness(0, 0, 0, 6),
                    Padding = new Thickness(9, 7, 9, 7),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                // The BtnSm style is applied only if the resource lookup finds it; otherwise the
                // default button style stays.
                if (TryFindResource("BtnSm") is Style btnSm) b.Style = btnSm;
                b.Click += AddBtn_Click;
                AddPanel.Children.Add(b);
            }
        }

        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: MacroOp op }) return;
            // The current step is committed first, because RefreshList moves the selection to the
            // new step and reloads the boxes.
            CommitParams();
            _acts.Add(MacroActModel.CreateDefault(op));
            // Adding a Tap appends a Tap plus a 10 ms Wait, so the selection at Count - 1 lands on
            // the Wait.
            if (op == MacroOp.Tap) _acts.Add(new MacroActModel { Op = MacroOp.Wait, DurMs = 10 });  // 点一下 → 顺手挂一个 10ms 等待
            RefreshList(_acts.Count - 1);
        }

        // ==================================================== 步骤列表 ==

        private void RefreshList(int selectIndex)
        {
            // 序号按当前顺序重写（上移下移删除之后也对）
            for (int i = 0; i < _acts.Count; i++) _acts[i].Seq = i + 1;

            _suppress = true;
            // A fresh list copy is assigned so the ListBox rebuilds its rows and shows the
            // renumbered Seq values and edited parameters.
            StepList.ItemsSource = _acts.ToList();
            TxtStepCount.Text = _acts.Count == 0 ? "共 0 步\u3000·\u3000从左边点一个动作开始" : "共 " + _acts.Count + " 步\u3000·\u3000顺序即执行顺序";
            // An out-of-range index falls back to the last step. With 3 steps, selectIndex 5 or -1
            // gives 2; with none it gives -1.
            int idx = selectIndex < 0 || selectIndex >= _acts.Count
                ? (_acts.Count > 0 ? _acts.Count - 1 : -1) : selectIndex;
            StepList.SelectedIndex = idx;
            // _sel is set here directly because the suppressed SelectionChanged handler won't do
            // it.
            _sel = idx >= 0 ? _acts[idx] : null;
            _suppress = false;

            // ShowParams runs after suppression ends and manages its own suppression.
            ShowParams();
        }

        private void RefreshCurrentRow()
        {
            // Only the row text needs updating, but the whole list is rebound and the same index
            // is reselected.
            int idx = StepList.SelectedIndex;
            // The previous flag is restored rather than cleared, so this works whether or not the
            // caller already suppressed events.
            bool old = _suppress;
            _suppress = true;
            StepList.ItemsSource = _acts.ToList();
            StepList.SelectedIndex = idx;
            _suppress = old;
            UpdatePickHint();
        }

        private void StepList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This skips selection changes caused by RefreshList and RefreshCurrentRow rebinding
            // the list.
            if (_suppress) return;
            CommitParams();   // 离开当前步之前先把它的参数落一下
            int idx = StepList.SelectedIndex;
            // The bounds check covers SelectedIndex -1 after the list empties.
            _sel = idx >= 0 && idx < _acts.Count ? _acts[idx] : null;
            ShowParams();
        }

        private void StepList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click jumps to the duration box of the selected step.
            if (_sel != null) TxtDur.Focus();
        }

        private void BtnUp_Click(object sender, RoutedEventArgs e)
        {
            int i = StepList.SelectedIndex;
            // The first row, or no selection, cannot move up.
            if (i <= 0 || i >= _acts.Count) return;
            // This commit is needed: the swap moves the same objects, and RefreshList reloads the
            // boxes from the model, which would discard typed but uncommitted values.
            CommitParams();
            (_acts[i - 1], _acts[i]) = (_acts[i], _acts[i - 1]);
            RefreshList(i - 1);
        }

        private void BtnDown_Click(object sender, RoutedEventArgs e)
        {
            int i = StepList.SelectedIndex;
            // The last row, or no selection, cannot move down.
            if (i < 0 || i + 1 >= _acts.Count) return;
            CommitParams();
            (_acts[i + 1], _acts[i]) = (_acts[i], _acts[i + 1]);
            RefreshList(i + 1);
        }

        private void BtnDel_Click(object sender, RoutedEventArgs e)
        {
            int i = StepList.SelectedIndex;
            if (i < 0 || i >= _acts.Count) return;
            // There is no CommitParams here, so pending edits of the deleted step are simply
            // dropped.
            _sel = null;
            _acts.RemoveAt(i);
            // The row that moved into its place is selected, or the new last row. Deleting index 2
            // of 3 selects 1; deleting the only step gives -1.
            RefreshList(Math.Min(i, _acts.Count - 1));
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (_acts.Count == 0) return;
            // Anything other than OK in the confirmation aborts the clear.
            if (UiBox.Show(this, $"确定要清空这个宏的全部 {_acts.Count} 个动作吗？", "清空宏", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            _sel = null;
            _acts.Clear();
            RefreshList(-1);
        }

        // ==================================================== 右栏・装/取参数 ==

        private void ShowParams()
        {
            bool oldSup = _suppress;
            // Filling the combos raises SelectionChanged. Suppression keeps Param_SelectionChanged
            // from committing a half-loaded step.
            _suppress = true;

            if (_sel == null)
            {
                ParamPanel.Visibility = Visibility.Collapsed;
                TxtParamHint.Visibility = Visibility.Visible;
                // Suppression is restored on this early return too.
                _suppress = oldSup;
                return;
            }

            TxtParamHint.Visibility = Visibility.Collapsed;
            ParamPanel.Visibility = Visibility.Visible;

            MacroOp op = _sel.Op;
            // 各种动作语义用哪几行
            bool hasPos = op == MacroOp.Tap || op == MacroOp.Down || op == MacroOp.Swipe;

            RowPos.Visibility = hasPos ? Visibility.Visible : Visibility.Collapsed;
            // The second row is shared: it holds the end point for Swipe and the random upper
            // bound in ms for Wait.
            RowPos2.Visibility = (op == MacroOp.Swipe || op == MacroOp.Wait) ? Visibility.Visible : Visibility.Collapsed;
            LblPos2.Text = op == MacroOp.Wait ? "随机上限（ms；0 或小于上行 = 固定时长）" : "终点（归一化 0~1）";
            TxtX2.IsEnabled = true;
            RowDur.Visibility = (op == MacroOp.Tap || op == MacroOp.Wait || op == MacroOp.Swipe || op == MacroOp.Stick) ? Visibility.Visible : Visibility.Collapsed;
            RowSwipeMode.Visibility = op == MacroOp.Swipe ? Visibility.Visible : Visibility.Collapsed;
            RowSwipeHold.Visibility = op == MacroOp.Swipe ? Visibility.Visible : Visibility.Collapsed;
            RowRadius.Visibility = (op == MacroOp.Tap || op == MacroOp.Swipe) ? Visibility.Visible : Visibility.Collapsed;
            RowStick.Visibility = op == MacroOp.Stick ? Visibility.Visible : Visibility.Collapsed;
            RowStrength.Visibility = op == MacroOp.Stick ? Visibility.Visible : Visibility.Collapsed;

            if (op == MacroOp.Stick) { LblStrength.Text = "摇杆强度 (0~1)"; TxtStrengthHint.Text = "1.0 = 推到摇杆半径的尽头。摇杆中心自动取方案里的摇杆组件；方案里没有摇杆组件时，用本动作自己的坐标。"; }
            else TxtStrengthHint.Text = "";

            BtnPickPos.Content = op == MacroOp.Swipe ? "在大图上选起点…" : "选择位置…";
            BtnPickPos2.Visibility = op == MacroOp.Swipe ? Visibility.Visible : Visibility.Collapsed;
            LblPos.Text = op == MacroOp.Swipe ? "起点（归一化 0~1）" : "位置（归一化 0~1）";
            LblDur.Text = op switch { MacroOp.Tap => "按下时长 (ms)", MacroOp.Wait => "等待时长 (ms)", MacroOp.Swipe => "滑动时长 (ms)", MacroOp.Stick => "持续时长 (ms)", _ => "时长 (ms)" };

            // Coordinates show four decimals. CommitParams parses them back with the same
            // current-culture rules.
            TxtX.Text = _sel.X.ToString("0.0000");
            TxtY.Text = _sel.Y.ToString("0.0000");
            // 第二行：Wait 显示随机上限（ms），滑动显示坐标 x2
            if (_sel.Op == MacroOp.Wait) TxtX2.Text = _sel.WaitMaxMs.ToString();
            else TxtX2.Text = _sel.X2.ToString("0.0000");
            TxtY2.Text = _sel.Y2.ToString("0.0000");
            TxtDur.Text = _sel.DurMs.ToString();
            TxtHoldStart.Text = _sel.HoldStartMs.ToString();
            TxtHoldEnd.Text = _sel.HoldEndMs.ToString();
            TxtRadius.Text = _sel.Radius.ToString("0.0000");
            TxtStrength.Text = _sel.Strength.ToString("0.00");
            // Flag is the swipe mode 0, 1 or 2; any other value displays as 0.
            CmbSwipeMode.SelectedIndex = _sel.Flag == 2 ? 2 : _sel.Flag == 1 ? 1 : 0;
            // The same Flag is clamped to 0..7 for the stick direction. CommitParams writes Flag
            // back only from the combo that matches the step's kind.
            CmbStickDir.SelectedIndex = Math.Clamp(_sel.Flag, 0, 7);

            _suppress = oldSup;
            UpdatePickHint();
        }

        private void CommitParams()
        {
            if (_sel == null) return;
            // Each value falls back to the step's current value when the text doesn't parse, then
            // is clamped. For example, "1.5" becomes 1 and "abc" keeps the old X.
            _sel.X = ClampF(ParseF(TxtX.Text, _sel.X), 0f, 1f);
            _sel.Y = ClampF(ParseF(TxtY.Text, _sel.Y), 0f, 1f);
            if (_sel.Op == MacroOp.Wait)
            {
                // X2 行在 Wait 下复用为随机上限毫秒（0 = 固定时长）
                _sel.WaitMaxMs = Math.Clamp((int)ParseF(TxtX2.Text, _sel.WaitMaxMs), 0, 60000);
            }
            else
            {
                _sel.X2 = ClampF(ParseF(TxtX2.Text, _sel.X2), 0f, 1f);
            }
            _sel.Y2 = ClampF(ParseF(TxtY2.Text, _sel.Y2), 0f, 1f);
            // Durations are clamped to 0..600000 ms.
            _sel.DurMs = Math.Clamp((int)ParseF(TxtDur.Text, _sel.DurMs), 0, 600_000);
            // The hold times fall back to 0, not the previous value, and parse as invariant
            // integers, so "12.5" becomes 0.
            _sel.HoldStartMs = Math.Clamp(TryParseIntOr(TxtHoldStart.Text, 0), 0, 60000);
            _sel.HoldEndMs = Math.Clamp(TryParseIntOr(TxtHoldEnd.Text, 0), 0, 60000);
            // Radius is capped at 0.05 of the normalized range.
            _sel.Radius = ClampF(ParseF(TxtRadius.Text, _sel.Radius), 0f, 0.05f);
            _sel.Strength = ClampF(ParseF(TxtStrength.Text, _sel.Strength), 0f, 1f);
            // Other kinds of step keep their existing Flag.
            if (_sel.Op == MacroOp.Swipe) _sel.Flag = CmbSwipeMode.SelectedIndex;
            else if (_sel.Op == MacroOp.Stick) _sel.Flag = Math.Clamp(CmbStickDir.SelectedIndex, 0, 7);
        }

        private static int TryParseIntOr(string? text, int fallback)
        {
            // Whitespace is trimmed, and only plain integers in invariant culture are accepted.
            return int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;
        }

        /// <summary>有个参数框失去焦点，或选择框改了选择 —— 把参数落到当前步并刷新列表行。</summary>
        private void Param_LostFocus(object sender, RoutedEventArgs e)
        {
            // This handler does nothing while controls are being filled or when no step is
            // selected.
            if (_suppress || _sel == null) return;
            CommitParams();
            // The list row is rebound so its text reflects the committed values.
            RefreshCurrentRow();
        }

        private void Param_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppress || _sel == null) return;
            CommitParams();
            RefreshCurrentRow();
        }

        /// <summary>在参数框里按回车 —— 收束当前步参数、退焦点。</summary>
        private void ParamBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits, refreshes the row and drops keyboard focus; marking it handled stops
            // further routing of the key.
            if (e.Key == Key.Enter)
            {
                CommitParams();
                RefreshCurrentRow();
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        // --- 位置选取 ---

        private void BtnPickPos_Click(object sender, RoutedEventArgs e) => PickPosition(endFocus: false);
        /// <summary>
        /// The end-point button is shown only for Swipe steps and passes endFocus true.
        /// </summary>
        private void BtnPickPos2_Click(object sender, RoutedEventArgs e) => PickPosition(endFocus: true);

        private void PickPosition(bool endFocus)
        {
            if (_sel == null)
            {
                return;
            }
            // This commit lets typed coordinates seed the picker's starting position.
            CommitParams();
            bool doubleMode = _sel.Op == MacroOp.Swipe;   // 滑动：起点终点一起选

            // 序号一律用当前列表序 k+1，和左侧步骤列表一一对应
            var points = new List<PositionPickerWindow.Mark>();
            // Marks are built for every Tap, Down and Swipe step so the picker can show them;
            // steps of other kinds add no mark.
            for (int i = 0; i < _acts.Count; i++)
            {
                MacroActModel a = _acts[i];
                int k = i + 1;
                switch (a.Op)
                {
                    case MacroOp.Tap:
                    case MacroOp.Down:
                        points.Add(new PositionPickerWindow.Mark { Seq = k, X = a.X, Y = a.Y });
                        break;
                    case MacroOp.Swipe:
                        points.Add(new PositionPickerWindow.Mark { Seq = k, X = a.X, Y = a.Y });  // 起点（不标签）
                        // A Swipe adds two marks with the same Seq. Only its end point carries a
                        // label.
                        points.Add(new PositionPickerWindow.Mark { Seq = k, X = a.X2, Y = a.Y2, Label = k + "·终" });  // 终点（标「N·终」）
                        break;
                }
            }

            // !endFocus is passed after doubleMode. A false return, such as on cancel, leaves the
            // step untouched.
            if (!PositionPickerWindow.Pick(Window.GetWindow(this), _scheme, _comp, _sel.X, _sel.Y, _sel.X2, _sel.Y2,
                                           doubleMode, !endFocus, out var r, points))
            {
                return;
            }
            // All four coordinates are copied from the result, whatever the step's kind.
            _sel.X = r.X;
            _sel.Y = r.Y;
            _sel.X2 = r.X2;
            _sel.Y2 = r.Y2;
            // Suppression keeps these writes from re-entering the parameter handlers.
            _suppress = true;
            TxtX.Text = _sel.X.ToString("0.0000");
            TxtY.Text = _sel.Y.ToString("0.0000");
            // Wait steps keep showing WaitMaxMs in the second box, matching ShowParams.
            TxtX2.Text = _sel.Op == MacroOp.Wait ? _sel.WaitMaxMs.ToString() : _sel.X2.ToString("0.0000");
            TxtY2.Text = _sel.Y2.ToString("0.0000");
            _suppress = false;
            RefreshCurrentRow();   // 顺便刷新「像素≈」提示
        }

        private void UpdatePickHint()
        {
            if (TxtPickHint == null) return;   // InitializeComponent 期间的早触发
            if (_sel == null) { TxtPickHint.Text = ""; return; }
            // Without a scheme or a positive size, the reference defaults to 1280×720. For
            // example, X 0.5 and Y 0.25 give pixel (640, 180).
            double refW = _scheme != null && _scheme.RefWidth > 0 ? _scheme.RefWidth : 1280;
            double refH = _scheme != null && _scheme.RefHeight > 0 ? _scheme.RefHeight : 720;
            // Swipe shows start and end coordinates only; other kinds of step add the pixel
            // estimate.
            TxtPickHint.Text = _sel.Op == MacroOp.Swipe
                ? $"起点 ({_sel.X:0.0000}, {_sel.Y:0.0000})\u3000→\u3000终点 ({_sel.X2:0.0000}, {_sel.Y2:0.0000})"
                : $"当前 ({_sel.X:0.0000}, {_sel.Y:0.0000})\u3000≈\u3000{refW:0}×{refH:0} 下的像素 " +
                  $"({(int)Math.Round(_sel.X * refW)}, {(int)Math.Round(_sel.Y * refH)})";
        }

        private void TxtName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This skips the constructor's initial load of the name.
            if (_suppress) return;
            _name = TxtName.Text;
            // A blank name shows a placeholder title, but on OK the component keeps its previous
            // name.
            TxtTitle.Text = "编辑宏动作 · " + (string.IsNullOrWhiteSpace(_name) ? "未命名" : _name);
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The focused box may never have lost focus, so its value is committed here.
            CommitParams();
            if (!string.IsNullOrWhiteSpace(_name)) _comp.Name = _name;
            // Clones are written back so the component and this dialog's list don't share the same
            // objects.
            _comp.MacroActs = _acts.Select(a => a.Clone()).ToList();
            // 通知引擎更新这个宏
            EngineService.Instance.SetMacro(_comp);
            Saved = true;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => CancelAndClose();

        /// <summary>取消并关闭 —— 「取消」按钮或 Esc，什么都不写回。</summary>
        private void CancelAndClose()
        {
            // Saved stays false, so Edit returns false.
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); }
            catch { /* DragMove 可能抛异常，忽略 */ }
        }

        /// <summary>Esc 直接取消并关闭，不管当前焦点在哪（与「取消」按钮同样语义）。</summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Escape is handled; it is marked handled so no other handler sees it.
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            CancelAndClose();
        }

        // ---------------------------------------------------------------- 小工具 ----------------------------------------------------------------

        private static float ParseF(string s, float def) =>
            float.TryParse((s ?? "").Trim(), out float v) ? v : def;

        /// <summary>
        /// The bounds are inclusive. For example, ClampF(0.08, 0, 0.05) gives 0.05, as for Radius.
        /// </summary>
        private static float ClampF(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
