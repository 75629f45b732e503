/*
 * Drives a step-by-step setup tutorial page and an optional guided mode that dims the host window
 * around the control each step is about. The step list is built once into an observable
 * collection. Refresh is the single point that shows the current step, re-reads saved progress
 * from TutorialProgress, runs the step's OnEnter hook and, while a guide is running, repositions
 * the overlay. Guide navigation goes through AdvanceGuide, SkipCurrent and ChooseMode, which check
 * each step's Gate before marking it complete. The overlay is a Canvas added on top of the
 * window's root Panel and removed again by EndGuide. A registry value makes the automatic
 * first-run start happen only once per user.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using KeyMouseMapper.Services;
using Microsoft.Win32;

namespace KeyMouseMapper.Views
{
    /// <summary>交互式引导教程页：左侧步骤列表 + 右侧说明 + 状态 pill。</summary>
    public partial class TutorialOverlay : UserControl
    {
        /// <summary>
        /// Global switch read first by AutoStartIfFirstRun; when false, the tutorial never opens a
        /// guide on its own.
        /// </summary>
        public static bool AutoPopEnabled { get; set; } = true;

        /// <summary>
        /// One tutorial step. Only IsDone and IsCurrent raise change notifications, because they
        /// are the only values Refresh changes after the list is bound; all other properties are
        /// set once in BuildSteps.
        /// </summary>
        public sealed class GuideStep : INotifyPropertyChanged
        {
            public string Id        { get; set; } = "";
            public int    Order     { get; set; }
            public string Title     { get; set; } = "";
            public string Short     { get; set; } = "";
            public string Body       { get; set; } = "";
            public string Tip       { get; set; } = "";
            public string TargetLabel { get; set; } = "";
            /// <summary>
            /// Index of the MockNav border (0 to 4) that HighlightMock lights up for this step.
            /// </summary>
            public int    MockIndex { get; set; }

            bool _isDone;
            /// <summary>
            /// Raises PropertyChanged only on a real change, so the foreach in Refresh can assign
            /// every step on each call without needless list updates.
            /// </summary>
            public bool IsDone     { get => _isDone;    set { if (_isDone    != value) { _isDone    = value; OnChanged(nameof(IsDone));    } } }
            bool _isCurrent;
            public bool IsCurrent  { get => _isCurrent; set { if (_isCurrent != value) { _isCurrent = value; OnChanged(nameof(IsCurrent)); } } }

            public event PropertyChangedEventHandler? PropertyChanged;
            void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

            /// <summary>引导用：这一步在主窗口 XAML 里对应的侧栏导航名，用来自动切换页面。</summary>
            public string NavName    { get; set; } = "";
            /// <summary>
            /// x:Name of the control to spotlight; ResolveTarget looks it up first on the window,
            /// then inside TargetPage.
            /// </summary>
            public string TargetName  { get; set; } = "";
            public string TargetPage { get; set; } = "";
            /// <summary>这一步的进入校验：返回非空字符串 = 提示文案（不许往下走），返回 null = 放行。</summary>
            public Func<string?>? Gate;
            /// <summary>选填步：允许点「跳过 → 下一步」（仍标记完成，便于断点续跑不再卡住）。</summary>
            public bool Skippable { get; set; }
            /// <summary>跳过这步时的轻提示（如「未设置平板，无法使用指针」）。</summary>
            public string SkipNote { get; set; } = "";
            /// <summary>这一步「真正到位」时做的事（把 UI 状态同步到控件上，使校验与进度看起来一致）。</summary>
            public Action? OnEnter;
        }

        /// <summary>
        /// Ordered steps; an index in this collection is what _current and the Prev/Next buttons
        /// work with, while Order is only the number shown to the user.
        /// </summary>
        readonly ObservableCollection<GuideStep> _steps = new();
        /// <summary>
        /// Index of the step on display. Refresh clamps it to 0..Count-1 before using it.
        /// </summary>
        int _current;

        // ──────── 引导用的遮罩层 state（全程存活）────────
        Canvas?        _mask;                                    // 盖在主窗口内容最上层
        /// <summary>
        /// Root Panel of the host window that holds _mask; its SizeChanged event keeps the overlay
        /// aligned while the guide runs.
        /// </summary>
        Panel?         _hostRoot;
        /// <summary>
        /// Set by EnsureOverlay and used for every FindName lookup during the guide.
        /// </summary>
        System.Windows.Window? _hostWindow;                      // 引导时要挪/点的控件都在这里面
        FrameworkElement? _holeElem;                             // 当前选中的目标控件，用于位置刷新
        Rectangle? _dimTop, _dimBottom, _dimLeft, _dimRight;     // 半透明四块盖住屏幕
        Border?    _ring;                                        // 高亮蒙版上那一圈
        Border?    _callout;                                     // 当前步骤说明卡
        TextBlock? _calloutTitle, _calloutBody, _calloutHint;
        StackPanel? _calloutBtns;
        /// <summary>
        /// True between StartGuide and EndGuide. It decides whether Next only browses or checks and
        /// completes steps, and whether Refresh draws the overlay.
        /// </summary>
        bool _guideActive;
        /// <summary>
        /// Static, so the automatic start is tried at most once per process even when the page is
        /// loaded again.
        /// </summary>
        static bool _autoPopTried;
        /// <summary>
        /// Registry location of the persisted "auto-start already happened" marker; only whether
        /// the value exists is checked.
        /// </summary>
        const string AutoPopRegPath = @"HKEY_CURRENT_USER\Software\可玩映射";
        const string AutoPopRegKey  = "TutorialAutoPopDone";

        /// <summary>
        /// Gate flag for the rotation step. HookRotation sets it from the combo's current
        /// selection, and the combo's events set it to true.
        /// </summary>
        static bool _rotChosen;
        /// <summary>
        /// Gate flag for the firmware step. In this file only the "already flashed" callout button
        /// sets it.
        /// </summary>
        static bool _flashConfirmed;
        /// <summary>
        /// Combo box whose events are currently subscribed, kept so HookRotation and EndGuide can
        /// unsubscribe from exactly that instance.
        /// </summary>
        ComboBox? _rotCombo;

        public TutorialOverlay()
        {
            InitializeComponent();
            Loaded   += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Restores the saved position on each load. A missing or unknown LastStep id makes IndexOf
        /// return -1, which becomes step 0.
        /// </summary>
        void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // BuildSteps runs only while the collection is empty, so a second Loaded does not add
            // duplicate steps.
            if (_steps.Count == 0) BuildSteps();
            if (StepList.ItemsSource == null) StepList.ItemsSource = _steps;
            // The dismiss checkbox mirrors the stored flag; Load is called again on the next line
            // to read LastStep.
            ChkDismiss.IsChecked = TutorialProgress.Load().Dismissed;
            _current = IndexOf(TutorialProgress.Load().LastStep);
            if (_current < 0) _current = 0;
            Refresh();
            // 首次进入：没做过任何引导步骤 → 延后自动开始引导。
            AutoStartIfFirstRun();
        }

        /// <summary>每次使用/进入教程页时，若用户还没上手教程（CompletedCount==0）且本进程尚未自动弹过，
        /// 则延后自动开始引导（与「开始引导」完全等价）。只弹一次、且只对没做过的用户生效。</summary>
        public void AutoStartIfFirstRun()
        {
            // Marked as tried before any other check, so even an early return below uses up this
            // process's single attempt.
            if (!AutoPopEnabled || _autoPopTried) return;
            _autoPopTried = true;
            // A guide the user already started counts as the first run, so nothing is queued.
            if (_guideActive) return;                                            // 已在引导中，避免重复触发
            // A user with any completed step is treated as not new: the marker is written so later
            // runs skip the registry check too. If reading progress throws, the check falls
            // through to the registry test.
            try { if (TutorialProgress.CompletedCount > 0) { MarkAutoPopDone(); return; } } catch { /* 读取失败保守处理 */ }
            // The registry marker survives restarts, so the guide opens on its own at most once
            // per user, not once per process.
            if (AutoPopAlreadyDone()) return;                                    // 持久化：跨重启只弹一次
            // Queued at ApplicationIdle so the window has finished loading and layout before the
            // overlay measures controls; the lambda checks IsLoaded and _guideActive again because
            // either can change before it runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The marker is written only after StartGuide returns without throwing, so a
                    // failed attempt can be tried again on a later start.
                    if (IsLoaded && !_guideActive)
                    {
                        _current = 0;
                        Refresh();
                        StartGuide();
                        MarkAutoPopDone();
                    }
                }
                catch { /* 首跑弹出失败不影响正常使用 */ }
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Any existing value counts as done, whatever it contains; a read error is treated as "not
        /// done".
        /// </summary>
        static bool AutoPopAlreadyDone()
        {
            try { return Registry.GetValue(AutoPopRegPath, AutoPopRegKey, null) != null; }
            catch { return false; }
        }
        /// <summary>
        /// Stores a string under the current-user key; Registry.SetValue creates the key path if it
        /// is missing.
        /// </summary>
        static void MarkAutoPopDone()
        {
            try { Registry.SetValue(AutoPopRegPath, AutoPopRegKey, "1"); }
            catch { /* 只是防止反复弹，失败也不影响功能 */ }
        }

        /// <summary>
        /// Tears the overlay down silently so no mask stays on the host window after this page
        /// leaves the tree, and the sidebar is not switched back.
        /// </summary>
        void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            EndGuide(silent: true);
        }

        /// <summary>
        /// Defines the fixed tutorial. Each step names the sidebar button (NavName), page
        /// (TargetPage) and control (TargetName) that ShowOverlayFor and ResolveTarget use. Steps
        /// with no Gate always pass when Next is pressed.
        /// </summary>
        void BuildSteps()
        {
            // Firmware step: its Gate passes only once _flashConfirmed is set, which happens
            // through the "already flashed, skip" button that BuildCalloutButtons adds for the id
            // "flash".
            _steps.Add(new GuideStep { Id = "flash", Order = 1, Title = "刷固件 / 确认固件", Short = "新盒子第一次用必须先刷固件",
                NavName = "NavSettings", TargetPage = "PageSettings", TargetName = "BtnConnect",
                MockIndex = 2, TargetLabel = "设备 / 设置 →「连接」区域（刷固件工具在群里下载）",
                Body = "新盒子第一次使用，必须先刷固件；固件升级时也必须先刷。已经是最新固件可以点「已刷好，跳过」。" +
                       "\n操作：打开固件刷写工具 → 选盒子的串口 → 选对应固件 → 开始刷写 → 等待提示成功 → 拔插盒子重新连接 →" +
                       " 查看固件版本是否正常。",
                Tip = "刷写过程中不要拔线。串口选不到：换数据线、确认上电、重新刷新。"
                     ,
                Gate = () => _flashConfirmed ? null
                    : "还没确认固件：完成刷写并看到成功提示后，或点「已刷好，跳过」（已是最新固件），才能进入下一步。"});

            // Connection step: its Gate reads the status TextBlock on the settings page and passes
            // only while the text contains "已连接"; a missing label blocks the step.
            _steps.Add(new GuideStep { Id = "connect_test", Order = 2, Title = "连接盒子并测试触点", Short = "刷新串口 → 连接 → 测触点",
                NavName = "NavSettings", TargetPage = "PageSettings", TargetName = "BtnConnect",
                MockIndex = 2, TargetLabel = "设备 / 设置 →「连接」按钮",
                Body = "点「刷新串口」，在列表里选盒子的串口，再点「连接」。连上后会显示固件版本；然后点「测试触点」，平板上应该有反应。",
                Tip = "列表里没有串口：换一根能传数据的线，确认盒子上电后重新刷新。"
                     ,
                Gate = () => { var c = FindConnState(); return c != null && (c.Text ?? "").Contains("已连接") ? null : "还没连上盒子：先刷新串口、选好串口再点「连接」，看到固件版本、测过触点后才能继续。"; }});

            // Tablet step has no Gate and is Skippable, so the callout adds a skip button and
            // shows SkipNote after skipping.
            _steps.Add(new GuideStep { Id = "tablet", Order = 3, Title = "平板设置", Short = "装 App、给权限、连 Wi-Fi（可跳过）",
                NavName = "NavSettings", TargetPage = "PageSettings", TargetName = "PanelPointer",
                MockIndex = 2, TargetLabel = "设备 / 设置 →「手机指针（局域网）」卡片",
                Body = "这一步在平板上做：安装手机端 App → 开启悬浮窗权限 → 关闭电池优化 → 平板和电脑连同一个 Wi-Fi → " +
                       "把平板 IP 填到右边这个框里 → 启动手机指针 → 游戏里开 120Hz 和全屏。\n暂时不方便弄可以跳过，之后随时回来补。",
                Tip = "填完 IP 点启动，平板上出现小圆点就说明通了。",
                Skippable = true, SkipNote = "平板还没设置，指针和触摸可能不可用，之后记得回来补这一步。"});

            // Rotation step: OnEnter runs HookRotation on every Refresh of this step, which
            // re-reads the combo and subscribes to its events; the Gate then reads _rotChosen.
            _steps.Add(new GuideStep { Id = "rotation", Order = 4, Title = "确认摆放方向", Short = "按充电口的方向选角度",
                NavName = "NavSettings", TargetPage = "PageSettings", TargetName = "CmbRotation",
                MockIndex = 2, TargetLabel = "设备 / 设置 →「坐标方向」→ 旋转下拉框",
                Body = "平板横着放，看充电口在哪一边：\n· 充电口在右边 → 选 90°；\n· 充电口在左边 → 选 270°；\n· 用采集卡 → 选 0°。\n方向选错，触摸方向会跟着错。",
                Tip = "在旁边的下拉框里点一个角度，选完才能继续。",
                Gate = () => _rotChosen ? null : "先在「旋转」下拉框里选一个角度（右 90° / 左 270° / 采集卡 0°），选完就能继续。",
                OnEnter = HookRotation});

            // Scheme step has no Gate; Next completes it unconditionally.
            _steps.Add(new GuideStep { Id = "scheme", Order = 5, Title = "新建方案", Short = "起名字、选游戏、导入平板截图",
                NavName = "NavMapping", TargetPage = "PageMapping", TargetName = "BtnNew",
                MockIndex = 1, TargetLabel = "映射编辑 →「新建键位」按钮 +「选择图片…」按钮",
                Body = "点「新建键位」，填方案名、选游戏和参考分辨率；然后点旁边的「选择图片…」导入一张平板游戏截图当背景。" +
                       "\n截图只作为背景参考，不参与触摸计算；不再提供视频源底图。不用采集卡也能正常新建。",
                Tip = "弄完记得点「保存」。"});

            // Mode step: BuildCalloutButtons gives it two mode buttons in place of Next, and
            // ChooseMode stores the mode and moves on.
            _steps.Add(new GuideStep { Id = "mode", Order = 6, Title = "选个模式", Short = "基础模式够用；高级模式加宏",
                NavName = "NavMapping", TargetPage = "PageMapping", TargetName = "CanvasHost",
                MockIndex = 1, TargetLabel = "映射编辑 → 中间画布",
                Body = "两种玩法，下面选一个：\n· 基础模式 —— 新建的方案里已经有 5 样东西：移动摇杆、视角控制、开火键、瞄准键、模式切换。" +
                       "这 5 个默认就有，不用重复加，你只要挪位置、绑按键。\n· 高级模式 —— 在这 5 个之外，再加单点点击、宏、技能 / 小眼睛 / 视角切换这些。",
                Tip = "拿不准就选基础模式，够用了。"
            });

            // Key-binding step targets the same canvas as the mode step, so the spotlight stays in
            // place between the two.
            _steps.Add(new GuideStep { Id = "keys", Order = 7, Title = "摆键位并绑定按键", Short = "添加组件 → 拖位置 → 双击绑键",
                NavName = "NavMapping", TargetPage = "PageMapping", TargetName = "CanvasHost",
                MockIndex = 1, TargetLabel = "映射编辑 → 画布上的组件",
                Body = "添加移动、视角、开火、瞄准、技能等组件，拖到游戏里对应的位置；双击组件绑定键盘按键。" +
                       "\n注意：开火键只能有 1 个，瞄准键也只能有 1 个，别绑重复。改完点「保存」。",
                Tip = "组件别叠在一起，位置尽量和游戏按钮对齐。"});

            // Optional capture step with a skip button; skipping still marks it complete.
            _steps.Add(new GuideStep { Id = "capture", Order = 8, Title = "采集参数（可选）", Short = "不用采集卡就不要勾选",
                NavName = "NavMapping", TargetPage = "PageMapping", TargetName = "CaptureParamPanel",
                MockIndex = 1, TargetLabel = "映射编辑 →「采集参数输出」面板",
                Body = "不用采集卡：不要勾选「采集参数输出」，保持 1:1。\n用采集卡：勾选后只填采集卡分辨率（例如 1920×1080），点「应用」。" +
                       "\n画布仍然显示正常键位，不会被压缩；取消勾选立即恢复 1:1。",
                Tip = "拿不准就跳过，这一步只影响游戏里的输出坐标。"
                     ,
                Skippable = true, SkipNote = "已跳过采集参数；用采集卡时再回来勾选。"});

            // Recoil step highlights the config button; ResolveTarget falls back to the page or
            // sidebar button when the control is not in the window's name scope.
            _steps.Add(new GuideStep { Id = "dynrecoil", Order = 9, Title = "动态压枪", Short = "填弹道 → 设为当前 → 保存并下发",
                NavName = "NavMapping", TargetPage = "PageMapping", TargetName = "BtnDynRecoilConfig",
                MockIndex = 1, TargetLabel = "映射编辑 → 右侧属性面板 →「动态压枪」区（选中开火键组件后出现）",
                Body = "先在画布上点一下开火键组件，右侧会出现「动态压枪」区，点「配置 / 新建…」打开配置：" +
                       "新建一条 → 填射速（RPM）、参考灵敏度、强度 → 一发一发填弹道 → 需要的话设置力度时间轴。" +
                       "\n调好后点「★ 设为当前」，最后一定点「保存并下发」。" +
                       "\n重点：只点「设为当前」不够，必须「保存并下发」才生效。",
                Tip = "数值不用一次调完美，后面第 13 步还会统一微调。"});

            // The macro step is skipped and marked complete automatically by AdvanceGuide and
            // ChooseMode when the stored mode is "basic"; its Id must stay "macro" for that check.
            _steps.Add(new GuideStep { Id = "macro", Order = 10, Title = "宏与组合键", Short = "高级模式：一键连招（基础模式跳过）",
                NavName = "NavMacro", TargetPage = "PageMacro", TargetName = "BtnNewMacro",
                MockIndex = 3, TargetLabel = "宏 →「新建宏」按钮",
                Body = "仅高级模式。点「新建宏」，绑一个触发键，往里加动作（按键、等待时间），保存后到游戏里试一试。" +
                       "\n注意别把宏绑在开火键上，会打架。",
                Tip = "基础模式用不到这一步，会自动跳过。"
            });

            // Run step points at the start button on the mapping page.
            _steps.Add(new GuideStep { Id = "run", Order = 11, Title = "开始映射", Short = "保存 → 开始 → 逐项试一遍",
                NavName = "NavMapping", TargetPage = "PageMapping", TargetName = "BtnStart",
                MockIndex = 1, TargetLabel = "映射编辑 →「开始映射」按钮",
                Body = "先保存方案，再点「开始映射」（或按 F12），切到游戏里逐项测试：移动、视角、开火、瞄准、点击。" +
                       "\n测完再按 F12 停止。",
                Tip = "哪里不对就回软件里改，改完保存再开。"
            });

            // Backup step highlights the export button.
            _steps.Add(new GuideStep { Id = "save", Order = 12, Title = "保存与备份", Short = "方案存哪、怎么导出",
                NavName = "NavMapping", TargetPage = "PageMapping", TargetName = "BtnExport",
                MockIndex = 1, TargetLabel = "映射编辑 →「导出」按钮",
                Body = "保存方案；点「导出」可以把键位导出成文件，压枪配置在压枪窗口里也能导出。" +
                       "\n建议把导出的文件备份一份，重装系统也不怕。",
                Tip = "换电脑时把导出文件拷过去再导入就行。"
            });

            // Text-only step with no NavName or TargetName: ResolveTarget returns null and the
            // overlay falls back to a centred callout over a fully dimmed window.
            _steps.Add(new GuideStep { Id = "fine", Order = 13, Title = "最后微调", Short = "全部跑通后统一调细节",
                MockIndex = 1, TargetLabel = "纯说明 · 都弄完了再回来调",
                Body = "全部跑通之后，再回头统一调整：组件位置、按键绑定、压枪强度、摇杆范围、点击范围。" +
                       "\n调完记得保存。",
                Tip = "一次只调一项，调完试一次，别一口气全动。"
            });

            // FAQ step; MockIndex 4 selects the last mock sidebar entry.
            _steps.Add(new GuideStep { Id = "faq", Order = 14, Title = "常见问题", Short = "现象 + 检查方向",
                MockIndex = 4, TargetLabel = "纯说明 · 对号入座",
                Body = "· 指针偏移 —— 平板 IP 填对、指针校准到平板中心；方向不对回第 4 步；" +
                       "\n· 键位压缩 —— 采集参数没勾却感觉压缩：进映射页看「采集参数输出」是否被误勾，取消即恢复 1:1；" +
                       "\n· 串口连不上 —— 换数据线、确认上电、重新刷新；" +
                       "\n· 单文件打不开 —— 重新下载完整安装包，右键管理员运行；" +
                       "\n· 手柄按键 —— 设置页「手柄模式」开启后，按键映射表里逐项绑 VK；左摇杆方向不对勾「Y 反向」；" +
                       "\n· 状态栏遮挡 —— 把顶部组件整体下移一点再保存。",
                Tip = "对不上的别硬猜，看下一步。"
            });

            // Final step: since it is last, BuildCalloutButtons labels its primary button "完成" and
            // AdvanceGuide ends the guide.
            _steps.Add(new GuideStep { Id = "help", Order = 15, Title = "遇到问题", Short = "群里直接问映射助手",
                MockIndex = 4, TargetLabel = "纯说明 · 教程到此结束",
                Body = "如果按教程设置后还有问题，直接在群里 @映射助手，用文字说明：出现了什么现象、在哪一步出现、用什么设备、已经试过哪些操作。" +
                       "不用发图片和日志。",
                Tip = "点「完成」结束教程。祝手感越来越好！"});
        }

        /// <summary>
        /// Linear search by Id; returns -1 for a null, empty or unknown id so callers can fall
        /// back.
        /// </summary>
        int IndexOf(string? id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            for (int i = 0; i < _steps.Count; i++) if (_steps[i].Id == id) return i;
            return -1;
        }

        /// <summary>
        /// Central redraw. It clamps _current (for example, 20 with 15 steps becomes 14), fills the
        /// detail pane, re-reads completion for all steps, updates buttons, persists LastStep, runs
        /// OnEnter and, during a guide, repositions the overlay.
        /// </summary>
        void Refresh()
        {
            if (_steps.Count == 0) return;
            // Clamp before indexing so a stale saved index or an overshoot from a caller cannot go
            // out of range.
            _current = Math.Max(0, Math.Min(_current, _steps.Count - 1));
            var s = _steps[_current];

            BarProgress.Maximum = _steps.Count;
            TxtStepNo.Text      = $"步骤 {s.Order} / {_steps.Count}";
            TxtStepTitle.Text   = s.Title;
            TxtStepBody.Text    = s.Body;
            TxtStepTip.Text     = s.Tip;
            TxtTarget.Text      = s.TargetLabel;

            // The status pill shows only whether this step is complete; the brushes come from
            // application resources and FindResource throws if a key is missing.
            bool done = TutorialProgress.IsCompleted(s.Id);
            TxtStatus.Text      = done ? "已完成" : "未完成";
            StatusPill.Background = (Brush)FindResource(done ? "BrushPrimaryDim" : "BrushInputBg");
            TxtStatus.Foreground  = (Brush)FindResource(done ? "BrushOkInk"      : "BrushTextSub");

            // Every step's done mark is re-read, so loaded or reset progress shows on the whole list.
            foreach (var x in _steps) { x.IsCurrent = ReferenceEquals(x, s); x.IsDone = TutorialProgress.IsCompleted(x.Id); }

            // The progress bar counts completed ids, not the position of _current, so skipped or
            // auto-completed steps count too.
            int cnt = TutorialProgress.CompletedCount;
            BarProgress.Value     = cnt;
            TxtProgressText.Text  = $"进度 {cnt} / {_steps.Count}";

            // These buttons only browse; completion in guide mode goes through AdvanceGuide.
            BtnPrev.IsEnabled     = _current > 0;
            BtnNext.IsEnabled     = _current < _steps.Count - 1;
            BtnGuide.Content      = _guideActive ? "结束引导" : "开始引导";

            // The mock sidebar highlight follows the current step's MockIndex.
            HighlightMock(s.MockIndex);
            // The current step is saved on every Refresh, which is what OnLoaded restores.
            TutorialProgress.SetLastStep(s.Id);
            // OnEnter runs on every Refresh of this step, not just on first entry, so it must be
            // safe to repeat; HookRotation unsubscribes before subscribing.
            s.OnEnter?.Invoke();

            // While a guide runs, every navigation path that calls Refresh also moves the
            // spotlight.
            if (_guideActive) ShowOverlayFor(s);
        }

        /// <summary>
        /// Highlights exactly one of the five named mock sidebar borders; an index outside 0..4
        /// leaves all five cleared.
        /// </summary>
        void HighlightMock(int idx)
        {
            var hi   = (Brush)FindResource("BrushPrimaryDim");
            var clear= Brushes.Transparent;
            var fgHi = (Brush)FindResource("BrushTextMain");
            var fgLo = (Brush)FindResource("BrushTextSub");
            // Borders are found by name; a missing one is skipped.
            for (int i = 0; i < 5; i++)
            {
                if (FindName("MockNav" + i) is Border nav)
                {
                    bool on = i == idx;
                    nav.Background = on ? hi : (Brush?)clear;
                    if (nav.Child is TextBlock tb) tb.Foreground = on ? fgHi : fgLo;
                }
            }
        }

        /// <summary>
        /// Picks the window to search: the one cached during the guide, then the window holding
        /// this control, then the application's first window when neither exists.
        /// </summary>
        System.Windows.Window? HostWin()
        {
            var w = _hostWindow
                    ?? System.Windows.Window.GetWindow(this)
                    ?? (Application.Current?.Windows.Count > 0 ? Application.Current.Windows[0] : null);
            return w;
        }

        /// <summary>
        /// Two-step lookup, because the connection label is named inside the settings page's own
        /// name scope and a plain window-level FindName would not reach it.
        /// </summary>
        TextBlock? FindConnState()
        {
            return (HostWin()?.FindName("PageSettings") as FrameworkElement)?.FindName("TxtConnState") as TextBlock;
        }

        /// <summary>
        /// Re-binds the rotation gate to the current combo. The old subscription is always removed
        /// first, so repeated Refresh calls never stack handlers.
        /// </summary>
        void HookRotation()
        {
            // Drops events from any previously hooked combo, which may be a different instance
            // after the page was rebuilt.
            if (_rotCombo != null)
            {
                try
                {
                    _rotCombo.SelectionChanged -= RotComboChanged;
                    _rotCombo.DropDownClosed   -= RotComboClosed;
                }
                catch { }
                _rotCombo = null;
            }
            // Reset before the lookup: if the combo cannot be found, the gate stays closed.
            _rotChosen = false;
            var settingsPage = HostWin()?.FindName("PageSettings") as FrameworkElement;
            // The combo lives inside the settings page's name scope, so it is looked up through
            // that page.
            if (settingsPage != null
                && settingsPage.FindName("CmbRotation") is ComboBox ro)
            {
                _rotCombo = ro;
                // 默认 index 0 = 无旋转 = 未主动选，避免默认跳过这步
                _rotChosen = ro.SelectedIndex != 0;
                ro.SelectionChanged -= RotComboChanged;
                ro.SelectionChanged += RotComboChanged;
                ro.DropDownClosed   -= RotComboClosed;
                ro.DropDownClosed   += RotComboClosed;
            }
        }

        /// <summary>
        /// Any selection change counts as a choice and clears a shown gate warning.
        /// </summary>
        void RotComboChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _rotChosen = true;
            if (_calloutHint != null) _calloutHint.Text = "";
        }

        /// <summary>
        /// Closing the drop-down also counts, so a user who opens the list and keeps the selected
        /// angle can still pass the gate.
        /// </summary>
        void RotComboClosed(object? sender, EventArgs e)
        {
            _rotChosen = true;
            if (_calloutHint != null) _calloutHint.Text = "";
        }

        // ──────── 事件 ────────

        void StepCard_Click(object sender, RoutedEventArgs e)
        {
            // Step cards carry the step Id in Tag; an unknown id leaves the current step as it is.
            if (sender is Button btn && btn.Tag is string id)
            {
                int i = IndexOf(id);
                if (i >= 0) { _current = i; Refresh(); }
            }
        }

        /// <summary>
        /// Prev never checks gates or changes progress, including during a guide.
        /// </summary>
        void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_current > 0) { _current--; Refresh(); }
        }

        void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // Without a guide the button only browses, like BtnPrev; during a guide it checks and
            // marks the step.
            if (!_guideActive) { if (_current < _steps.Count - 1) { _current++; Refresh(); } return; }
            // During a guide Next goes through the gate, so the button can stay on a step and show
            // a hint in the callout.
            AdvanceGuide();
        }

        /// <summary>
        /// Clears all stored progress, closes any running guide without switching the sidebar, and
        /// returns to step 0.
        /// </summary>
        void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            TutorialProgress.Reset();
            EndGuide(silent: true);
            _current = 0;
            Refresh();
        }

        /// <summary>
        /// Stores only the checkbox state; the tutorial's own behaviour does not read the flag in
        /// this file.
        /// </summary>
        void ChkDismiss_Changed(object sender, RoutedEventArgs e)
        {
            TutorialProgress.SetDismissed(ChkDismiss.IsChecked == true);
        }

        /// <summary>
        /// Toggles the guide; ending it here is non-silent, so the sidebar switches back to the
        /// tutorial page.
        /// </summary>
        void BtnGuide_Click(object sender, RoutedEventArgs e)
        {
            if (_guideActive) { EndGuide(false); return; }
            StartGuide();
        }

        // ──────── 引导流程 ────────

        void StartGuide()
        {
            // If the window content is not a Panel no overlay can be added, and the guide does not
            // start, leaving _guideActive false.
            if (!EnsureOverlay()) return;
            // Set before ShowOverlayFor so later Refresh calls keep drawing the overlay.
            _guideActive = true;
            BtnGuide.Content = "结束引导";
            ShowOverlayFor(_steps[_current]);
            // FadeIn sets Opacity to 1 right away; the animation only runs from 0 while the
            // overlay is shown.
            FadeIn(_mask!, 220);
        }

        /// <summary>
        /// Guide-mode Next. It runs the current step's Gate; a non-null message is shown in the
        /// callout and the step stays. Otherwise the step is marked complete and the guide moves
        /// on, skipping the macro step in basic mode, or ends after the last step.
        /// </summary>
        void AdvanceGuide()
        {
            if (!_guideActive || _steps.Count == 0) return;

            var cur = _steps[_current];
            // A step with no Gate yields null here and always passes.
            var block = cur.Gate?.Invoke();
            if (block != null)
            {
                if (_calloutHint != null)
                {
                    _calloutHint.Text = block;
                    _calloutHint.Visibility = Visibility.Visible;
                }
                return;
            }

            // Marked before moving, so the saved progress is correct even if the next Refresh
            // throws.
            TutorialProgress.MarkCompleted(cur.Id);

            // 下一步若是「宏（高级功能）」而当前是「基础模式」—— 自动跳过。
            int next = _current + 1;
            // Example: on the "dynrecoil" step (index 8) with Mode "basic", next is 9, which is
            // "macro", so it is marked done and next becomes 10 ("run"). The mode comparison is
            // ordinal and case-sensitive.
            if (next < _steps.Count
                && _steps[next].Id == "macro"
                && string.Equals(TutorialProgress.Mode, "basic", StringComparison.Ordinal))
            {
                TutorialProgress.MarkCompleted("macro");
                next++;
            }

            // Past the end, the guide ends non-silently, which also checks the tutorial sidebar
            // button.
            if (next < _steps.Count)
            {
                _current = next;
                Refresh();
            }
            else
            {
                TutorialProgress.MarkCompleted(cur.Id);
                EndGuide(false);
            }
        }

        /// <summary>选填步「跳过」：仍标记完成（断点续跑不卡住），切到下一步。</summary>
        void SkipCurrent()
        {
            // Ignored outside a guide and on steps without Skippable, so only the callout's skip
            // button can trigger it.
            if (!_guideActive || _steps.Count == 0) return;
            var s = _steps[_current];
            // Skipping still marks the step complete, so resuming later does not stop on it again.
            if (!s.Skippable) return;
            TutorialProgress.MarkCompleted(s.Id);
            // On the last step the skip only marks completion and the view stays where it is.
            if (_current < _steps.Count - 1)
            {
                _current++;
                Refresh();
                // The note is written after Refresh, because Refresh→ShowOverlayFor clears and
                // collapses the hint; the other order would erase it at once.
                if (!string.IsNullOrEmpty(s.SkipNote) && _calloutHint != null)
                {
                    _calloutHint.Text = s.SkipNote;
                    _calloutHint.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Removes the overlay from the host panel, unsubscribes from size changes and the rotation
        /// combo, and clears all overlay references so the next StartGuide builds a fresh one
        /// through EnsureOverlay. Non-silent calls also switch the sidebar back to the tutorial
        /// page.
        /// </summary>
        void EndGuide(bool silent)
        {
            _guideActive = false;
            // Only an overlay that was created has anything to remove; the flags and buttons below
            // are reset either way.
            if (_mask != null)
            {
                try
                {
                    (_hostRoot as Panel)?.Children.Remove(_mask);
                    if (_hostRoot != null) ((FrameworkElement)_hostRoot).SizeChanged -= HostRoot_SizeChanged;
                }
                catch { }
                _mask = null;
                _dimTop = _dimBottom = _dimLeft = _dimRight = null;
                _ring = null;
                _callout = null; _calloutTitle = null; _calloutBody = null; _calloutHint = null; _calloutBtns = null;
                _holeElem = null;
            }
            // The next overlay placement starts without slide animations.
            _overlayShown = false;
            if (BtnGuide != null) BtnGuide.Content = "开始引导";
            // 解绑旋转 SelectionChanged，避免退出后老实例还持静态旧状态
            if (_rotCombo != null)
            {
                try
                {
                    _rotCombo.SelectionChanged -= RotComboChanged;
                    _rotCombo.DropDownClosed   -= RotComboClosed;
                }
                catch { }
                _rotCombo = null;
            }
            // Silent calls (unload, reset) leave the sidebar alone; user-initiated ends return to
            // the tutorial page.
            if (!silent && _hostWindow != null
                && _hostWindow.FindName("NavTutorial") is System.Windows.Controls.RadioButton nav)
                nav.IsChecked = true;
            // Redraws without the overlay, since _guideActive is now false.
            Refresh();
        }

        /// <summary>
        /// Builds the overlay once and caches it; later calls return true right away while _mask
        /// exists. It returns false when the window content is not a Panel.
        /// </summary>
        bool EnsureOverlay()
        {
            // The same Canvas and children are reused for every step until EndGuide clears _mask.
            if (_mask != null) return true;
            _hostWindow = System.Windows.Window.GetWindow(this);
            // The mask is added as a child of the root Panel, so any other kind of root content
            // cannot host it.
            if (_hostWindow?.Content is not Panel panel) return false;
            _hostRoot = panel;

            // 四块半透明矩形围出镂空，把目标控件以外的区域压暗。
            _mask = new Canvas { Background = null };
            // A high Z-index keeps the mask above the other children of the root panel.
            Panel.SetZIndex(_mask, 9000);
            // One frozen brush is shared by all four dim rectangles.
            var brush = MakeDimBrush();
            _dimTop    = MakeDim(brush);
            _dimBottom = MakeDim(brush);
            _dimLeft   = MakeDim(brush);
            _dimRight  = MakeDim(brush);

            // 高亮外圈。不自己吞鼠标，点击落到下层被选中的控件上。
            _ring = new Border
            {
                BorderThickness = new Thickness(2),
                BorderBrush     = (Brush)FindResource("BrushPrimary"),
                CornerRadius    = new CornerRadius(6),
                Background      = Brushes.Transparent,
                IsHitTestVisible = false,
            };

            // Callout card. Its width is capped and its height comes from measuring in
            // PositionOverlay, which places it below or above the hole.
            _callout = new Border
            {
                Background      = (Brush)FindResource("BrushCard"),
                BorderBrush     = (Brush)FindResource("BrushBorderLight"),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(14, 12, 14, 12),
                MaxWidth        = 360,
                Effect          = (Effect)FindResource("ShadowFlyout"),
            };
            var step = new StackPanel();
            _calloutTitle = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("BrushTextMain"), TextWrapping = TextWrapping.Wrap };
            _calloutBody  = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 0), Foreground = (Brush)FindResource("BrushTextSub") };
            _calloutHint  = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Foreground = (Brush)FindResource("BrushWarn"), Visibility = Visibility.Collapsed };
            _calloutBtns  = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            step.Children.Add(_calloutTitle);
            step.Children.Add(_calloutBody);
            step.Children.Add(_calloutHint);
            step.Children.Add(_calloutBtns);
            _callout.Child = step;

            // Order sets drawing order in the Canvas: dim blocks first, then ring, then callout,
            // so the callout stays on top.
            _mask.Children.Add(_dimTop); _mask.Children.Add(_dimBottom); _mask.Children.Add(_dimLeft); _mask.Children.Add(_dimRight);
            _mask.Children.Add(_ring); _mask.Children.Add(_callout);
            panel.Children.Add(_mask);

            // 主窗口 Grid 被缩放时同步蒙版
            ((FrameworkElement)panel).SizeChanged += HostRoot_SizeChanged;
            return true;
        }

        /// <summary>
        /// Dim blocks are not hit-test visible, so the whole window stays clickable while the guide
        /// runs, not just the hole.
        /// </summary>
        static Rectangle MakeDim(Brush b) => new()
        {
            Fill = b,
            IsHitTestVisible = false,                       // 点击落到下层被选中的控件上，不再被蒙版吞掉
            Cursor = Cursors.Arrow,
        };

        /// <summary>
        /// Takes the colour of the BrushOverlay resource, or black when the resource is not a
        /// SolidColorBrush, and sets alpha to 0x50 (80 of 255, about 31% opaque). Color is a
        /// struct, so the resource itself is not changed.
        /// </summary>
        Brush MakeDimBrush()
        {
            var ov = (FindResource("BrushOverlay") as SolidColorBrush)?.Color ?? Colors.Black;
            // Changes only the local copy of the colour.
            ov.A = 0x50;
            var b = new SolidColorBrush(ov);
            // Frozen so the one brush can be shared by four rectangles without change tracking.
            b.Freeze(); return b;
        }

        /// <summary>
        /// Re-places the overlay for the current step when the root resizes, since the hole is in
        /// absolute Canvas coordinates.
        /// </summary>
        void HostRoot_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            ShowOverlayFor(_steps[_current]);
        }

        /// <summary>
        /// Duration of the slide when the spotlight moves between steps.
        /// </summary>
        static readonly TimeSpan MoveDur = TimeSpan.FromMilliseconds(700);
        /// <summary>
        /// False until the first placement after the overlay appears, so the first placement jumps
        /// into position and later ones slide.
        /// </summary>
        bool _overlayShown;

        /// <summary>
        /// Switches the sidebar to the step's page, fills the callout text and buttons, then queues
        /// PositionOverlay. The hint is reset here on every step change.
        /// </summary>
        void ShowOverlayFor(GuideStep s)
        {
            if (!EnsureOverlay()) return;

            // 确保目标所在的侧边栏页面处于激活状态（从任意页面进入都有效）
            if (!string.IsNullOrEmpty(s.NavName)
                && _hostWindow?.FindName(s.NavName) is System.Windows.Controls.RadioButton nav
                && nav.IsChecked != true)
                nav.IsChecked = true;

            // The null-forgiving operators rely on EnsureOverlay above having built these
            // controls.
            _calloutTitle!.Text = $"步骤 {s.Order} / {_steps.Count} · {s.Title}";
            _calloutBody!.Text  = s.Body;
            _calloutHint!.Text  = "";
            _calloutHint.Visibility = Visibility.Collapsed;
            // Buttons are rebuilt per step because the flash and mode steps use their own sets.
            BuildCalloutButtons(s);

            // 位置计算延后到页面切换、布局完成之后再定位
            Dispatcher.BeginInvoke(new Action(() => PositionOverlay(s)), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Builds the callout's button row. Flash gets confirm and quit, mode gets the two mode
        /// buttons (no quit), and every other step gets Next or Finish, an optional skip and quit.
        /// </summary>
        void BuildCalloutButtons(GuideStep s)
        {
            _calloutBtns!.Children.Clear();
            var btnPrimary = (Style)FindResource("BtnPrimary");
            var btnSm      = (Style)FindResource("BtnSm");
            // The confirm button sets the flag the flash Gate reads before calling AdvanceGuide,
            // so the gate passes on that call.
            if (s.Id == "flash")
            {
                var ok = new Button { Content = "已刷好，跳过", Width = 110, Style = btnPrimary };
                ok.Click += (o, e) => { _flashConfirmed = true; TutorialProgress.MarkCompleted("flash"); AdvanceGuide(); };
                _calloutBtns.Children.Add(ok);
                var quit = new Button { Content = "结束教程", Width = 84, Style = btnSm, Margin = new Thickness(8, 0, 0, 0) };
                quit.Click += (o, e) => EndGuide(silent: false);
                _calloutBtns.Children.Add(quit);
                return;
            }
            // The mode step has no Next button; the only way forward in the guide is choosing a
            // mode.
            if (s.Id == "mode")
            {
                var basic = new Button { Content = "基础模式", Width = 96, Style = btnPrimary };
                basic.Click += (o, e) => ChooseMode("basic");
                var adv = new Button { Content = "高级模式", Width = 96, Style = btnSm, Margin = new Thickness(8, 0, 0, 0) };
                adv.Click += (o, e) => ChooseMode("advanced");
                _calloutBtns.Children.Add(basic);
                _calloutBtns.Children.Add(adv);
                return;
            }
            // On the final step the primary button reads "完成"; AdvanceGuide then finds no next
            // step and ends the guide.
            bool isLast = _current == _steps.Count - 1;
            var next = new Button { Content = isLast ? "完成" : "下一步", Width = 84, Style = btnPrimary };
            next.Click += (o, e) => AdvanceGuide();
            _calloutBtns.Children.Add(next);
            if (s.Skippable)
            {
                var skip = new Button { Content = "跳过，到下一步", Width = 110, Style = btnSm, Margin = new Thickness(8, 0, 0, 0) };
                skip.Click += (o, e) => SkipCurrent();
                _calloutBtns.Children.Add(skip);
            }
            var quit2 = new Button { Content = "结束教程", Width = 84, Style = btnSm, Margin = new Thickness(8, 0, 0, 0) };
            quit2.Click += (o, e) => EndGuide(silent: false);
            _calloutBtns.Children.Add(quit2);
        }

        /// <summary>「你打算怎么用」两个按钮：记下所选模式，决定宏章节要不要跳过。</summary>
        void ChooseMode(string mode)
        {
            // The mode is stored before anything else, so AdvanceGuide's macro check on later
            // steps sees it.
            TutorialProgress.Mode = mode;
            TutorialProgress.MarkCompleted("mode");
            if (_calloutHint != null)
            {
                _calloutHint.Text = mode == "basic" ? "已选基础模式：宏章节会自动跳过。" : "已选高级模式。";
                _calloutHint.Visibility = Visibility.Visible;
            }

            // 如果下一步是「宏」且选了基础模式 —— 直接跳过宏
            int next = _current + 1;
            // Same macro skip as in AdvanceGuide, but it compares the argument and not the stored
            // value.
            if (next < _steps.Count
                && _steps[next].Id == "macro"
                && mode == "basic")
            {
                TutorialProgress.MarkCompleted("macro");
                next++;
            }
            // The hint set above is cleared when Refresh runs ShowOverlayFor for the next step.
            if (next < _steps.Count)
            {
                _current = next;
                Refresh();
            }
        }

        // ──────── 核心：按目标控件在主窗口里的坐标来放蒙版 ────────

        void PositionOverlay(GuideStep s) => PositionOverlay(s, attempt: 0);

        /// <summary>定位当前步骤的聚光、圈和卡片。attempt &gt; 0 = 重试；
        /// 初始与页面切换后若控件尚无效，会延迟重试。</summary>
        void PositionOverlay(GuideStep s, int attempt)
        {
            // Nothing to place once EndGuide has cleared the mask before this queued call runs.
            if (_mask == null || _hostRoot == null) return;
            double W = _hostRoot.ActualWidth, H = _hostRoot.ActualHeight;
            // A root with no size yet (not laid out) is skipped; no retry is queued for this case.
            if (W <= 0 || H <= 0) return;

            // The target is resolved again on each call, so a control re-created on a page switch
            // is still found.
            _holeElem = ResolveTarget(s);

            // 页面刚切换时 UserControl 可能还不可见（ActualWidth=0）或尚未排版。
            // → BringIntoView + 强制布局，然后若仍无效则延迟重试（最多 3 次）。
            if (_holeElem != null)
            {
                try
                {
                    _holeElem.BringIntoView();
                    _hostRoot.UpdateLayout();
                }
                catch { }

                // Up to three retries at ApplicationIdle (attempts 1, 2 and 3). After that a
                // still-invisible target falls through to the centred fallback.
                if (attempt < 3
                    && (!_holeElem.IsVisible || _holeElem.ActualWidth <= 0))
                {
                    Dispatcher.BeginInvoke(
                        new Action(() => PositionOverlay(s, attempt + 1)),
                        DispatcherPriority.ApplicationIdle);
                    return;
                }
            }

            // The hole extends 6 px past the target on each side.
            const int pad = 6;
            double hx, hy, hw, hh;
            // Example: a 80×30 control at (100,50) gives hx 94, hy 44, hw 92, hh 42. With no
            // usable target, or when the transform fails (for example, not a descendant), the hole
            // has zero size at the centre and the whole window is dimmed.
            if (_holeElem is { IsVisible: true } && _holeElem.ActualWidth > 0)
            {
                try
                {
                    // The point is mapped into root-panel coordinates, which match the Canvas
                    // because the mask fills the root.
                    var tf = _holeElem.TransformToAncestor(_hostRoot);
                    var pt = tf.Transform(new Point(0, 0));
                    hx = pt.X - pad; hy = pt.Y - pad;
                    hw = _holeElem.ActualWidth  + 2*pad;
                    hh = _holeElem.ActualHeight + 2*pad;
                }
                catch { hx = W/2; hy = H/2; hw = 0; hh = 0; }
            }
            else { hx = W/2; hy = H/2; hw = 0; hh = 0; }

            // Clamps the hole inside the root. Example: with W 1000, a hole at x -6 becomes 0, and
            // hw is capped at W - hx.
            hx = Math.Max(0, Math.Min(hx, W));
            hy = Math.Max(0, Math.Min(hy, H));
            hw = Math.Max(0, Math.Min(hw, W - hx));
            hh = Math.Max(0, Math.Min(hh, H - hy));
            double holeBottom = hy + hh, holeRight = hx + hw;

            // Read before setting, so only the first placement after StartGuide or EndGuide skips
            // the animation.
            bool animate = _overlayShown;   // 首次出现直接归位，之后才滑动过渡
            _overlayShown = true;
            // Four blocks frame the hole. With W 1000, H 600 and the hole (94,44,92,42): top
            // 0,0,1000×44; bottom 0,86,1000×514; left 0,44,94×42; right 186,44,814×42.
            LayoutMove(_dimTop,    animate, 0, 0, W, hy);
            LayoutMove(_dimBottom, animate, 0, holeBottom, W, Math.Max(0, H - holeBottom));
            LayoutMove(_dimLeft,   animate, 0, hy, hx, hh);
            LayoutMove(_dimRight,  animate, holeRight, hy, Math.Max(0, W - holeRight), hh);
            LayoutMove(_ring,      animate, hx, hy, hw, hh);

            // Measured at width 380 with unbounded height to learn the card's size before placing
            // it.
            _callout!.Measure(new Size(380, double.PositiveInfinity));
            var cw = _callout.DesiredSize.Width;
            var ch = _callout.DesiredSize.Height;
            // Centred under the hole and clamped to an 8 px margin: a 300 px card under the
            // example hole gives cx -10, which becomes 8.
            double cx = hx + hw/2 - cw/2;
            cx = Math.Max(8, Math.Min(cx, W - cw - 8));
            double cy = holeBottom + 12;
            // Flips above the hole when the card would pass H-8. Example: H 600, hole 500..560,
            // card height 120 gives cy 572, which overflows, so cy becomes max(8, 500-120-12) =
            // 368.
            if (cy + ch > H - 8) cy = Math.Max(8, hy - ch - 12);
            LayoutMove(_callout, animate, cx, cy, double.NaN, double.NaN);

            // Fades the card in on every placement, including repeat placements for the same step.
            FadeIn(_callout, 180);
        }

        /// <summary>
        /// Moves an element to a Canvas position and size. NaN for w or h leaves that dimension
        /// alone. It jumps when not animating or when the element has no Canvas position yet, and
        /// otherwise slides each property.
        /// </summary>
        static void LayoutMove(FrameworkElement? el, bool animate, double x, double y, double w, double h)
        {
            if (el == null) return;
            if (!animate) { Layout(el, x, y, w, h); return; }

            // 当前值无效（未布局 / 控件刚放进）→ 直接定位
            if (double.IsNaN(Canvas.GetLeft(el)) || double.IsNaN(Canvas.GetTop(el)))
            { Layout(el, x, y, w, h); return; }

            // All properties share one ease-out curve so the blocks and the ring move together.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            Slide(el, Canvas.LeftProperty,  x, ease);
            Slide(el, Canvas.TopProperty,   y, ease);
            // Width and height slide only when an explicit size was set earlier; the callout gets
            // NaN and only its position slides.
            if (!double.IsNaN(w) && !double.IsNaN(el.Width))  Slide(el, FrameworkElement.WidthProperty,  w, ease);
            if (!double.IsNaN(h) && !double.IsNaN(el.Height)) Slide(el, FrameworkElement.HeightProperty, h, ease);
        }

        /// <summary>给 Left/Top/Width/Height 这类依赖属性加动画；动画结束后把属性值置为目标，
        /// 之后才能用 Canvas.SetLeft 等正常读写。</summary>
        static void Slide(FrameworkElement el, DependencyProperty p, double to, IEasingFunction ease)
        {
            // The start value is read from the property; NaN or infinity falls back to the target,
            // so the animation just holds that value.
            double from = (double)el.GetValue(p);
            if (double.IsNaN(from) || double.IsInfinity(from)) from = to;
            // FillBehavior.Stop releases the property when the animation ends, and the base value
            // set on the next line then shows.
            var a = new DoubleAnimation(from, to, MoveDur) { EasingFunction = ease, FillBehavior = FillBehavior.Stop };
            // Sets the base value to the target first, so later reads and Canvas.SetLeft calls see
            // the final value rather than one held by the animation.
            el.SetValue(p, to);
            el.BeginAnimation(p, a);
        }

        /// <summary>淡入。</summary>
        static void FadeIn(UIElement? el, int ms)
        {
            // Accepts null so callers can pass overlay parts that may already be cleared.
            if (el == null) return;
            var a = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms)) { FillBehavior = FillBehavior.Stop };
            // Base opacity is 1 before the animation starts, so the element stays fully visible
            // once the animation releases the property.
            el.Opacity = 1;
            el.BeginAnimation(OpacityProperty, a);
        }

        /// <summary>按步骤里登记的名字（XAML x:Name）在主窗口里找控件。</summary>
        FrameworkElement? ResolveTarget(GuideStep s)
        {
            // Tries, in order: the target name on the window, the target name inside the named
            // page's own scope, then the sidebar button. Any exception gives null, which centres
            // the callout.
            if (_hostWindow == null || s == null) return null;
                try
                {
                    // Window-level FindName only sees names in the window's name scope; controls
                    // named inside a page's XAML need the page lookup below.
                    if (!string.IsNullOrEmpty(s.TargetName)
                        && _hostWindow.FindName(s.TargetName) is FrameworkElement el)
                        return el;

                    // 兜底：有 TargetPage 时按「页面名 → (页内)TargetName」再试一次。
                    if (!string.IsNullOrEmpty(s.TargetPage)
                        && _hostWindow.FindName(s.TargetPage) is FrameworkElement page)
                    {
                        if (!string.IsNullOrEmpty(s.TargetName)
                            && page.FindName(s.TargetName) is FrameworkElement inner)
                            return inner;
                    }

                    // Falls back to the sidebar button so the user is at least shown where to
                    // navigate.
                    if (!string.IsNullOrEmpty(s.NavName)
                        && _hostWindow.FindName(s.NavName) is FrameworkElement nav)
                        return nav;   // 找不到目标控件时高亮侧边栏按钮
                }
                catch { }
            return null;
        }

        /// <summary>
        /// Sets position directly, and size only where the value is not NaN; used for the first
        /// placement and for elements with no Canvas position yet.
        /// </summary>
        static void Layout(FrameworkElement? el, double x, double y, double w, double h)
        {
            if (el == null) return;
            Canvas.SetLeft(el, x); Canvas.SetTop(el, y);
            if (!double.IsNaN(w)) el.Width  = w;
            if (!double.IsNaN(h)) el.Height = h;
        }
    }

}
