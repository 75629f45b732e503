/*
 * Owns the single connection to the native engine. Init must run once before anything else,
 * preferably on the UI thread. It loads the library, hands the engine two callbacks kept alive in
 * fields, and sets IsAvailable. Every other wrapper checks IsAvailable before calling in and
 * returns a neutral default when it is false. PushScheme marshals components into a temporary
 * unmanaged array and then sends the macros. PullScheme reads components back with a count query
 * followed by a fill call and merges them into a JSON copy of the last pushed scheme.
 */
using System.IO;
using System.Runtime.InteropServices;
using KeyMouseMapper.Interop;
using KeyMouseMapper.Models;

namespace KeyMouseMapper.Services;

/// <summary>
/// 引擎服务：装载 wm_engine、登记回调，把方案 / 宏 / 串口 / 运行等调用包成不抛异常的方法。
/// 引擎事件经 <see cref="Init"/> 时捕获的 SynchronizationContext 回到 UI 线程（没有则在回调线程直接触发）。
/// </summary>
public sealed class EngineService
{
    /// <summary>
    /// Lazy defaults to thread-safe creation, so concurrent first accesses share one instance.
    /// </summary>
    private static readonly Lazy<EngineService> _instance = new(() => new EngineService());
    public static EngineService Instance => _instance.Value;

    /// <summary>方案市场「应用」选中的方案，映射页显示时接手。</summary>
    public static string CurrentSchemeName { get; set; } = "";
    /// <summary>
    /// PullScheme uses this as its basis when nothing has been pushed yet.
    /// </summary>
    public static SchemeModel? CurrentScheme { get; set; }

    /// <summary>
    /// Only Init takes this lock; the other wrappers run unsynchronized.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Set before the load attempt and never cleared. A failed or shut-down engine is therefore not
    /// initialised again in this process.
    /// </summary>
    private bool _initDone;
    private SynchronizationContext? _ui;
    // 交给引擎的委托必须一直被引用，否则 GC 回收后引擎回调会崩。
    private WmEventCallback? _onEvent;
    private WmLogCallback? _onLog;
    /// <summary>
    /// PushScheme records this even when the engine is unavailable, so PullScheme can still return
    /// names, macro actions and other JSON-only data.
    /// </summary>
    private SchemeModel? _lastPushed;

    public bool IsAvailable { get; private set; }
    public string VersionString { get; private set; } = "";
    /// <summary>
    /// Stays non-empty until Init succeeds.
    /// </summary>
    public string LoadError { get; private set; } = "引擎尚未初始化";

    public event Action? SessionViolation;
    public event Action<int, string>? LogReceived;
    public event Action<int, int, int>? EngineEvent;

    private EngineService() { }

    public void Init()
    {
        lock (_gate)
        {
            if (_initDone) return;
            _initDone = true;
            // Whatever context the calling thread has. If it is null, events fire directly on the
            // engine's callback thread.
            _ui = SynchronizationContext.Current;
            try
            {
                NativeEngineLoader.EnsureResolverRegistered();
                if (!NativeEngineLoader.TryLoad(out _))
                {
                    LoadError = "引擎未加载（wm_engine.dll 缺失）" +
                                (NativeEngineLoader.BlobFailed ? "：" + EngineBlob.LastError : "");
                    UiEvent("引擎装载失败 " + NativeEngineLoader.LastProbe);
                    return;
                }
                // Stored in fields before being passed, so the delegates outlive the native call
                // that keeps their function pointers.
                _onEvent = OnNativeEvent;
                _onLog = OnNativeLog;
                int rc = EngineApi.Wm_Init(_onEvent, _onLog, IntPtr.Zero);
                // On failure the library stays loaded but IsAvailable stays false, so every
                // wrapper treats the engine as missing.
                if (rc != WmErrorCode.OK)
                {
                    LoadError = "引擎初始化失败（错误码 " + rc + "：" + ErrorTextCore(rc) + "）";
                    return;
                }
                // The version pointer is only read, never freed.
                VersionString = Marshal.PtrToStringAnsi(EngineApi.Wm_Version()) ?? "";
                IsAvailable = true;
                LoadError = "";
                UiEvent("引擎已加载 v" + VersionString + " 路径=" + NativeEngineLoader.ResolvedPath + " 方式=" + NativeEngineLoader.LoadMode);
            }
            catch (Exception ex)
            {
                IsAvailable = false;
                LoadError = "引擎装载异常：" + ex.Message;
                return;
            }
        }
        // Reached only after a successful load, because every failure path above returns from the
        // method. Errors in the gamepad preferences are ignored.
        try { GamepadMode.ApplySaved(); GamepadMode.ApplyGamepadPrefs(); } catch { }
    }

