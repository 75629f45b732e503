/*
 * Runs the overview page. On load it initializes the shared EngineService, subscribes to its log
 * and event callbacks, and starts a 250 ms timer. Each tick calls RefreshStatus, which copies
 * WmStats and serial device info into labels and into five latency rows. The per-segment latency
 * fields are found on WmStats by reflection and cached in static fields, and real values appear
 * only when all five segments are present. A separate hourly timer fetches an announcement through
 * AccountApi and falls back to a JSON cache file. The run button, the send-rate slider and the
 * hook-conflict banner write back to the engine, the scheme or the registry, and unloading stops
 * the timers and detaches the handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using KeyMouseMapper.Interop;
using KeyMouseMapper.Models;
using KeyMouseMapper.Services;

namespace KeyMouseMapper.Views;

public partial class OverviewView : System.Windows.Controls.UserControl
{
    /// <summary>延迟分段键与固定顺序（raw_to_state → touch_coalesce，左到右）。</summary>
    private static readonly string[] SegKeys =
        { "raw_to_state", "state_to_serial", "serial_queue", "fw_rx_hid", "touch_coalesce" };
    /// <summary>
    /// Labels and hints line up with SegKeys by index, because BuildLatencyRows pairs the three
    /// arrays position by position. All three must keep the same length and order.
    /// </summary>
    private static readonly string[] SegLabels =
        { "原始输入→状态", "状态→串口", "串口排队", "固件接收→HID", "触点合并" };
    private static readonly string[] SegHints =
        { "原始输入 → 引擎内部状态", "状态 → 串口写帧", "串口 WriteFile 往返耗时", "固件接收 → HID 注入；经典 AA55 模式无样本（恒 0），仅设备声明 SEQ_ACK 时有效", "触点合并" };

    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so Poll_Tick can set controls directly. It is
    /// started in OnLoaded and stopped in OnUnloaded.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = System.TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Records whether the engine handlers are attached, so a repeated Loaded without an Unloaded
    /// in between never attaches them twice.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// One row per SegKeys entry, built once in the constructor. UpdateLatency changes the rows in
    /// place by index and never replaces them.
    /// </summary>
    private readonly ObservableCollection<LatencyRowVm> _latRows = new();
    /// <summary>钩子冲突提示：本次会话是否已弹过（去重：同会话只弹一次）。</summary>
    private bool _hookWarnShown;
    /// <summary>最近一次「生成诊断包」导出的 zip 绝对路径（"" = 无 / 上次失败或从未成功），供「打开文件夹」选中定位。</summary>
    private string _lastDiagZip = "";
    /// <summary>WmStats 各段 max / p95 字段的反射缓存。</summary>
    private static System.Reflection.FieldInfo[]? s_maxFields;
    /// <summary>
    /// Parallel to s_maxFields, one entry per segment. Entries stay null for fields that were not
    /// found.
    /// </summary>
    private static System.Reflection.FieldInfo[]? s_p95Fields;
    /// <summary>
    /// Set only when every segment has both a max and a p95 field. While it is false,
    /// ProbeSegFields runs the reflection search again on every poll.
    /// </summary>
    private static bool s_segFound;

    public OverviewView()
    {
        // Must run first so LatList and the other named controls exist before BuildLatencyRows
        // binds to them.
        InitializeComponent();
        BuildLatencyRows();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        _poll.Tick += Poll_Tick;
    }

    private void BuildLatencyRows()
    {
        for (int i = 0; i < SegKeys.Length; i++)
            _latRows.Add(new LatencyRowVm(SegKeys[i], SegLabels[i], SegHints[i]));
        // Binds the same collection instance, so later in-place changes to the rows reach the
        // list.
        if (LatList != null)
            LatList.ItemsSource = _latRows;
    }

    /// <summary>
    /// 页面可见时立刻用当前引擎状态刷新一次（不等 250ms 轮询）—— 供主窗口因开始/停止映射而切页后
    /// Loaded 事件可能没触发（控件此前已加载过）的场景调用：开始映射后总览状态/总延迟/方案下发会立刻反映。
    /// </summary>
    public static void RefreshNowIfShown()
    {
        // Reads the static into a local once, then checks it and calls through that same
        // reference.
        var v = _live;
        if (v == null) return;
        // Exceptions are swallowed so callers such as the main window never fail because a refresh
        // failed.
        try { v.RefreshStatus(); } catch { }
    }

    /// <summary>
    /// Holds the instance that is currently loaded. OnUnloaded clears it only while it still points
    /// at that instance, so an older view unloading cannot clear a newer one.
    /// </summary>
    private static OverviewView? _live;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The engine is initialized before the handlers attach and before the first RefreshStatus
        // reads stats.
        EngineService.Instance.Init();
        if (!_subscribed)
        {
            EngineService.Instance.LogReceived += OnEngineLog;
            EngineService.Instance.EngineEvent += OnEngineEvent;
            _subscribed = true;
        }
        // Polling starts, and then RefreshStatus runs once right away so the page does not show
        // stale text for the first 250 ms.
        _poll.Start();
        _live = this;
        RefreshStatus();
        UpdateStaticInfo();
        AppendLog(0, "界面已就绪" + (EngineService.Instance.IsAvailable
            ? $"，引擎 {EngineService.Instance.VersionString}"
            : $"。{EngineService.Instance.LoadError}"));

        // The hourly timer starts and a first fetch runs without being awaited. Overlapping
        // fetches are kept out by the busy flag in LoadNoticeAsync.
        StartNoticeTimer();
        _ = LoadNoticeAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _poll.Stop();
        // Only clears the slot if this instance still owns it.
        if (ReferenceEquals(_live, this)) _live = null;
        _noticeTimer?.Stop();
        if (_subscribed)
        {
            EngineService.Instance.LogReceived -= OnEngineLog;
            EngineService.Instance.EngineEvent -= OnEngineEvent;
            _subscribed = false;
        }
    }

    // ---- 公告（概览页底部挂件）----
    // 拉取：加载时一次 + 1 小时轮询 + 手动刷新。服务端无公告返回 ok+notice:null（显示「暂无公告」）。
    private DispatcherTimer? _noticeTimer;
    /// <summary>
    /// Set for the whole of a fetch. The manual refresh and the timer both check it. Because await
    /// resumes on the dispatcher, every read and write happens on the UI thread.
    /// </summary>
    private bool _noticeBusy;
    /// <summary>公告缓存（收到有效公告时写入，服务端明确无公告时删除，其余情况不动）。</summary>
    private static string NoticeCachePath
    {
        get
        {
            // The directory is created on every access, so reading, writing or deleting the cache
            // never fails for a missing folder. CreateDirectory does nothing if the folder already
            // exists.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "可玩映射");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "notice.cache.json");
        }
    }

    private void StartNoticeTimer()
    {
        // The timer is created once per instance. Later loads restart the same timer, so its Tick
        // handler is never added twice.
        if (_noticeTimer == null)
        {
            _noticeTimer = new DispatcherTimer { Interval = System.TimeSpan.FromHours(1) };
            _noticeTimer.Tick += (_, _) => _ = LoadNoticeAsync();
        }
        _noticeTimer.Start();
    }

    private void NoticeRefresh_Click(object sender, MouseButtonEventArgs e)
    {
        if (!_noticeBusy) _ = LoadNoticeAsync();
    }

    private async Task LoadNoticeAsync()
    {
        if (_noticeBusy) return;
        _noticeBusy = true;
        try
        {
            // The refresh link is disabled while the request runs, and the finally block always
            // enables it again.
            TxtNoticeRefresh.IsEnabled = false;
            var (resp, err) = await AccountApi.NoticeAsync();
            // 网络失败 / 非 2xx / 请求被取消 / 公告内容为空：回退到本地缓存。
            if (resp == null || !resp.Ok || (resp.Notice != null && string.IsNullOrWhiteSpace(resp.Notice.Content)))
            {
                // Covers a failed request, a response that is not ok, or a notice whose content is
                // blank. An ok response with a null notice is a different case and is handled
                // below.
                ShowNoticeFromCache(err);
                return;
            }
            // The server said there is no announcement. The cache is deleted so a later network
            // failure cannot bring back an announcement that was withdrawn.
            if (resp.Notice == null)
            {
                TxtNotice.Text = "暂无公告";
                TxtNoticeTime.Text = "";
                try { File.Delete(NoticeCachePath); } catch { }
                return;
            }
            TxtNotice.Text = resp.Notice.Content;
            // The timestamp is the local time of the fetch, not a time sent by the server.
            TxtNoticeTime.Text = "更新于 " + DateTime.Now.ToString("MM-dd HH:mm");
            // The notice is stored as JSON for ShowNoticeFromCache. A failed write is ignored and
            // leaves the previous cache in place.
            try { File.WriteAllText(NoticeCachePath, JsonSerializer.Serialize(resp.Notice)); } catch { }
        }
        catch
        {
            // 整链兜底：任何异常都不让 finally 里的 busy 复原被绕过
        }
        finally
        {
            _noticeBusy = false;
            TxtNoticeRefresh.IsEnabled = true;
        }
    }

    private void ShowNoticeFromCache(string? err)
    {
        try
        {
            if (File.Exists(NoticeCachePath))
            {
                var cached = JsonSerializer.Deserialize<AccountApi.NoticeData>(File.ReadAllText(NoticeCachePath));
                // A cached entry with blank content counts the same as having no cache.
                if (cached != null && !string.IsNullOrWhiteSpace(cached.Content))
                {
                    TxtNotice.Text = cached.Content;
                    TxtNoticeTime.Text = "缓存 · 暂时无法连接服务器";
                    return;
                }
            }
        }
        catch { }
        // Reached when the file is absent, cannot be read or parsed, or holds blank content.
        TxtNotice.Text = "暂无公告";
        TxtNoticeTime.Text = "";
    }

    private void UpdateStaticInfo()
    {
        // The handler is detached while the value is set in code, so SldSendHz_ValueChanged does
        // not push the same SendHz straight back to the engine.
        SldSendHz.ValueChanged -= SldSendHz_ValueChanged;
        SldSendHz.Value = EngineService.Instance.PullScheme().SendHz;
        SldSendHz.ValueChanged += SldSendHz_ValueChanged;
        // Both labels show the slider value truncated to an integer.
        TxtSliderHz.Text = $"{(int)SldSendHz.Value} Hz";
        TxtSendHz.Text = $"{(int)SldSendHz.Value} Hz";

        // 「呼出指针」显示方案 Components 里 Type==ModeSwitch 且 KeyVk!=0 的那一条的按键；
        // 没有时回退到顶层 PointerToggleVk；都没有显示「未绑定」。
        SchemeModel scheme = EngineService.Instance.PullScheme();
        // The first ModeSwitch component with a nonzero KeyVk wins. For example, components
        // [ModeSwitch 0, other 0x41, ModeSwitch 0x11] give 0x11.
        int vk = 0;
        if (scheme?.Components is { } comps)
        {
            foreach (var c in comps)
            {
                if (c != null && c.Type == ComponentType.ModeSwitch && c.KeyVk != 0)
                {
                    vk = c.KeyVk;
                    break;
                }
            }
        }
        // Falls back to PointerToggleVk. A null scheme or an unset value leaves 0, which shows as
        // unbound.
        if (vk == 0)
            vk = scheme?.PointerToggleVk ?? 0;
        TxtPointerHint.Text = (vk == 0 ? "未绑定" : KeyNameService.DisplayName(vk)) + " 呼出指针";
    }

    private void Poll_Tick(object? sender, EventArgs e) => RefreshStatus();

    private void RefreshStatus()
    {
        var svc = EngineService.Instance;
        // When ok is false, s is the default struct, so every field read from it is zero.
        bool ok = svc.GetStats(out WmStats s);

        // 状态拆分：开始/停止仅代表键鼠映射线程；拿到 WmStats 且 running=1 就算引擎运行中
        bool running = svc.IsAvailable && svc.IsRunning();
        // Counts as running if either the mapping thread reports running or the stats report
        // running=1.
        if (!running && ok && s.running != 0)
            running = true;

        TxtRunState.Text = running ? "运行中" : "未开始";
        TxtRunState.Foreground = running
            ? (System.Windows.Media.Brush)FindResource("BrushSuccess")
            : (System.Windows.Media.Brush)FindResource("BrushTextMain");

        RunPillText.Text = running ? "运行中" : "未开始";
        RunPillText.Foreground = running
            ? (System.Windows.Media.Brush)FindResource("BrushSuccess")
            : (System.Windows.Media.Brush)FindResource("BrushTextSub");
        RunPill.Background = running
            ? (System.Windows.Media.Brush)FindResource("BrushPrimaryDim")
            : (System.Windows.Media.Brush)FindResource("BrushInputBg");

        // Pointer mode is shown only while running and mode==1. Every other case shows the view
        // mode.
        TxtMode.Text = running && s.mode == 1 ? "指针" : "视角";
        TxtEngineHz.Text = ok ? $"映射循环 {s.engineHz} Hz" : "映射循环 0 Hz";

        WmDeviceInfo info;
        // info is used only when gotInfo is true. A connection also needs a nonzero connected
        // flag.
        bool gotInfo = EngineService.Instance.SerialGetInfo(out info);
        string boardName = gotInfo ? BoardName(info.board) : "未知";
        bool connected = gotInfo && info.connected != 0;
        TxtDevice.Text = connected ? boardName : "未连接";
        TxtPort.Text = connected ? $"串口 {info.port}" : "等待串口";
        TxtBoard.Text = connected ? $"{boardName} · 推荐 1000 Hz" : "未知";

        // Contact counts fall back to 0 when stats could not be read.
        int activeSoft = ok ? s.activeContacts : 0;
        int activeDev = ok ? s.deviceContacts : 0;

        TxtContacts.Text = $"{activeSoft}";
        TxtContactsSub.Text = $"软件 {activeSoft} / 设备 {activeDev}";
        // The board column repeats the device count.
        TxtDetailContacts.Text = $"软件 {activeSoft} / 设备 {activeDev} / 板端 {activeDev}";

        TxtDetailRun.Text = running ? $"运行中 · 物理线程 {s.engineHz} Hz" : "未开始";
        TxtDetailDevice.Text = connected ? $"{info.port}（{boardName}）" : "未连接";
        TxtDetailMouse.Text = MouseModeText(EngineService.Instance.PullScheme().MouseMode);
        TxtDetailMode.Text = running && s.mode == 1 ? "指针" : "自由";
        TxtDetailDropped.Text = $"本地 {s.framesDropped} / 设备 {s.deviceDropped}";

        TxtActualHz.Text = $"{s.sendHz} Hz";

        // Real latency needs stats, a running engine and a connected device. Otherwise the rows
        // show zeros or placeholders.
        UpdateLatency(s, ok, running, connected);
        TxtUptime.Text = FormatUptime(ok ? s.uptimeMs : 0u);
        BtnRunText.Text = running ? "停止映射" : "开始映射";
    }

    /// <summary>
    /// Hours come from TotalHours, so they can pass 24. For example, 90,061,000 ms gives 25 h 1 min
    /// 1 s, shown as "25:01:01".
    /// </summary>
    private static string FormatUptime(uint ms)
    {
        var t = TimeSpan.FromMilliseconds(ms);
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
    }

    /// <summary>
    /// Codes 1 to 3 have names, and any other code falls to the default.
    /// </summary>
    private static string BoardName(int b) => b switch
    {
        1 => "ESP32-S3",
        2 => "ESP32-P4",
        3 => "ESP32-S3-iOS（键鼠）",
        _ => "未知",
    };

    private static string MouseModeText(MouseMode m) => "自动（Raw 优先）";

    private void UpdateLatency(WmStats s, bool ok, bool running, bool conn)
    {
        // After the first successful probe this returns at once, so calling it on every poll costs
        // little.
        ProbeSegFields();

        // 仅当真的在跑（running=1 且已连接）且拿到了 WmStats 时才显示
        bool live = ok && running && conn && s_segFound;

        // 五段 max/p95 取值（已经是微秒；0 = 暂无样本）
        uint[] maxUs = new uint[SegKeys.Length];
        uint[] p95Us = new uint[SegKeys.Length];
        // The scale is the largest max or p95 across all segments, with a floor of 1. Every row
        // gets the same value. For example, maxes {120, 0, 800, 0, 30} give 800.
        uint maxScale = 1;
        if (live)
        {
            // s is boxed once, so every GetValue call reads the same boxed copy.
            object boxed = s;
            for (int i = 0; i < SegKeys.Length; i++)
            {
                // The ! is justified because live implies s_segFound, and that implies both arrays
                // exist with no null entries.
                maxUs[i] = ReadUs(boxed, s_maxFields![i]);
                p95Us[i] = ReadUs(boxed, s_p95Fields![i]);
                if (maxUs[i] > maxScale) maxScale = maxUs[i];
                if (p95Us[i] > maxScale) maxScale = p95Us[i];
            }
        }

        for (int i = 0; i < _latRows.Count; i++)
        {
            var seg = _latRows[i];
            // Pending is set only when the fields are missing. When the fields exist but nothing
            // is live, the rows get zeros instead.
            seg.Pending = !s_segFound;  // 旧引擎 → "—"；新引擎但没样本 → max/p95=0
            seg.Scale = maxScale;
            seg.MaxUs = maxUs[i];
            seg.P95Us = p95Us[i];
        }

        if (LatPendingPill != null)
            LatPendingPill.Visibility = s_segFound ? Visibility.Collapsed : Visibility.Visible;

        // 总延迟：五段 max 之和；旧引擎回退到 latencyUs
        long sumUs = 0;
        // The total adds up the segment maxes. For example, 120+0+800+0+30 = 950 μs. When nothing
        // is live every entry is 0, so the total is 0 μs.
        for (int i = 0; i < maxUs.Length; i++) sumUs += maxUs[i];
        // Without segment fields, the older single latencyUs value is shown instead.
        TxtLatency.Text = s_segFound ? sumUs.ToString(System.Globalization.CultureInfo.InvariantCulture) + " μs"
            : s.latencyUs.ToString(System.Globalization.CultureInfo.InvariantCulture) + " μs";
    }

    /// <summary>
    /// 用反射探测 WmStats 是否带各段字段（max+p95），并缓存；
    /// 字段缺失 = 旧引擎 = 段全显示占位，绝不乱读进来当真数据。
    /// </summary>
    private static void ProbeSegFields()
    {
        if (s_segFound) return;
        var t = typeof(WmStats);
        var maxFs = new System.Reflection.FieldInfo[SegKeys.Length];
        var p95Fs = new System.Reflection.FieldInfo[SegKeys.Length];
        int foundCount = 0;
        for (int i = 0; i < SegKeys.Length; i++)
        {
            maxFs[i] = FindField(t, SegKeys[i], "max");
            p95Fs[i] = FindField(t, SegKeys[i], "p95");
            // Counts only segments where both the max and the p95 field were found.
            if (maxFs[i] != null && p95Fs[i] != null) foundCount++;
        }
        // The arrays are stored even when incomplete. UpdateLatency reads them only after
        // s_segFound is true.
        s_maxFields = maxFs;
        s_p95Fields = p95Fs;
        // 五段都齐才算找到，避免 Max/P95 出现混源。
        s_segFound = foundCount == SegKeys.Length;
    }

    /// <summary>按段名 + 末尾含义（"max"/"p95"）找字段，用 kind 首字母大写后拼名（与引擎侧命名约定对齐）。</summary>
    private static System.Reflection.FieldInfo? FindField(Type t, string seg, string kind)
    {
        // Capitalizes the first letter, so "max" becomes "Max" and "p95" becomes "P95".
        string camel = char.ToUpperInvariant(kind[0]) + kind.Substring(1);
        // 优先 snake_case；再试 camelCase / 带 us 等常见候选名。
        string[] candidates = {
            seg + "_" + kind,           // fw_rx_hid_max
            seg + camel,                // fw_rx_hidMax
            seg + "_" + kind + "_us",   // fw_rx_hid_max_us
            seg + "_" + kind + "Us",    // fw_rx_hid_maxUs
        };
        // The first candidate that matches wins. Only public instance fields are searched, so
        // properties and private fields are never matched.
        foreach (var n in candidates)
        {
            var f = t.GetField(n, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (f != null) return f;
        }
        return null;
    }

    /// <summary>从已装箱的 WmStats 读一个微秒字段（数值型都当 μs 处理；NaN/失败 → 当作 0 = 暂无样本）。</summary>
    private static uint ReadUs(object boxedStats, System.Reflection.FieldInfo? field)
    {
        if (field == null) return 0;
        try
        {
            object? v = field.GetValue(boxedStats);
            if (v == null) return 0;
            // Any numeric type is widened to double. A non-numeric value makes Convert throw, and
            // the catch turns that into 0.
            var d = Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
            if (d <= 0) return 0;
            // Values are clamped to the uint range and rounded. For example, 12.6 gives 13, and -5
            // or NaN gives 0.
            if (d >= uint.MaxValue) return uint.MaxValue;
            return (uint)Math.Round(d);
        }
        catch { return 0; }
    }

    /// <summary>
    /// An async void event handler. Its awaits resume on the UI thread, so the control updates
    /// after them are allowed.
    /// </summary>
    private async void BtnRun_Click(object sender, RoutedEventArgs e)
    {
        var svc = EngineService.Instance;
        // Without a loaded engine there is nothing to start or stop, so the load error is shown
        // instead.
        if (!svc.IsAvailable)
        {
            UiBox.Show(svc.LoadError, "可玩映射", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 启动前检查登录 / 授权状态
        if (!await AccountSession.EnsureUsableAsync(Window.GetWindow(this))) return;
        // 已登录但启动封条尚未拿到 → 后台补取封条
        if (!AccountSession.SealReady) _ = AccountSession.EnsureSealedAsync();

        // Chooses stop or start from the live engine state after the account checks pass.
        if (svc.IsRunning())
        {
            svc.RunStop("总览页按钮");
            AppendLog(0, "映射已停止");
        }
        else
        {
            // 前置门禁 → 开始映射；成功后主窗口进入运行会话，失败则提示原因
            var res = await RunGateNative.RequestStartAsync(true);
            // Only the Started outcome moves the main window into its run session and syncs its
            // run state.
            if (res.Kind == RunGateNative.Outcome.Started)
            {
                AppendLog(0, "映射已开始（F12 可随时停止）");
                var mw = Window.GetWindow(this) as MainWindow;
                mw?.BeginRunFocus(true);
                mw?.SyncRunStateNow();
            }
            else if (res.Kind == RunGateNative.Outcome.AlreadyRunning)
            {
                AppendLog(0, "映射已在运行");
            }
            else
            {
                AppendLog(2, "启动失败：" + res.Message);
                // Any other outcome counts as a failure, and its details are handed to
                // RunGateNative for display.
                RunGateNative.ShowFailure(Window.GetWindow(this), res);
            }
        }
        // Runs after every branch, so the button text and status change at once without waiting
        // for the next tick.
        RefreshStatus();
    }

    /// <summary>发送频率滑块变更：同步两处显示文本，并写入方案下发引擎。</summary>
    private void SldSendHz_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores changes made before the control has loaded, such as the slider's starting value.
        if (!IsLoaded) return;
        var v = (int)e.NewValue;
        if (TxtSliderHz != null) TxtSliderHz.Text = $"{v} Hz";
        if (TxtSendHz != null) TxtSendHz.Text = $"{v} Hz";
        var svc = EngineService.Instance;
        if (!svc.IsAvailable) return;
        var scheme = svc.PullScheme();
        // The scheme is pushed only when the value really changed, avoiding a needless push.
        if (scheme.SendHz != v)
        {
            scheme.SendHz = v;
            svc.PushScheme(scheme);
        }
    }

    private void OnEngineLog(int level, string msg) => AppendLog(level, msg);

    /// <summary>
    /// Dispatches engine event codes. Codes 3 and 10 also reload the slider and pointer key after a
    /// connection change. Unlisted codes are ignored.
    /// </summary>
    private void OnEngineEvent(int evt, int a, int b)
    {
        switch (evt)
        {
            case 1: AppendLog(0, "映射开始"); break;
            case 2: AppendLog(0, "映射停止"); break;
            case 3: AppendLog(0, $"串口已连接，波特率 {a}"); UpdateStaticInfo(); break;
            case 4: AppendLog(1, $"串口已断开，原因码 {a}"); break;
            // 设备重启后引擎自动重连成功
            case 10: AppendLog(0, $"串口已自动重连（第 {a} 次尝试，波特率 {b}）"); UpdateStaticInfo(); break;
            case 5: AppendLog(0, "设备信息已更新"); break;
            case 6: AppendLog(0, "模式切换：" + (a == 1 ? "指针" : "视角")); break;
            case 7: AppendLog(0, "热键 F12 触发" + (a != 0 ? "：开始" : "：停止")); break;
            case 8: AppendLog(2, "引擎错误：" + EngineService.Instance.ErrorText(a)); break;
            case 9: AppendLog(0, "引擎内部调整了方案"); break;

            // 钩子冲突（映射仍继续工作，但按键可能漏到电脑上）：一次性引导横幅 + 静音开关；每会话最多弹一次
            case 11:
                // b == 1 picks the text for an elevated foreground window. Any other value picks
                // the text for a competing hook.
                AppendLog(1, $"键盘拦截被外部程序压制（连续失效 {a} 次），映射期间按键可能漏到电脑上（打字/提示音）。" +
                    (b == 1
                        ? "原因：前台有更高权限的窗口（UIPI 会让 Windows 跳过我们的键盘钩子）—— 本程序应**以管理员身份运行**（新版安装包已默认管理员启动，若你手动改名/搬运过程序，右键属性里可确认不是「以管理员身份运行」被关掉了）。"
                        : "常见于键鼠注入类工具或安全软件抢占键盘钩子 —— 把本程序目录加入安全软件白名单，或退出冲突的注入类工具后重试。"));
                // When muted, no banner appears. Otherwise the banner shows at most once per
                // instance, because _hookWarnShown is an instance field.
                if (HookMuted)
                    AppendLog(0, "钩子冲突提示已静音（HKCU HookMuted=1，重启仍生效）");
                else if (!_hookWarnShown)
                {
                    _hookWarnShown = true;
                    ShowHookBanner(b == 1
                        ? "原因：前台有更高权限的窗口 —— Windows（UIPI）会跳过我们的键盘钩子，按键就吞不掉。解决：本程序需要**以管理员身份运行**（新版默认就是管理员启动；若你手动搬过程序或在快捷方式里关掉了「以管理员身份运行」，请恢复）。"
                        : "检测到有其他程序在抢占键盘钩子（常见于键鼠注入类工具、安全软件、游戏反作弊）。映射本身仍能正常工作，只在你发现「按键漏到电脑上（打字/提示音）」时才需要处理：把本程序目录加入安全软件白名单，或退出冲突的注入类工具。");
                }
                break;
        }
    }

    // -------------------------------------------------------------------
    // 钩子冲突引导横幅 —— 用户可见的就地处置入口
    // 静音开关：HKCU\Software\可玩映射\HookMuted = DWORD 1
    // -------------------------------------------------------------------
    private const string HookMuteKeyPath = @"HKEY_CURRENT_USER\Software\可玩映射";
    private const string HookMuteKeyName = "HookMuted";

    /// <summary>钩子冲突提示静音开关（HKCU DWORD，等于 1 才生效）；缺省视为未静音。</summary>
    public static bool HookMuted
    {
        get
        {
            // GetValue returns null when the key is absent, which compares as not muted. It
            // returns the default 0 when the key exists but the value does not.
            return (int?)Registry.GetValue(HookMuteKeyPath, HookMuteKeyName, 0) == 1;
        }
    }

    private void ShowHookBanner(string reason)
    {
        HookBannerReason.Text = reason;
        HookBanner.Visibility = Visibility.Visible;
    }

    private void BtnHookClose_Click(object sender, RoutedEventArgs e)
    {
        HookBanner.Visibility = Visibility.Collapsed;
    }

    private void BtnHookMute_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Writes a DWORD 1 under HKCU, so the mute survives restarts and HookMuted reads it on
            // later events.
            Registry.SetValue(HookMuteKeyPath, HookMuteKeyName, 1, RegistryValueKind.DWord);
            HookBanner.Visibility = Visibility.Collapsed;
            AppendLog(0, "钩子冲突提示已静音（HKCU HookMuted=1，重启仍生效）");
        }
        catch (Exception ex)
        {
            AppendLog(2, "静音写入失败：" + ex.Message);
        }
    }

    private void BtnHookDiag_Click(object sender, RoutedEventArgs e)
    {
        HookBannerReason.Text = "正在生成诊断包（日志 + dRaw/dHook + 前台完整性 + 吞键状态 + 是否管理员）…";
        // The export runs on the thread pool so the UI stays responsive. The result is passed back
        // through Dispatcher.BeginInvoke, because controls can only be touched on the UI thread.
        _ = Task.Run(() =>
        {
            var r = DiagnosticsService.ExportPackage();
            // UI 更新回 UI 线程
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (r.Success)
                {
                    HookBannerReason.Text = $"诊断包已生成：{r.ZipPath}（含 dRaw/dHook、前台进程完整性、吞键状态、是否管理员）";
                    // The path is kept only after success, and a failure clears it, so the
                    // open-folder button always points at the latest successful export.
                    _lastDiagZip = r.ZipPath;
                    BtnDiagOpenFolder.Visibility = Visibility.Visible;
                }
                else
                {
                    HookBannerReason.Text = "诊断包生成失败：" + r.Message;
                    _lastDiagZip = "";  // 失败时清旧值，避免"打开文件夹"指向上次成功的 zip
                    BtnDiagOpenFolder.Visibility = Visibility.Collapsed;
                }
                AppendLog(r.Success ? 0 : 2, r.Success ? "诊断包已导出：" + r.ZipPath : "诊断包导出失败：" + r.Message);
            }));
        });
    }

    /// <summary>「打开所在文件夹」：explorer.exe /select,"&lt;绝对路径&gt;" 选中 zip 文件 —— 资源管理器会打开父目录并选中它。路径未知 / 文件已不存在 → 静默 no-op。</summary>
    private void BtnDiagOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Returns quietly when no export succeeded or the zip has since been deleted.
            if (string.IsNullOrEmpty(_lastDiagZip) || !File.Exists(_lastDiagZip)) return;
            // The path is quoted so that paths with spaces stay a single argument to /select.
            Process.Start("explorer.exe", "/select,\"" + _lastDiagZip + "\"");
        }
        catch (Exception ex)
        {
            AppendLog(2, "打开诊断文件夹失败：" + ex.Message);
        }
    }

    /// <summary>运行事件 / 状态转移一律不入界面。</summary>
    private void AppendLog(int level, string msg)
    {
    }
}
