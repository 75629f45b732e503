/*
 * A WPF panel that streams the mapped pointer position over UDP to a phone through a sender shared
 * via PointerAutoConnectService. On Loaded it restores the saved host, port and rate, attaches
 * callbacks, and installs the sampling and screen-to-tablet hooks. It then starts a 250 ms timer
 * that re-measures the monitor under the cursor and refreshes the stats. The sender's callbacks
 * write byte and rate figures into volatile fields that the timer reads, and errors are posted
 * back to the dispatcher. Unloading only detaches the callbacks, so sending carries on in the
 * background.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using KeyMouseMapper.Models;
using KeyMouseMapper.Services;

namespace KeyMouseMapper.Views
{
    /// <summary>
    /// UDP 直连发送：选目标 IP + 端口，以用户选定频率推送指针 x01/y01 到手机。
    /// </summary>
    public partial class PointerSenderPanel : UserControl, IDisposable
    {
        /// <summary>
        /// ParsePort falls back to this port when the text is not an integer in 1..65535.
        /// </summary>
        const int DefaultPort = 28457;

        /// <summary>
        /// This is the shared sender while the panel is loaded and null otherwise; every handler
        /// returns early on null.
        /// </summary>
        PointerUdpSender? _sender;
        DispatcherTimer? _uiTimer;
        /// <summary>
        /// Guards Dispose against running twice; OnLoaded clears it again.
        /// </summary>
        bool _disposed;

        // 统计字段（被发送线程写，UI 读，用 volatile 防寄存器缓存）
        volatile int _lastSentBytes;
        /// <summary>
        /// The rate is stored scaled by ten and rounded, so 59.96 Hz becomes 600 and is shown as
        /// 60.0.
        /// </summary>
        volatile int _lastSentHzX10;

        public PointerSenderPanel()
        {
            InitializeComponent();
            // The Loaded and Unloaded handlers pair setup and teardown with the panel entering and
            // leaving the visual tree.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        // ─── 生命周期 ─────────────────────────────────────────────────

        void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // A non-null sender means setup already ran for this load. Dispose clears it, so a
            // later Loaded sets everything up again.
            if (_sender != null) return;
            // Loaded again after an unload: the next unload must detach again.
            _disposed = false;

            // The saved values go into the controls before the sender reads SelectedRate and
            // DesiredVisible, so it starts from the stored settings.
            var saved = PointerSettings.Load();
            TxtTargetIp.Text = saved.Host;
            TxtPort.Text = saved.Port.ToString();
            SelectRateItem(saved.RateHz);

            _sender = PointerAutoConnectService.GetOrCreateSender();
            // Both handlers are removed again in Dispose.
            _sender.OnSent += Sender_OnSent;
            _sender.OnError += Sender_OnError;

            _sender.SetRate(SelectedRate());
            _sender.SetVisible(DesiredVisible());
            // With this hook the sender takes positions from the engine through SamplePointer.
            _sender.SampleOverride = SamplePointer;
            CaptureFitBridge.EnsureAttached();
            _sender.ScreenXYMap = CaptureFitBridge.MapScreenToTablet;
            RestorePointerScreenRect();
            SyncVisibility();

            // UI 统计定时器（250ms 刷一次）
            _uiTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
            // Each tick re-reads the monitor size, so moving the cursor to another display updates
            // the range within 250 ms.
            _uiTimer.Tick += (_, __) =>
            {
                RestorePointerScreenRect();
                RefreshUi();
            };
            _uiTimer.Start();

            // This refresh runs immediately, so the labels don't wait for the first tick.
            RefreshUi();
        }

        /// <summary>
        /// Dispose only unhooks the panel; the shared sender keeps running.
        /// </summary>
        void OnUnloaded(object? sender, RoutedEventArgs e) => Dispose();

        /// <summary>
        /// 按当前光标所在显示器的尺寸更新指针屏幕范围（取不到时用主显示器尺寸）。
        /// </summary>
        double _lastRectW = -1, _lastRectH = -1;
        /// <summary>
        /// The size comes from the Win32 rectangle of the monitor under the cursor. For example,
        /// Left=1920 and Right=4480 give w=2560.
        /// </summary>
        void RestorePointerScreenRect()
        {
            double w = 0, h = 0;
            try
            {
                if (GetCursorPos(out POINT pt))
                {
                    // Flag 1 asks for the nearest monitor, so a handle comes back even when the
                    // cursor is off every display.
                    var hMon = MonitorFromPoint(pt, 1 /*MONITOR_DEFAULTTONEAREST*/);
                    // GetMonitorInfo needs cbSize set to the struct's size before the call.
                    var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                    if (GetMonitorInfo(hMon, ref mi))
                    {
                        w = mi.rcMonitor.Right - mi.rcMonitor.Left;
                        h = mi.rcMonitor.Bottom - mi.rcMonitor.Top;
                    }
                }
            }
            catch { }

            if (w <= 0 || h <= 0)
            {
                // 兜底：主显示器尺寸
                w = SystemParameters.PrimaryScreenWidth;
                h = SystemParameters.PrimaryScreenHeight;
            }
            // If neither source yields a positive size, the bridge keeps its previous rectangle.
            if (w <= 0 || h <= 0) return;

            // The rectangle is pushed on every call, but it is logged only when it changes.
            CaptureFitBridge.SetScreenRect(w, h, "screen");

            // Only a change of more than half a unit is logged. The initial -1 values ensure the
            // first call is logged.
            if (Math.Abs(w - _lastRectW) > 0.5 || Math.Abs(h - _lastRectH) > 0.5)
            {
                _lastRectW = w;
                _lastRectH = h;
                EngineService.UiEvent($"PointerScreenRect w={w:0} h={h:0} source=screen");
            }
        }

        /// <summary>
        /// Dispose is idempotent. It stops the UI timer and unhooks the callbacks but leaves the
        /// shared sender running.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _uiTimer?.Stop(); } catch { }
            if (_sender != null)
            {
                _sender.OnSent -= Sender_OnSent;
                _sender.OnError -= Sender_OnError;
                // 只解绑回调，不停止后台发送
                _sender = null;
            }
        }

        // ─── 发送线程回调 ─────────────────────────────────────────────

        void Sender_OnSent(int bytes, double hz)
        {
            // This runs on the sender's side, so it only stores numbers and never touches
            // controls.
            _lastSentBytes = bytes; // 留给"实测"显示
            _lastSentHzX10 = (int)Math.Round(hz * 10);
        }

        void Sender_OnError(string msg)
        {
            // The message is posted to the UI thread. The IsLoaded check drops it if the panel was
            // unloaded in the meantime.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsLoaded) return;
                ShowError(msg);
            }));
        }

        // ─── UI 事件 ──────────────────────────────────────────────────

        void BtnToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            if (_sender == null) return;
            if (_sender.IsRunning)
            {
                _sender.Stop();
                // The auto-connect service is told this stop was manual.
                PointerAutoConnectService.NotifyManualStop();
                TxtPill.Text = "已停止";
                BtnToggle.Content = "开始发送";
                PillState.Background = (System.Windows.Media.Brush)FindResource("BrushPrimaryDim");
                PillState.BorderBrush = (System.Windows.Media.Brush)FindResource("BrushBorderLight");
            }
            else
            {
                try
                {
                    // Target, rate and visibility are all set before Start, so the first packets
                    // use them.
                    PointerAutoConnectService.NotifyManualStart();
                    _sender.SetTarget(TxtTargetIp.Text.Trim(), ParsePort(TxtPort.Text));
                    _sender.SetRate(SelectedRate());
                    _sender.SetVisible(DesiredVisible());
                    _sender.Start();
                    SyncVisibility();
                    // The target is recorded only if Start left the sender running. An invalid
                    // port text is recorded as DefaultPort, matching what SetTarget received.
                    if (_sender.IsRunning)
                        PointerAutoConnectService.RecordSuccessfulTarget(
                            TxtTargetIp.Text.Trim(), ParsePort(TxtPort.Text), SelectedRate(), null);
                    TxtError.Visibility = Visibility.Collapsed;
                    TxtPill.Text = "发送中";
                    BtnToggle.Content = "停止发送";
                    PillState.Background = (System.Windows.Media.Brush)FindResource("BrushPrimary");
                }
                catch (Exception ex)
                {
                    // Failures from SetTarget or Start land here. The pill keeps its previous look
                    // until RefreshUi shows the real state.
                    ShowError("启动失败：" + ex.Message);
                }
            }
        }

        void CmbRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            if (_sender == null) return;
            // A rate change is applied live and then saved together with the current host and
            // port.
            _sender.SetRate(SelectedRate());
            PersistSettings();
        }

        void ChkVisible_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            if (_sender == null) return;
            // In auto mode the derived state overrides the checkbox. When SyncVisibility itself
            // sets IsChecked, this handler re-enters once but makes no further writes, because the
            // value already matches.
            if (AutoFollow)
            {
                SyncVisibility(); // 自动模式无视手动复选框
                return;
            }
            _sender.SetVisible(ChkVisible.IsChecked == true);
            UpdateVisibleHint();
        }

        bool AutoFollow => ChkAuto.IsChecked == true;

        /// <summary>
        /// In manual mode this is the checkbox. In auto mode it is true only when the engine is
        /// available, running and in Pointer mode.
        /// </summary>
        bool DesiredVisible()
        {
            if (!AutoFollow) return ChkVisible.IsChecked == true;

            var svc = EngineService.Instance;
            if (!svc.IsAvailable || !svc.IsRunning())
                return false; // 服务引擎未加载 / 未进入映射
            return svc.GetPointerMode() == PointerMode.Pointer; // 指针模式才显示
        }

        void SyncVisibility()
        {
            if (_sender == null) return;
            bool auto = AutoFollow;
            // The checkbox is enabled only in manual mode, and the property is written only when
            // it actually changes.
            if (ChkVisible.IsEnabled == auto) ChkVisible.IsEnabled = !auto;
            bool want = DesiredVisible();
            _sender.SetVisible(want);
            // The derived state is mirrored onto the checkbox. In manual mode want already equals
            // IsChecked, so nothing is written.
            if (ChkVisible.IsChecked != want) ChkVisible.IsChecked = want;
            UpdateVisibleHint();
        }

        static PointerUdpSender.PointerSample SamplePointer()
        {
            var svc = EngineService.Instance;
            // A default sample is returned when the engine is down or the position can't be read;
            // only a successful read produces a sample flagged true.
            if (!svc.IsAvailable || !svc.IsRunning()) return default;
            if (!svc.GetPointerPos(out double x, out double y, out int sw, out int sh))
                return default;
            return new PointerUdpSender.PointerSample(true, x, y, sw, sh);
        }

        void UpdateVisibleHint()
        {
            if (TxtVisibleHint == null) return;
            if (!AutoFollow)
            {
                TxtVisibleHint.Text = ChkVisible.IsChecked == true
                    ? "手机端指针 显示中（手动强制）"
                    : "手机端指针 已收起（手动）";
                return;
            }
            var svc = EngineService.Instance;
            // The conditions are checked in the same order as DesiredVisible, and the first one
            // that fails supplies the reason. A null reason means the pointer is shown.
            string? reason =
                !svc.IsAvailable ? "引擎未加载" :
                !svc.IsRunning() ? "未进入映射" :
                svc.GetPointerMode() != PointerMode.Pointer ? "当前是视角模式（中键可切回指针）" :
                null;
            TxtVisibleHint.Text = reason == null
                ? "手机端指针 显示中（映射中 · 指针模式）"
                : "手机端指针 已收起（" + reason + "）";
        }

        void TxtTargetIp_LostFocus(object sender, RoutedEventArgs e) => ApplyTarget();
        void TxtPort_LostFocus(object sender, RoutedEventArgs e) => ApplyTarget();

        /// <summary>
        /// Both lost-focus handlers end here. A bad port silently becomes DefaultPort, while an
        /// exception from SetTarget is shown and nothing is saved.
        /// </summary>
        void ApplyTarget()
        {
            if (!IsLoaded) return;
            if (_sender == null) return;
            try
            {
                _sender.SetTarget(TxtTargetIp.Text.Trim(), ParsePort(TxtPort.Text));
                TxtError.Visibility = Visibility.Collapsed;
                PersistSettings();
            }
            catch (Exception ex)
            {
                ShowError("目标地址无效：" + ex.Message);
            }
        }

        void PersistSettings() =>
            PointerSettings.SavePanelValues(TxtTargetIp.Text, ParsePort(TxtPort.Text), SelectedRate());

        void RefreshUi()
        {
            if (!IsLoaded) return;
            if (_sender == null) return;
            TxtStats.Text = $"已发送 {_sender.SentCount} 包";
            int phoneHz = _sender.PhoneRefreshHz;
            string phonePart = phoneHz > 0 ? $" · 手机 {phoneHz}Hz" : " · 手机未上报";
            // _lastSentBytes stays 0 until the first send callback, so a dash is shown until then.
            TxtRate.Text = (_lastSentBytes == 0)
                ? "实测 — Hz"
                : $"实测 {_lastSentHzX10 / 10.0:0.0} Hz · 抖动 ±{_sender.MeasuredJitterMs:0.0} ms{phonePart}";
            TxtPos.Text = (_sender.SentCount == 0)
                ? "坐标 — , —"
                : $"坐标 {_sender.LastX01:0.0000} , {_sender.LastY01:0.0000}";
            TxtMonitor.Text = string.IsNullOrEmpty(_sender.LastMonitorDesc)
                ? "目标显示器 —"
                : "目标显示器 " + _sender.LastMonitorDesc;
            // This shows the sender's real state within one tick, whoever started or stopped it
            // (the toggle button, or mapping through PointerAutoConnectService).
            bool running = _sender.IsRunning;
            TxtPill.Text = running ? "发送中" : "已停止";
            BtnToggle.Content = running ? "停止发送" : "开始发送";
            PillState.Background = (System.Windows.Media.Brush)FindResource(running ? "BrushPrimary" : "BrushPrimaryDim");
            // Each tick re-syncs visibility, so auto mode follows engine mode switches within 250
            // ms.
            SyncVisibility();
        }

        int SelectedRate()
        {
            // A missing selection, the tag "auto", or a non-numeric tag all give 0, which the
            // panel treats as automatic.
            if (CmbRate.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                string tag = item.Tag.ToString()!;
                if (tag == "auto") return 0; // 0 = 自动
                if (int.TryParse(tag, out int hz)) return hz;
            }
            return 0;
        }

        void SelectRateItem(int hz)
        {
            // A rate of 0 or below selects "auto", and 120 selects the item tagged "120". If
            // nothing matches, the selection is left as it was.
            string want = hz <= 0 ? "auto" : hz.ToString();
            for (int i = 0; i < CmbRate.Items.Count; i++)
            {
                if (CmbRate.Items[i] is ComboBoxItem item && item.Tag != null &&
                    item.Tag.ToString() == want)
                {
                    CmbRate.SelectedIndex = i;
                    return;
                }
            }
        }

        static int ParsePort(string text)
        {
            // For example, " 9000 " gives 9000, while "0", "70000" and "abc" all give 28457.
            if (int.TryParse((text ?? "").Trim(), out int p) && p > 0 && p <= 65535)
                return p;
            return DefaultPort;
        }

        void ShowError(string msg)
        {
            TxtError.Text = msg;
            TxtError.Visibility = Visibility.Visible;
        }

        // P/Invoke：光标位置与显示器信息
        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int X; public int Y; }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

        /// <summary>
        /// The field order follows the Win32 MONITORINFO layout; only rcMonitor is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

        [DllImport("user32.dll")]
        static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// The flag value chooses what is returned when the point lies outside every monitor.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO info);
    }
}
