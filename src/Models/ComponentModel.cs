/*
 * Holds one mapping component as a plain settable object. It is stored as JSON and converted field
 * by field to and from the fixed-size WmComponent the engine uses. ToNative copies the scalar
 * fields, pads the wheel points to 32 floats and packs the name into a 64-byte NUL-terminated
 * UTF-8 buffer; FromNative reverses these steps. MacroActs and DynTargetId have no native
 * counterpart, so a model built by FromNative has them empty and callers must carry them over.
 */
using System.Text;
using KeyMouseMapper.Interop;

namespace KeyMouseMapper.Models;

/// <summary>
/// 方案里的一个按键组件。JSON 键即属性名；与引擎之间经 <see cref="ToNative"/> / <see cref="FromNative"/>
/// 逐字段换成 <see cref="WmComponent"/>。MacroActs 与 DynTargetId 只存在 JSON 里（宏动作经 EngineService.SetMacro 下发）。
/// </summary>
public class ComponentModel
{
    /// <summary>
    /// Also the macro slot: EngineService.SetMacro passes it as the index argument of Wm_Macro_Set.
    /// </summary>
    public int Index { get; set; }
    public ComponentType Type { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;

    /// <summary>中心点与尺寸，均按参考分辨率归一化（0~1）。</summary>
    public float X { get; set; }
    public float Y { get; set; }
    public float W { get; set; }
    public float H { get; set; }

    public int Shape { get; set; }
    public int KeyVk { get; set; }
    /// <summary>第二键：摇杆的疾跑键 / 宏的终止键。</summary>
    public int KeyVk2 { get; set; }
    /// <summary>
    /// Sent in WmComponent, and for macro components also as the triggerMode argument of
    /// Wm_Macro_Set.
    /// </summary>
    public TriggerMode TriggerMode { get; set; }
    public int Param1 { get; set; }
    /// <summary>宏：循环次数（负数 = 无限）。</summary>
    public int Param2 { get; set; }
    public float Sensitivity { get; set; }
    public float Option1 { get; set; }
    public float Option2 { get; set; }
    public int Mode { get; set; }

    public int WheelMode { get; set; }
    public int WheelSteps { get; set; }
    public float WheelSpeed { get; set; }
    public float WheelJitter { get; set; }
    public int WheelJitterMs { get; set; }
    public float WheelJitterRange { get; set; }
    public float WheelCurve { get; set; }
    public float WheelArc { get; set; }
    public float WheelSmooth { get; set; }
    public float WheelRebound { get; set; }
    public float WheelReboundSpeed { get; set; }
    public float WheelReboundRange { get; set; }
    public int WheelReboundCount { get; set; }
    public float WheelStartRange { get; set; }
    public float WheelAngleOffset { get; set; }
    public float WheelTargetRange { get; set; }
    public int WheelPointMode { get; set; }
    public float WheelRadius { get; set; }
    public float WheelBoostRadius { get; set; }
    /// <summary>
    /// Always 32 slots on the native side. ToNative cuts longer arrays and zero-fills shorter or
    /// null ones.
    /// </summary>
    public float[] WheelPoints { get; set; } = new float[32];
    public int TouchRandomMode { get; set; }
    public float TouchRandomRadius { get; set; }
    public int TouchRandomDelay { get; set; }
    public int WheelBoostEnable { get; set; }
    public int WheelBoostMode { get; set; }

    /// <summary>宏动作序列（仅 JSON）。</summary>
    public List<MacroActModel> MacroActs { get; set; } = new();

    /// <summary>单点切压枪目标：压枪配置 Id，<c>"#none"</c> = 不压枪；null = 未设（仅 JSON）。</summary>
    public string? DynTargetId { get; set; }

    public WmComponent ToNative()
    {
        // A fresh array, so the struct never shares the model's array. For example, a 10-float
        // WheelPoints gives its 10 values followed by 22 zeros.
        var points = new float[32];
        if (WheelPoints != null) Array.Copy(WheelPoints, points, Math.Min(32, WheelPoints.Length));
        // 名字按 UTF-8 截到 63 字节（不切开多字节字符），末尾留 NUL。
        var name = new byte[64];
        // The 64-byte buffer starts zeroed and at most 63 bytes are copied, so slot 63 always
        // stays NUL.
        var bytes = Encoding.UTF8.GetBytes(Name ?? "");
        // The loop below steps back while the byte at the cut is a UTF-8 continuation byte.
        // Example: "a" plus 22 three-byte characters is 67 bytes. n starts at 63; bytes 63 and 62
        // are continuation bytes and byte 61 starts a character, so 61 bytes ("a" plus 20
        // characters) are kept. If the whole name fits, n equals bytes.Length and nothing is cut.
        int n = Math.Min(63, bytes.Length);
        while (n > 0 && n < bytes.Length && (bytes[n] & 0xC0) == 0x80) n--;
        Array.Copy(bytes, name, n);
        // Enabled becomes 1 or 0 and the enums become their underlying ints. A field added to
        // WmComponent must be mapped here and in FromNative, or it travels as zero.
        return new WmComponent
        {
            index = Index, type = (int)Type,
            x = X, y = Y, w = W, h = H,
            shape = Shape,
            keyVk = KeyVk, keyVk2 = KeyVk2, triggerMode = (int)TriggerMode, param1 = Param1, param2 = Param2,
            sensitivity = Sensitivity, option1 = Option1, option2 = Option2,
            enabled = Enabled ? 1 : 0,
            mode = Mode,
            wheelMode = WheelMode, wheelSteps = WheelSteps,
            wheelSpeed = WheelSpeed, wheelJitter = WheelJitter,
            wheelJitterMs = WheelJitterMs,
            wheelJitterRange = WheelJitterRange, wheelCurve = WheelCurve, wheelArc = WheelArc, wheelSmooth = WheelSmooth,
            wheelRebound = WheelRebound, wheelReboundSpeed = WheelReboundSpeed, wheelReboundRange = WheelReboundRange,
            wheelReboundCount = WheelReboundCount,
            wheelStartRange = WheelStartRange, wheelAngleOffset = WheelAngleOffset, wheelTargetRange = WheelTargetRange,
            wheelPointMode = WheelPointMode,
            wheelRadius = WheelRadius, wheelBoostRadius = WheelBoostRadius,
            wheelPoints = points,
            touchRandomMode = TouchRandomMode, touchRandomRadius = TouchRandomRadius, touchRandomDelay = TouchRandomDelay,
            wheelBoostEnable = WheelBoostEnable, wheelBoostMode = WheelBoostMode,
            name = name,
        };
    }

    /// <summary>
    /// The in modifier passes the large struct by read-only reference instead of copying it.
    /// </summary>
    public static ComponentModel FromNative(in WmComponent c)
    {
        var points = new float[32];
        // A default WmComponent has null arrays, so both arrays are null-checked. The result
        // always has exactly 32 points.
        if (c.wheelPoints != null) Array.Copy(c.wheelPoints, points, Math.Min(32, c.wheelPoints.Length));
        string name = "";
        if (c.name != null)
        {
            // The name ends at the first NUL; with no NUL, all bytes are decoded. Invalid UTF-8
            // sequences decode to replacement characters.
            int n = Array.IndexOf(c.name, (byte)0);
            name = Encoding.UTF8.GetString(c.name, 0, n < 0 ? c.name.Length : n);
        }
        // Enabled is true for any non-zero value. The enum casts do no range check, so an unknown
        // type number comes back as an unnamed ComponentType value.
        return new ComponentModel
        {
            Index = c.index, Type = (ComponentType)c.type,
            X = c.x, Y = c.y, W = c.w, H = c.h,
            Shape = c.shape,
            KeyVk = c.keyVk, KeyVk2 = c.keyVk2, TriggerMode = (TriggerMode)c.triggerMode, Param1 = c.param1, Param2 = c.param2,
            Sensitivity = c.sensitivity, Option1 = c.option1, Option2 = c.option2,
            Enabled = c.enabled != 0,
            Mode = c.mode,
            WheelMode = c.wheelMode, WheelSteps = c.wheelSteps,
            WheelSpeed = c.wheelSpeed, WheelJitter = c.wheelJitter,
            WheelJitterMs = c.wheelJitterMs,
            WheelJitterRange = c.wheelJitterRange, WheelCurve = c.wheelCurve, WheelArc = c.wheelArc, WheelSmooth = c.wheelSmooth,
            WheelRebound = c.wheelRebound, WheelReboundSpeed = c.wheelReboundSpeed, WheelReboundRange = c.wheelReboundRange,
            WheelReboundCount = c.wheelReboundCount,
            WheelStartRange = c.wheelStartRange, WheelAngleOffset = c.wheelAngleOffset, WheelTargetRange = c.wheelTargetRange,
            WheelPointMode = c.wheelPointMode,
            WheelRadius = c.wheelRadius, WheelBoostRadius = c.wheelBoostRadius,
            WheelPoints = points,
            TouchRandomMode = c.touchRandomMode, TouchRandomRadius = c.touchRandomRadius, TouchRandomDelay = c.touchRandomDelay,
            WheelBoostEnable = c.wheelBoostEnable, WheelBoostMode = c.wheelBoostMode,
            Name = name,
        };
    }
}
