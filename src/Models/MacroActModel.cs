/*
 * Holds one macro step as edited in the UI and gives each operation a display name and a one-line
 * summary. ToNative and FromNative copy it to and from the engine's WmMacroAct struct, and
 * CreateDefault supplies starting values per operation. Seq, OpNameText and Summary are excluded
 * from JSON, and neither Seq nor WaitMaxMs takes part in the native conversion.
 */
using System.Text.Json.Serialization;

namespace KeyMouseMapper.Models;

/// <summary>
/// 宏动作编辑器用模型。运行时经 <see cref="ToNative"/> 转成引擎的 <see cref="Interop.WmMacroAct"/>。
/// </summary>
public class MacroActModel
{
    /// <summary>
    /// Stored in WmMacroAct.op as a plain int, and cast back without a range check.
    /// </summary>
    public MacroOp Op { get; set; }

    /// <summary>Swipe：0 普通 / 1 来回 / 2 贝塞尔；Stick：方向索引（见 <see cref="StickDirNames"/>）。</summary>
    public int Flag { get; set; }

    /// <summary>点击 / 等待时长(ms)，或滑动总时长(ms)。</summary>
    public int DurMs { get; set; }

    public float X { get; set; }
    public float Y { get; set; }
    public float X2 { get; set; }
    public float Y2 { get; set; }

    /// <summary>强度；Stick 为推杆强度。</summary>
    public float Strength { get; set; }

    /// <summary>随机坐标扰动半径（归一化）。</summary>
    public float Radius { get; set; } = 0f;

    /// <summary>Wait 随机上限(ms)。</summary>
    public int WaitMaxMs { get; set; } = 0;

    /// <summary>Swipe：在起点按住停顿(ms)。</summary>
    public int HoldStartMs { get; set; } = 0;

    /// <summary>Swipe：到达终点后停顿(ms)。</summary>
    public int HoldEndMs { get; set; } = 0;

    /// <summary>
    /// Flag is an index into this array when Op is Stick, so only 0–7 are valid and the order must
    /// not change.
    /// </summary>
    public static readonly string[] StickDirNames = { "上(W)", "左(A)", "下(S)", "右(D)", "左上(WA)", "右上(WD)", "左下(SA)", "右下(SD)" };

    [JsonIgnore] public int Seq { get; set; } // 不落盘

    /// <summary>
    /// Any operation not listed falls through to a generic label.
    /// </summary>
    public static string OpName(MacroOp op) => op switch
    {
        MacroOp.Tap => "单次点击",
        MacroOp.Down => "按下",
        MacroOp.Up => "抬起",
        MacroOp.Wait => "等待",
        MacroOp.Swipe => "滑动",
        MacroOp.Recoil => "压枪（已移除）",
        MacroOp.ResetView => "重置视角",
        MacroOp.ResetStick => "重置摇杆",
        MacroOp.Stick => "控制摇杆",
        _ => "动作",
    };

    [JsonIgnore] public string OpNameText => OpName(Op);

    /// <summary>
    /// Tap with X=0.5, Y=0.5, DurMs=50 and Radius=0.015 gives "在 (0.500, 0.500) 点击，按下 50ms，随机
    /// ±0.015". For Swipe, Flag 2 and 1 name the two special modes, and any other value is shown as
    /// plain.
    /// </summary>
    [JsonIgnore]
    public string Summary => Op switch
    {
        MacroOp.Tap => $"在 ({X:0.000}, {Y:0.000}) 点击，按下 {DurMs}ms" +
                       (Radius > 0 ? $"，随机 ±{Radius:0.000}" : ""),
        MacroOp.Down => $"在 ({X:0.000}, {Y:0.000}) 按下（不抬起）",
        MacroOp.Up => "抬起（与上次按下同一个触点）",
        MacroOp.Wait => $"等待 {DurMs}ms",
        MacroOp.Swipe => $"{(Flag == 2 ? "贝塞尔" : Flag == 1 ? "来回" : "普通")}滑动 ({X:0.000}, {Y:0.000}) → ({X2:0.000}, {Y2:0.000})，{DurMs}ms" +
                         (HoldStartMs > 0 ? $"，起点停 {HoldStartMs}ms" : "") +
                         (HoldEndMs > 0 ? $"，终点停 {HoldEndMs}ms" : "") +
                         (Radius > 0 ? $"，随机起点 ±{Radius:0.000}" : ""),
        MacroOp.Recoil => "旧压枪动作（已移除，引擎忽略）",
        MacroOp.ResetView => "重置视角：抬指 → 回中心",
        MacroOp.ResetStick => "重置摇杆：停止推杆并回中",
        MacroOp.Stick => $"控制摇杆 方向{StickDirName(Flag)} 强度{Strength:0.00}，{DurMs}ms",
        _ => "",
    };

    /// <summary>
    /// Out-of-range indices such as -1 or 8 show "?" instead of throwing.
    /// </summary>
    public static string StickDirName(int d) =>
        d < 0 || d >= StickDirNames.Length ? "?" : StickDirNames[d];

    /// <summary>
    /// Every member is a value type, so the shallow copy is fully independent of the original.
    /// </summary>
    public MacroActModel Clone() => (MacroActModel)MemberwiseClone();

    public Interop.WmMacroAct ToNative() => new()
    {
        op = (int)Op, flag = Flag, durMs = DurMs,
        x = X, y = Y, x2 = X2, y2 = Y2, strength = Strength,
        radius = Radius,
        holdStartMs = HoldStartMs, holdEndMs = HoldEndMs,
    };

    /// <summary>
    /// The struct is taken by readonly reference. WaitMaxMs and Seq keep their defaults of 0.
    /// </summary>
    public static MacroActModel FromNative(in Interop.WmMacroAct a) => new()
    {
        Op = (MacroOp)a.op, Flag = a.flag, DurMs = a.durMs,
        X = a.x, Y = a.y, X2 = a.x2, Y2 = a.y2, Strength = a.strength,
        Radius = a.radius,
        HoldStartMs = a.holdStartMs, HoldEndMs = a.holdEndMs,
    };

    /// <summary>
    /// Up, ResetView, ResetStick and Recoil match no case and come back with every numeric field at
    /// 0.
    /// </summary>
    public static MacroActModel CreateDefault(MacroOp op)
    {
        var a = new MacroActModel { Op = op };
        switch (op)
        {
            case MacroOp.Tap:
                a.X = 0.5f; a.Y = 0.5f; a.DurMs = 50; a.Radius = 0.015f;
                break;
            case MacroOp.Down: a.X = 0.5f; a.Y = 0.5f; break;
            case MacroOp.Wait: a.DurMs = 100; break;
            case MacroOp.Swipe:
                // The default swipe moves from Y=0.6 to Y=0.4 at constant X and takes 200 ms.
                a.X = 0.5f; a.Y = 0.6f; a.X2 = 0.5f; a.Y2 = 0.4f; a.DurMs = 200;
                a.Flag = 2; // 默认贝塞尔
                a.Radius = 0.015f;
                break;
            case MacroOp.Stick:
                a.Flag = 0; a.Strength = 1f; a.DurMs = 500;
                break;
        }
        return a;
    }
}