    public void Shutdown()
    {
        // After this, all wrappers become no-ops. Because _initDone stays true, Init cannot bring
        // the engine back.
        if (!IsAvailable) return;
        try { EngineApi.Wm_Shutdown(); } catch { }
        IsAvailable = false;
    }

    // ---------------- 回调 ----------------

    private void OnNativeEvent(int evt, int a, int b, IntPtr user)
    {
        Post(() =>
        {
            // Subscribers always see the raw event before SessionViolation fires for the same
            // event.
            EngineEvent?.Invoke(evt, a, b);
            // 校验层拒绝（ERROR + AUTH）= 映射在账号未通过时被拉起并已被引擎停下。
            if (evt == WmEvent.ERROR && a == WmErrorCode.AUTH) SessionViolation?.Invoke();
        });
    }

    private void OnNativeLog(int level, IntPtr utf8Msg, IntPtr user)
    {
        // Converted on the callback thread before posting, so the posted action never touches
        // utf8Msg after the callback returns.
        string msg = Marshal.PtrToStringUTF8(utf8Msg) ?? "";
        Post(() => LogReceived?.Invoke(level, msg));
    }

    private void Post(Action a)
    {
        // Handler exceptions are logged instead of reaching the UI loop or the engine thread.
        void Run() { try { a(); } catch (Exception ex) { UiEvent("引擎事件处理异常：" + ex.Message); } }
        if (_ui != null) _ui.Post(_ => Run(), null);
        else Run();
    }

    // ---------------- 运行 ----------------

    /// <summary>返回 WmErrorCode；引擎缺失时 DllNotFound / EntryPointNotFound 原样抛给调用方。</summary>
    public int RunStart() => EngineApi.Wm_Run_Start();

    public void RunStop(string reason)
    {
        if (!IsAvailable) return;
        try
        {
            // Returns quietly when not running, so the log only records stops that actually
            // happened.
            if (EngineApi.Wm_Run_IsRunning() == 0) return;
            EngineApi.Wm_Run_Stop();
            UiEvent("RunStop 来源=" + reason);
        }
        catch { }
    }

    public bool IsRunning()
    {
        if (!IsAvailable) return false;
        try { return EngineApi.Wm_Run_IsRunning() != 0; }
        catch { return false; }
    }

    public bool GetStats(out WmStats s)
    {
        // Pre-filled with a 7-element reserved array so the out value is usable when the method
        // returns false.
        s = new WmStats { reserved = new int[7] };
        if (!IsAvailable) return false;
        try { return EngineApi.Wm_Stats_Get(out s) == WmErrorCode.OK; }
        catch { return false; }
    }

    public void SetInputPassthrough(bool mouse, bool keyboard)
    {
        if (!IsAvailable) return;
        try { EngineApi.Wm_Input_SetPassthrough(mouse ? 1 : 0, keyboard ? 1 : 0); } catch { }
    }

    public string ErrorText(int code) => IsAvailable ? ErrorTextCore(code) : "错误码 " + code;

    private static string ErrorTextCore(int code)
    {
        try
        {
            var p = EngineApi.Wm_ErrorText(code);
            return p != IntPtr.Zero ? (Marshal.PtrToStringAnsi(p) ?? "未知错误") : "未知错误";
        }
        catch { return "未知错误"; }
    }

