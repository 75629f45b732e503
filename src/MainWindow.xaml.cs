/*
 * Hosts the main shell and drives the run-state machine. A 250 ms dispatcher timer polls whether
 * mapping runs and detects start and stop edges from the previous tick. While mapping runs, it
 * keeps session renewal notified, keeps the overlay shown and the foreground restored, and resends
 * input passthrough only when the cached value changes. A 5-minute account timer, a forced
 * sign-out event and an engine session-violation event all route into one non-reentrant login
 * dialog. Window state is read and written on the UI thread; the forced sign-out handler marshals
 * itself there. Closing the window stops the engine, clears the overlay and arms a forced-exit
 * timer.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using KeyMouseMapper.Interop;
using KeyMouseMapper.Services;
using KeyMouseMapper.Views;

namespace KeyMouseMapper
{
    public partial class MainWindow : Window
    {
        // 跟踪"映射运行中"状态的上一帧，用于检测运行状态的变化边沿（含 F12 启动、未经 UI 设置）
        private bool _wasRunning;

        // 前台接管状态：映射运行期间为 true，只在 UI 线程读写
        private bool   _runFocusActive;

        // 鼠标/键盘穿透的已下发缓存：null=未下发
        // 穿透与否完全由映射运行状态 + 遮罩可见性决定，与账号是否登录无关。
        private bool? _ptMouse;
        /// <summary>
        /// Both caches are always written together with the same value. Null never equals a bool,
        /// so resetting them forces the next sync to call into the engine.
        /// </summary>
        private bool? _ptKeyboard;

        // 账号门禁弹窗防重入（多处同时触发时只弹一个）
        private bool _gateDialogOpen;

        /// <summary>
        /// Handlers are wired here, but both timers start only in OnLoaded. The chip is refreshed
        /// right away so it shows the current session before any Changed event. The watch tick
        /// discards its task because AccountWatchTickAsync catches everything.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            SourceInitialized += OnSourceInitialized;
            Closed += OnWindowClosed;
            Loaded += OnLoaded;
            _statePoll.Tick += StatePoll_Tick;
            CaptureFitBridge.EnsureAttached();
            AccountSession.Changed += UpdateAccountChip;
            UpdateAccountChip();
            _accountWatch.Interval = TimeSpan.FromMinutes(5);
            _accountWatch.Tick += (_, _) => _ = AccountWatchTickAsync();
            // 收到账号被顶号的强制登出信号时，登出并弹登录阻断框
            AccountSession.ForcedSignOutRequired += OnForcedSignOut;
            // 引擎校验层报告会话违规时弹登录阻断框
            EngineService.Instance.SessionViolation += OnSessionViolation;
        }

        /// <summary>
        /// Only the Ok state uses the success brush and shows the username with the permanent label
        /// or a yyyy-MM-dd expiry, plus the unsealed suffix when SealReady is false. Every other
        /// gate value, including unlisted ones, shows a warning.
        /// </summary>
        private void UpdateAccountChip()
        {
            if (BtnAccount == null) return;
            switch (AccountSession.Gate)
            {
                case AccountSession.CloudGate.Ok:
                    DotAccount.Fill = FindResource("BrushSuccess") as System.Windows.Media.Brush;
                    var seal = AccountSession.SealReady ? "" : " · 未封缄";
                    TxtAccountState.Text = AccountSession.IsPermanent
                        ? $"{AccountSession.Current.Username} · 永久" + seal
                        : $"{AccountSession.Current.Username} · 到期 {AccountSession.FormatTime(AccountSession.Current.ExpiresAt):yyyy-MM-dd}" + seal;
                    break;
                case AccountSession.CloudGate.NoPermission:
                    DotAccount.Fill = FindResource("BrushWarn") as System.Windows.Media.Brush;
                    TxtAccountState.Text = "账号无权限，点此续时";
                    break;
                case AccountSession.CloudGate.Expired:
                    DotAccount.Fill = FindResource("BrushWarn") as System.Windows.Media.Brush;
                    TxtAccountState.Text = "账号已到期，点此续时";
                    break;
                default:
                    DotAccount.Fill = FindResource("BrushWarn") as System.Windows.Media.Brush;
                    TxtAccountState.Text = "先登录账号";
                    break;
            }
        }

        /// <summary>
        /// The chip is refreshed after the login dialog closes, whether or not sign-in succeeded.
        /// </summary>
        private void BtnAccount_Click(object sender, RoutedEventArgs e)
        {
            // 已登录 → 账号信息页；未登录 → 弹登录（续时）窗口。
            if (AccountSession.LoggedOn)
            {
                AccountWindow.OpenIfLoggedOn(this);
                return;
            }
            var win = new ActivationWindow(false) { Owner = this };
            win.ShowDialog();
            UpdateAccountChip();
        }

        // 引擎未运行时显示的基础状态文本
        private string _baseEngineState = "";
        private readonly System.Windows.Threading.DispatcherTimer _statePoll = new()
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        private readonly System.Windows.Threading.DispatcherTimer _accountWatch = new();
        private static System.Threading.Timer? _exitFallback;

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            NativeMethods.EnableDarkTitleBar(hwnd);
        }

        /// <summary>
        /// Each step has its own try, so one failure cannot skip the rest. The engine event is
        /// detached early so that no violation dialog targets this closed window.
        /// </summary>
        private void OnWindowClosed(object? sender, EventArgs e)
        {
            // 退出兜底：2 秒后强制结束进程，防止退出流程被卡住
            // Kept in a static field: an unreferenced timer can be collected before it fires.
            try { _exitFallback = new System.Threading.Timer(_ => { try { Environment.Exit(0); } catch { } }, null, 2000, System.Threading.Timeout.Infinite); } catch { }
            try { EngineService.Instance.SessionViolation -= OnSessionViolation; } catch { }
            try { _accountWatch.Stop(); } catch { }
            // 先恢复 Owner 的点击穿透，再关遮罩，避免置顶遮罩残留压住其它窗口。
            try { Views.RunShield.ClearOwnerClickThrough(); } catch { }
            try { Views.RunShield.Hide(); } catch { }
            try
            {
                var engine = EngineService.Instance;
                if (engine.IsAvailable)
                {
                    // The run is stopped only when the engine DLL is loaded.
                    engine.RunStop("窗口关闭");
                }
            }
            catch
            {
                // 引擎接口层异常就静默退出
            }
            try { CaptureFitBridge.Detach(); } catch { }
        }

        /// <summary>
        /// The base text is computed once and restored on every idle poll tick, so it must be set
        /// before the poll starts. The repack check runs on a pool thread so the UI is not blocked.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var engine = EngineService.Instance;
            engine.Init();

            _baseEngineState = engine.IsAvailable
                ? "引擎已加载 · v" + engine.VersionString
                : "引擎未加载（wm_engine.dll 缺失），编辑功能可用";
            TxtEngineState.Text = _baseEngineState;
            TxtSideEngine.Text = _baseEngineState;

            _statePoll.Start();

            // 后台再静默做一次重打包校验兜底（不阻塞界面）
            System.Threading.Tasks.Task.Run(() =>
            {
                try { KeyMouseMapper.Services.RepackGuard.EnsureEvaluated(); } catch { }
            });

            _accountWatch.Start();

            // 启动时按遮罩开关预置一次输入穿透
            PrimeShieldPassthrough();
        }

        // ----- 账号界面与映射安全 -----

        /// <summary>引擎校验层报告会话违规：弹登录阻断框</summary>
        private void OnSessionViolation()
        {
            ShowGateDialog("检测到映射在账号校验未通过时被启动，已自动停止。请先登录有效账号。");
        }

        /// <summary>账号定时复查（5 分钟）：映射运行中不打扰；未运行时未登录或需强制登出则弹登录阻断框</summary>
        private async System.Threading.Tasks.Task AccountWatchTickAsync()
        {
            // The body has no await, so it runs synchronously on the UI thread from the timer
            // tick. If the engine query throws, running stays false and the account checks proceed
            // as if mapping were stopped.
            try
            {
                var running = false;
                try { running = KeyMouseMapper.Interop.EngineApi.Wm_Run_IsRunning() != 0; } catch { }
                if (running)
                {
                    // 运行中：不判到期，也不弹阻断框
                    return;
                }
                if (!AccountSession.LoggedOn)
                {
                    ShowGateDialog("请先登录账号。");
                    return;
                }
                if (AccountSession.NonMappingWatchShouldForceSignOut())
                {
                    AccountSession.SignOut();
                    ShowGateDialog("登录已过期（退出映射 8 小时未续期），请重新登录。");
                }
            }
            catch { }
        }

        /// <summary>账号被顶号或失效：登出并弹出阻断式登录窗口</summary>
        private void OnForcedSignOut()
        {
            try
            {
                // The event may be raised on another thread. Dispatcher.Invoke re-runs this
                // handler on the UI thread and blocks the raising thread until sign-out and the
                // modal dialog finish.
                if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(OnForcedSignOut); return; }
                AccountSession.SignOut();
                ShowGateDialog("登录已失效（可能被顶号或密码已修改），请重新登录。");
            }
            catch { }
        }

        private void ShowGateDialog(string reason)
        {
            // ShowDialog pumps messages, so poll ticks, the account watch and engine events can
            // call back in while the dialog is open. The flag drops those calls, and finally
            // clears it even if the dialog throws.
            if (_gateDialogOpen) return;
            _gateDialogOpen = true;
            try
            {
                var win = new ActivationWindow(false) { Owner = this };
                win.ShowDialog();
                UpdateAccountChip();
            }
            catch { }
            finally { _gateDialogOpen = false; }
        }

        // ----- 运行期遮罩穿透与前台接管 -----

        /// <summary>
        /// 是否穿透：未运行时由遮罩开关决定（关=穿透）；
        /// 运行中遮罩显示时不穿透，否则穿透。与账号状态无关。
        /// 独立出纯函数便于单测锁定行为。
        /// </summary>
        internal static bool PassthroughFromShield(bool running, bool shieldShown, bool shieldEnabled)
        {
            // 未运行：遮罩开关 = 用户意图（立刻生效），开=关闭穿透(准备抢占)，关=开穿透(不拦截)
            if (!running) return !shieldEnabled;
            // When stopped: shield enabled gives false (input intercepted), and shield disabled
            // gives true. When running, the enabled flag is ignored. For example, running with the
            // shield enabled but hidden gives true.
            return !shieldShown;
        }

        /// <summary>
        /// 映射运行中按遮罩显示状态同步穿透；与已下发值相同则跳过。
        /// 调用方都在 UI 线程。
        /// </summary>
        public void SyncShieldPassthrough()
        {
            var engine = EngineService.Instance;
            if (!engine.IsAvailable) return;
            if (!engine.IsRunning()) return; // 交 PrimeShieldPassthrough 处理
            var pass = PassthroughFromShield(true, RunShield.IsShown, RunShield.Enabled);
            // Mouse and keyboard always get the same value, and the engine is called only when
            // that value changes.
            if (_ptMouse == pass && _ptKeyboard == pass) return; // 缓存短路，零 P/Invoke 开销
            _ptMouse = pass;
            _ptKeyboard = pass;
            engine.SetInputPassthrough(pass, pass);
        }

        /// <summary>
        /// 映射未运行时按遮罩开关预置穿透；运行中转交 SyncShieldPassthrough。
        /// </summary>
        public void PrimeShieldPassthrough()
        {
            var engine = EngineService.Instance;
            if (!engine.IsAvailable) return;
            if (engine.IsRunning())
            {
                SyncShieldPassthrough();
                return;
            }
            // While stopped, PassthroughFromShield ignores the shown argument, so only the shield
            // switch decides.
            var pass = PassthroughFromShield(false, RunShield.IsShown, RunShield.Enabled);
            if (_ptMouse == pass && _ptKeyboard == pass) return;
            _ptMouse = pass;
            _ptKeyboard = pass;
            engine.SetInputPassthrough(pass, pass);
        }

        /// <summary>
        /// 映射启动：记录当前前台 → 显示遮罩（NoActivate + 置顶）→ 恢复前台。
        /// 任何环节异常都吞掉：焦点接管失败 = 映射体验退化，不等于映射失败。
        /// _runFocusActive 保证幂等。
        /// </summary>
        internal void BeginRunFocus(bool fromUiButton)
        {
            if (_runFocusActive) return;
            // The flag is set before the try, so a failed step still counts as taken; repeated
            // calls do nothing until the next stop runs EndRunFocus.
            _runFocusActive = true;
            try
            {
                RunFocus.OnRunStarted(this, fromUiButton);
                if (!RunShield.IsShown) RunShield.Show(this);
                RunShield.EnsureNoActivate(withTopmostAssert: true);
                RunFocus.RestoreForeground();
            }
            catch (Exception ex)
            {
                try { EngineService.UiEvent("焦点接管异常（不影响映射）：" + ex.Message); } catch { }
            }
        }

        /// <summary>映射停止时恢复之前记录的前台。幂等</summary>
        internal void EndRunFocus()
        {
            if (!_runFocusActive) return;
            _runFocusActive = false;
            try { RunFocus.OnRunStopped(this); }
            catch (Exception ex) { try { EngineService.UiEvent("焦点恢复异常：" + ex.Message); } catch { } }
        }

        /// <summary>立即执行一次状态刷新，不等轮询定时器</summary>
        internal void SyncRunStateNow()
        {
            try { StatePoll_Tick(this, EventArgs.Empty); } catch { }
        }

        /// <summary>
        /// Edges compare the fresh state with _wasRunning before it is overwritten below. An
        /// unavailable engine counts as stopped, and then the cleanup RunStop is skipped.
        /// </summary>
        private void StatePoll_Tick(object? sender, EventArgs e)
        {
            var engine = EngineService.Instance;
            var isRunning = engine.IsAvailable && engine.IsRunning();
            var wasRunning = _wasRunning;

            // 持续记录前台窗口，供映射启动后恢复
            try { RunFocus.TrackForeground(); } catch { }

            // 运行边沿驱动会话续期（SessionTouch）：开始时立即续一次并定时续，停止时最后续一次。
            if (!wasRunning && isRunning) AccountSession.NotifyMappingStarted();
            if (wasRunning && !isRunning) AccountSession.NotifyMappingStopped();

            // 运行→停止的边沿：补调一次 RunStop 做收尾。**绝不**在映射仍运行时调用
            if (wasRunning && !isRunning && engine.IsAvailable)
            {
                try { engine.RunStop("StatePoll补刀"); } catch { }
                // While stopped, SyncShieldPassthrough returns early. The cleared cache is
                // refilled by the next PrimeShieldPassthrough call or by the first sync after a
                // new start.
                _ptMouse = null; _ptKeyboard = null; // 穿透缓存作废，下一次同步重新下发
            }
            _wasRunning = isRunning;
            if (isRunning)
            {
                // These run on every tick while mapping runs, not just at the start edge, so a run
                // started by F12 outside the UI still gets the overlay and focus handling.
                if (!_runFocusActive) BeginRunFocus(fromUiButton: false);   // 外部 F12 启动时补做前台接管
                if (!RunShield.IsShown) RunShield.Show(this);                // 外部 F12 也要显示
                RunShield.EnsureNoActivate(withTopmostAssert: false);        // 重申 NoActivate（不打断游戏前台）
                RunShield.Reassert();
                RunFocus.RestoreForeground();
                RunShield.SetCursorHidden(true);
                // 映射运行中清掉按钮残留的键盘焦点
                if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase)
                    Keyboard.ClearFocus();
            }
            else
            {
                // These also repeat on each idle tick; EndRunFocus runs only while a focus
                // takeover is still recorded.
                try { RunShield.Hide(); } catch { }
                try { RunShield.ClearOwnerClickThrough(); } catch { }
                RunShield.SetCursorHidden(false);   // 恢复到映射运行前的光标显隐
                if (_runFocusActive) EndRunFocus();
            }

            // 把运行状态通知遮罩，再同步穿透
            RunShield.NotifyRunning(isRunning);
            // Does nothing while stopped; passthrough is then left to PrimeShieldPassthrough.
            SyncShieldPassthrough();

            if (isRunning)
            {
                TxtEngineState.Text = "● 映射运行中 · F12 停止";
                // A new brush is created on each running tick.
                TxtEngineState.Foreground =
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E));
                TxtSideEngine.Text = "● 映射运行中（F12 停止）";
                TxtSideEngine.Foreground = TxtEngineState.Foreground;
            }
            else
            {
                TxtEngineState.Text = _baseEngineState;
                TxtEngineState.Foreground = (System.Windows.Media.Brush)FindResource("BrushTextFaint");
                TxtSideEngine.Text = _baseEngineState;
                TxtSideEngine.Foreground = (System.Windows.Media.Brush)FindResource("BrushTextSub");
            }
        }

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while InitializeComponent is still loading the XAML, before the
            // page fields are assigned; this check skips those early calls.
            if (PageOverview == null) return;
            PageOverview.Visibility = NavOverview.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PageMapping.Visibility = NavMapping.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PageSettings.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        // ----- 标题栏拖拽 / 窗口控制 -----

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
            }
            else
            {
                try { DragMove(); } catch { /* DragMove 在左键未按下时会抛异常，静默忽略 */ }
            }
        }

        private void BtnMin_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnMax_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void ToggleMaximize()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnClose_MouseEnter(object sender, MouseEventArgs e)
        {
            ((System.Windows.Controls.Button)sender).Background =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0x11, 0x23));
        }

        private void BtnClose_MouseLeave(object sender, MouseEventArgs e)
        {
            ((System.Windows.Controls.Button)sender).Background = System.Windows.Media.Brushes.Transparent;
        }
    }
}
