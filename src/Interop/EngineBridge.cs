using System.Runtime.InteropServices;

namespace KeyMouseMapper.Interop;

/// <summary>引擎命名常量，与 C ABI 1.2.0 (wm_api.h) 一致。</summary>
public static class WmErrorCode
{
    /// <summary>
    /// Failures are negative and zero is success; every value must match the native header, because
    /// the engine returns them as bare ints.
    /// </summary>
    public const int OK = 0;
    public const int NOT_INIT = -1, NO_DLL = -2, SERIAL_OPEN = -3, SERIAL_IO = -4;
    public const int NO_SCHEME = -5, BAD_PARAM = -6, ALREADY_RUN = -7, NOT_RUNNING = -8;
    public const int AUTH = -9;          // 商用授权码校验失败
    public const int HOTKEY = -10;
    public const int INTEGRITY = -11;    // 组件库完整性校验失败
    public const int AUTH_NOT_IMPL = -12; // 本地授权码校验未实现 / 失败
}

/// <summary>
/// FAIL and NOT_IMPL share values with WmErrorCode.AUTH and AUTH_NOT_IMPL; server results are
/// positive (10–13), so they never clash with local failures.
/// </summary>
public static class WmAuthCode
{
    // wm_auth_activate 返回值
    public const int OK = 0;
    public const int FAIL = -9;
    public const int NOT_IMPL = -12;
    public const int EXPIRED = -13;
    // 服务端码直返
    public const int SR_OK = 10, SR_REJECTED = 11, SR_UNREACHABLE = 12, SR_BADURL = 13;
}

public static class WmComponentType
{
    public const int TAP = 0, JOYSTICK = 1, VIEW = 2, FIRE = 3;
    public const int AIM = 4, SKILL = 5, MACRO = 6, WHEEL = 7, MODESWITCH = 8, SWITCHPATTERN = 9;
}

public static class WmTriggerMode
{
    public const int PRESS_HOLD = 0, RELEASE_TAP = 1, LONG_PRESS = 2;
    public const int DOUBLE_TAP = 3, REPEAT = 4;
}

/// <summary>鼠标输入通路模式（SPEC §7.6）：AUTO=0 能 Raw 用 Raw 否则自动 Hook / RAW=1 仅 Raw / HOOK=2 纯 Hook。</summary>
public static class WmMouseMode
{
    public const int AUTO = 0;
    public const int RAW  = 1;
    public const int HOOK = 2;
}

/// <summary>全局鼠标按键虚拟码（SPEC §7.6 Phase 2）：前 5 位沿用 VK_LBUTTON/RBUTTON/MBUTTON/XBUTTON1/XBUTTON2 =1/2/4/5/6；滚轮走自定义区。</summary>
public static class WmMouse
{
    /// <summary>
    /// Button codes are the Windows virtual-key values, which is why 3 is skipped.
    /// </summary>
    public const int LBUTTON = 1, RBUTTON = 2, MBUTTON = 4, X1 = 5, X2 = 6;
    /// <summary>
    /// Wheel codes start at 0x1000, well clear of the 1–6 button codes.
    /// </summary>
    public const int WHEEL_UP_BASE   = 0x1000;
    public const int WHEEL_DOWN_BASE = 0x1100;
}

public static class WmPointerMode
{
    public const int VIEW = 0, POINTER = 1;
}

public static class WmEvent
{
    public const int RUN_STARTED = 1, RUN_STOPPED = 2;
    public const int SERIAL_CONNECTED = 3, SERIAL_DISCONNECTED = 4;
    public const int DEVICE_INFO = 5, MODE_CHANGED = 6, HOTKEY_TOGGLE = 7, ERROR = 8, SCHEME_CHANGED = 9;
    public const int SERIAL_RECONNECTED = 10;
    public const int HOOK_COMPROMISED = 11;
}

public static class WmLogLevel
{
    public const int INFO = 0, WARN = 1, ERROR = 2;
}

/// <summary>
/// 设备信息结构，以 Pack=1 紧凑布局解析；字符串字段为定长 char[32] / char[64] / char[64] / char[32]。
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct WmDeviceInfo
{
    /// <summary>
    /// Eleven 4-byte fields give 44 bytes before the strings. With the default ANSI char set each
    /// char is one byte, so the strings add 192 bytes and the struct is 236 bytes.
    /// </summary>
    public int  connected;
    public int  online;
    public int  board;
    public int  protoMajor;
    public int  protoMinor;
    public uint fwBuild;
    public int  maxContacts;
    public int  maxHz;
    public int  caps;
    public uint vid;
    public uint pid;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string port;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string maker;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string product;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string fwName;
}

/// <summary>
/// Keep a managed reference to any delegate handed to the engine for as long as it may call back,
/// or the GC can collect it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void WmEventCallback(int evt, int a, int b, IntPtr user);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void WmLogCallback(int level, IntPtr utf8Msg, IntPtr user);