    // ---------------- 方案 / 宏 ----------------

    public bool PushScheme(SchemeModel scheme)
    {
        if (scheme == null) return false;
        _lastPushed = scheme;
        if (!IsAvailable) return false;
        var comps = scheme.Components ?? new List<ComponentModel>();
        int size = Marshal.SizeOf<WmComponent>();
        // At least one slot is allocated, so an empty scheme still passes a valid pointer. For
        // example, 3 components of size S take 3·S bytes.
        IntPtr items = Marshal.AllocHGlobal(Math.Max(1, comps.Count) * size);
        try
        {
            for (int i = 0; i < comps.Count; i++)
                Marshal.StructureToPtr((comps[i] ?? new ComponentModel()).ToNative(), items + i * size, false);
            var s = new WmScheme();
            scheme.ToNativeScheme(ref s, items);
            // items is freed in finally once this returns, relying on the engine keeping its own
            // copy.
            int rc = EngineApi.Wm_Scheme_Set(ref s);
            if (rc != WmErrorCode.OK) { UiEvent("方案下发失败 rc=" + rc + " " + ErrorTextCore(rc)); return false; }
            // Macros are sent only after the scheme is accepted. A failing macro is logged but
            // does not turn the push into a failure.
            foreach (var c in comps)
                if (c != null && c.Type == ComponentType.Macro) SetMacro(c);
            UiEvent("方案已下发 方案=" + scheme.Name + " 组件=" + comps.Count);
            return true;
        }
        catch (Exception ex) { UiEvent("方案下发异常：" + ex.Message); return false; }
        finally { Marshal.FreeHGlobal(items); }
    }

    /// <summary>引擎里的当前方案；非引擎字段（名称、压枪库、宏动作等）取自最近下发的方案。永不为 null。</summary>
    public SchemeModel PullScheme()
    {
        var basis = _lastPushed ?? CurrentScheme;
        if (!IsAvailable) return basis ?? new SchemeModel();
        try
        {
            var s = new WmScheme { reserved = new int[6] };
            // The first call passes no item buffer and only learns the component count; its return
            // code is ignored.
            EngineApi.Wm_Scheme_Get(ref s);
            int count = Math.Max(0, s.count);
            int size = Marshal.SizeOf<WmComponent>();
            IntPtr items = Marshal.AllocHGlobal(Math.Max(1, count) * size);
            var comps = new List<ComponentModel>();
            try
            {
                s.items = items;
                // The second call offers exactly that many slots.
                s.capacity = count;
                if (EngineApi.Wm_Scheme_Get(ref s) != WmErrorCode.OK) return basis ?? new SchemeModel();
                // Bounded by both counts because the engine's total can change between the two
                // calls. If it grew from 5 to 7, s.count reports 7 but only 5 slots were filled.
                for (int i = 0; i < Math.Min(count, s.count); i++)
                    comps.Add(ComponentModel.FromNative(Marshal.PtrToStructure<WmComponent>(items + i * size)));
            }
            finally { Marshal.FreeHGlobal(items); }
            // The JSON round trip gives a deep copy, so the result never aliases _lastPushed or
            // CurrentScheme.
            var m = basis != null ? SchemeModel.FromJson(basis.ToJson()) : new SchemeModel();
            // Native components carry no macro actions, so these are copied over from the basis
            // components.
            SchemeModel.CarryOverMacroActs(m.Components, comps);
            m.FromNativeScheme(s, comps);
            return m;
        }
        catch { return basis ?? new SchemeModel(); }
    }

