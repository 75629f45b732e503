using System.Runtime.InteropServices;

namespace KeyMouseMapper.Interop;

/// <summary>wm_api_ex.h 的 C# P/Invoke 镜像（ABI 1.2.0）。
/// 每个 body struct 都是 [StructLayout(Sequential, Pack=1)]，与 C 侧 `#pragma pack(push, 1)` 布局等价。</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct WmComponent
{
    /// <summary>
    /// Field order and types must match the C struct exactly; inserting or reordering a field
    /// shifts every later field.
    /// </summary>
    public int   index, type;
    public float x, y, w, h;
    public int   shape;
    public int   keyVk, keyVk2, triggerMode, param1, param2;
    public float sensitivity, option1, option2;
    public int   enabled;
    public int   mode;
    // 滚轮组件专属
    public int   wheelMode, wheelSteps;
    public float wheelSpeed, wheelJitter;
    public int   wheelJitterMs;
    public float wheelJitterRange, wheelCurve, wheelArc, wheelSmooth;
    public float wheelRebound, wheelReboundSpeed, wheelReboundRange;
    public int   wheelReboundCount;
    public float wheelStartRange, wheelAngleOffset, wheelTargetRange;
    public int   wheelPointMode;
    public float wheelRadius, wheelBoostRadius;
    /// <summary>
    /// Allocate with exactly 32 elements before marshalling, because a different length makes
    /// marshalling throw.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public float[] wheelPoints;
    public int   touchRandomMode;
    public float touchRandomRadius;
    public int   touchRandomDelay;
    public int   wheelBoostEnable, wheelBoostMode;
    /// <summary>
    /// Raw 64 bytes, so no char-set conversion happens; the same exact-length rule as wheelPoints
    /// applies.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] name;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct WmMacroAct
{
    public int   op, flag, durMs;
    public float x, y, x2, y2, strength, radius;
    public int   holdStartMs, holdEndMs;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct WmStats
{
    public int  running, serialConnected, deviceOnline, mode;
    public int  activeContacts, deviceContacts;
    public uint engineHz, sendHz;
    public ulong framesSent, framesDropped;
    public uint serialErrors, latencyUs, uptimeMs;
    public uint deviceActualHz, deviceDropped;
    public int  lastError;
    public uint raw_to_state_max, raw_to_state_p95;
    public uint state_to_serial_max, state_to_serial_p95;
    public uint serial_queue_max, serial_queue_p95;
    public uint fw_rx_hid_max, fw_rx_hid_p95;
    public uint touch_coalesce_max, touch_coalesce_p95;
    /// <summary>
    /// The total size is 140 bytes: 112 bytes of fields plus 7 reserved ints. A new field that
    /// doesn't shrink reserved changes that size.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
    public int[] reserved;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct WmWheelTelemetry
{
    public int   active;
    public int   pauseCount;
    public float startOffset, endOffset, reboundOffset, jitterOffset;
    public float curX, curY;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct WmDebugContact
{
    public int   id, tip;
    public float x, y;   // 设备原始 0-1
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct WmScheme
{
    /// <summary>
    /// A raw pointer, so its width follows the process: 4 bytes in a 32-bit process and 8 in a
    /// 64-bit one, which shifts every later field.
    /// </summary>
    public nint  items;
    public int   count, capacity;
    public float refWidth, refHeight;
    public int   rotation;
    public int   swapXY, invertX, invertY;
    public int   sendHz;
    public int   mouseMode;            // §7.6
    public float globalMouseScale;     // §7.6
    public int   pointerToggleVk;
    public int   hotkeyToggleVk;       // 紧急暂停快捷键
    public int   overlayEnabled;
    public int   maxContacts;
    public int   ledEnable;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
    public int[] reserved;
}