    /// <summary>下发一个宏组件的动作序列、循环次数、终止键与触发方式。</summary>
    public void SetMacro(ComponentModel comp)
    {
        if (comp == null || !IsAvailable) return;
        try
        {
            // A null list sends zero actions.
            var acts = (comp.MacroActs ?? new List<MacroActModel>()).Select(a => a.ToNative()).ToArray();
            // For macro components, Param2 is the loop count and KeyVk2 the stop key.
            int rc = EngineApi.Wm_Macro_Set(comp.Index, acts, acts.Length, comp.Param2, comp.KeyVk2, (int)comp.TriggerMode);
            if (rc != WmErrorCode.OK) UiEvent("宏下发失败 #" + comp.Index + " rc=" + rc);
        }
        catch (Exception ex) { UiEvent("宏下发异常：" + ex.Message); }
    }

    // ---------------- 串口 ----------------

    public string[] SerialList()
    {
        if (!IsAvailable) return Array.Empty<string>();
        try
        {
            var buf = new byte[4096];
            // The returned count is ignored; the names are read back from the buffer text.
            EngineApi.Wm_Serial_List(buf, buf.Length);
            // Example: "COM3\nCOM4\n" yields ["COM3","COM4"]. Empty entries are dropped, and
            // whitespace such as a trailing '\r' is trimmed.
            return EngineApiLease.Utf8Z(buf).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>打开串口；返回 WmErrorCode（引擎不可用为 NO_DLL）。</summary>
    public int SerialOpen(string port)
    {
        if (!IsAvailable) return WmErrorCode.NO_DLL;
        try
        {
            // A null port is sent as an empty string; the log still records the raw value.
            int rc = EngineApi.Wm_Serial_Open(port ?? "");
            UiEvent("串口连接 " + port + " rc=" + rc);
            return rc;
        }
        catch { return WmErrorCode.NO_DLL; }
    }

    public void SerialClose()
    {
        if (!IsAvailable) return;
        try { EngineApi.Wm_Serial_Close(); } catch { }
    }

    public bool SerialGetInfo(out WmDeviceInfo info)
    {
        info = default;
        if (!IsAvailable) return false;
        try { return EngineApi.Wm_Serial_GetInfo(out info) == WmErrorCode.OK; }
        catch { return false; }
    }

    // ---------------- 指针 / 调试 ----------------

    public PointerMode GetPointerMode()
    {
        // View is the fallback whenever the engine cannot be asked.
        if (!IsAvailable) return PointerMode.View;
        try { return (PointerMode)EngineApi.Wm_Pointer_GetMode(); }
        catch { return PointerMode.View; }
    }

    /// <summary>系统指针位置（屏幕像素）与所在屏尺寸；发送线程调用。</summary>
    public bool GetPointerPos(out double x, out double y, out int sw, out int sh)
    {
        x = y = 0; sw = sh = 0;
        if (!IsAvailable) return false;
        try { return EngineApi.Wm_Pointer_GetPos(out x, out y, out sw, out sh) == WmErrorCode.OK; }
        catch { return false; }
    }

    public WmDebugContact[] GetDebugContacts()
    {
        if (!IsAvailable) return Array.Empty<WmDebugContact>();
        try
        {
            var buf = new WmDebugContact[16];
            int n = EngineApi.Wm_Debug_GetContacts(buf, buf.Length);
            // Zero or negative counts give an empty array, and counts above 16 are clamped. For
            // example, n = 3 returns the first three contacts.
            return n <= 0 ? Array.Empty<WmDebugContact>() : buf.Take(Math.Min(n, buf.Length)).ToArray();
        }
        catch { return Array.Empty<WmDebugContact>(); }
    }

    // ---------------- 界面事件日志 ----------------

    private static readonly object LogGate = new();

    /// <summary>追加一行 "yyyy-MM-dd HH:mm:ss.fff 内容" 到 %AppData%\可玩映射\logs\ui_events.log；任何线程可调，不抛异常。</summary>
    public static void UiEvent(string line)
    {
        // Static, so it can log before the instance exists or after a failed load. LogGate
        // serialises appends from different threads of this process, and any IO failure is
        // swallowed.
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "可玩映射", "logs");
            lock (LogGate)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "ui_events.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + Environment.NewLine);
            }
        }
        catch { }
    }
}
