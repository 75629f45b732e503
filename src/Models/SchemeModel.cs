/*
 * Holds one mapping scheme: its components, a library of recoil configurations with the id of the
 * active one, coordinate transform flags, mouse and send settings, and background choices.
 * FromJson deserializes, replaces null lists and components, normalizes the recoil library, forces
 * a few component fields and renumbers Index to match list position. NormalizeUniqueSingletons is
 * not part of that path and must be called separately. ToNativeScheme and FromNativeScheme copy
 * scalar settings to and from the engine's WmScheme, with PointerSpeed carried as thousandths in
 * reserved[0]. CarryOverMacroActs matches components across two lists by Index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using KeyMouseMapper.Interop;

namespace KeyMouseMapper.Models;

/// <summary>
/// 方案模型：一套按键组件 + 鼠标参数 + 参考分辨率。
/// </summary>
public class SchemeModel
{
    public string Name { get; set; } = "默认方案";
    public List<ComponentModel> Components { get; set; } = new();

    /// <summary>压枪配置库。</summary>
    public List<DynRecoilConfig> DynRecoils { get; set; } = new();

    /// <summary>
    /// 「当前启用配置」的 Id；空串 = 未启用。
    /// </summary>
    public string DynRecoilActiveId { get; set; } = "";

    /// <summary>是否锁定参考系。</summary>
    public bool RefLocked { get; set; }

    /// <summary>
    /// 坐标参考系：<c>"Tablet"</c> 为数位板，其余（含 null）按主屏处理。
    /// </summary>
    public string CoordinateSpace { get; set; }

    /// <summary><see cref="CoordinateSpace"/> 为 Tablet（不区分大小写）。</summary>
    [JsonIgnore]
    public bool IsTabletSpace =>
        string.Equals(CoordinateSpace, "Tablet", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The capture settings are persisted through JSON only; neither native conversion reads or
    /// writes them.
    /// </summary>
    public bool CaptureParamEnabled { get; set; } = false;

    public int CaptureActiveLeft { get; set; } = 0;

    public int CaptureActiveRight { get; set; }

    /// <summary>方案坐标旋转。</summary>
    public int Rotation { get; set; } = 0;

    /// <summary>X/Y 轴对换。</summary>
    public bool SwapXY { get; set; } = false;

    /// <summary>注入点水平反转。</summary>
    public bool InvertX { get; set; } = false;

    /// <summary>注入点垂直反转。</summary>
    public bool InvertY { get; set; } = false;

    /// <summary>鼠标事件注入模式。</summary>
    public MouseMode MouseMode { get; set; }

    /// <summary>写入引擎方案的 LED 开关。</summary>
    public bool LedEnable { get; set; }

    /// <summary>发送频率 Hz。</summary>
    public int SendHz { get; set; } = 1000;

    /// <summary>全局鼠标倍率。</summary>
    public float GlobalMouseScale { get; set; } = 1.0f;

    /// <summary>
    /// Bounds used by SanitizePointerSpeed. For example, 1.5 is stored in the engine as 1500.
    /// </summary>
    public const float PointerSpeedMin = 0.1f;
    public const float PointerSpeedMax = 5f;

    /// <summary>
    /// 鼠标速度档（0.1~5），经 <see cref="SanitizePointerSpeed"/> 钳制，以 ×1000 写入引擎 reserved[0]。
    /// </summary>
    public float PointerSpeed { get; set; } = 1.0f;

    /// <summary>非数 / 无穷 → 1；其余钳到 [<see cref="PointerSpeedMin"/>, <see cref="PointerSpeedMax"/>]。</summary>
    public static float SanitizePointerSpeed(float v)
    {
        // NaN must be caught before Math.Clamp, which would return NaN unchanged. Infinities map
        // to 1 rather than to a bound.
        if (float.IsNaN(v) || float.IsInfinity(v)) return 1f;
        return Math.Clamp(v, PointerSpeedMin, PointerSpeedMax);
    }

    /// <summary>最大触点数。</summary>
    public int MaxContacts { get; set; } = 10;

    /// <summary>触点叠加层开关（JSON 键 <c>OverlayContacts</c>）。</summary>
    [JsonPropertyName("OverlayContacts")]
    public bool OverlayEnabled { get; set; } = true;

    /// <summary>指针切换键 VK。</summary>
    public int PointerToggleVk { get; set; } = 4;

    /// <summary>热键切换 VK。</summary>
    public int HotkeyToggleVk { get; set; } = 123;

    public int CaptureFrameW { get; set; } = 1920;

    public int CaptureFrameH { get; set; } = 1080;

    /// <summary>背景图片。</summary>
    public string BackgroundImage { get; set; } = "";

    /// <summary>参考分辨率宽。</summary>
    public float RefWidth { get; set; } = 1280;

    /// <summary>参考分辨率高。</summary>
    public float RefHeight { get; set; } = 720;

    /// <summary>背景类型，缺省 <c>image</c>。</summary>
    public string BackgroundKind { get; set; } = "image";

    /// <summary>背景视频 id。</summary>
    public string BackgroundVideoId { get; set; } = "";

    /// <summary>
    /// Shared by ToJson and FromJson, so JsonIgnore and the OverlayContacts key apply in both
    /// directions. Property names stay case-sensitive by default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        IncludeFields = false,
    };

    /// <summary>
    /// 压枪配置归一：去掉空项、修正重复/缺失的 Id、清掉指向不存在配置的启用 Id。
    /// 返回修正说明；无修正时返回 null。
    /// </summary>
    public string NormalizeDynRecoil()
    {
        var logs = new List<string>();
        // A null list is replaced and the method returns at once, leaving DynRecoilActiveId as it
        // was.
        if (DynRecoils is null)
        {
            DynRecoils = new List<DynRecoilConfig>();
            return null;
        }

        DynRecoilActiveId ??= "";

        // 去掉空项
        var rm = DynRecoils.RemoveAll(c => c is null);
        // RemoveAll returns how many null entries it dropped, and only a non-zero count is logged.
        if (rm > 0) logs.Add($"忽略 {rm} 个空压枪配置");

        // 重复 / 缺失 Id 重新生成
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int fixedId = 0;
        foreach (var c in DynRecoils)
        {
            // The first holder of an Id keeps it; later duplicates and blank ids get new ones. For
            // example, ids [a, a, ""] keep the first a, renew the other two, and fixedId becomes
            // 2.
            if (string.IsNullOrWhiteSpace(c.Id) || !seen.Add(c.Id))
            {
                // The "N" format gives 32 hex digits with no hyphens.
                c.Id = Guid.NewGuid().ToString("N");
                // The new id is recorded too, so a later entry carrying the same value is treated
                // as a duplicate.
                seen.Add(c.Id);
                fixedId++;
            }
        }
        if (fixedId > 0) logs.Add($"修正 {fixedId} 条重复/缺失的压枪配置 Id");

        // 启用指向已不存在的配置 → 回退"未启用"
        if (!string.IsNullOrEmpty(DynRecoilActiveId) &&
            !DynRecoils.Any(c => c.Id == DynRecoilActiveId))
        {
            // Runs after renumbering, so an active id shared by duplicates still points at the
            // first entry, which kept it.
            DynRecoilActiveId = "";
            logs.Add("原启用配置已不存在 → 回到「未启用」");
        }

        return logs.Count > 0 ? string.Join("；", logs) : null;
    }

    /// <summary>
    /// 开火键 / 瞄准键各只保留一个启用项（Index 最小者），多余的禁用。
    /// 返回说明；无改动时返回 null。
    /// </summary>
    public string NormalizeUniqueSingletons()
    {
        // A null or empty component list returns null without logging.
        if (Components is null || Components.Count == 0) return null;

        var logs = new List<string>();
        foreach (var type in new[] { ComponentType.Fire, ComponentType.Aim })
        {
            // OrderBy is stable, so components with equal Index keep their list order when
            // choosing which one to keep.
            var enabled = Components
                .Where(c => c is not null && c.Type == type && c.Enabled)
                .OrderBy(c => c.Index)
                .ToList();
            if (enabled.Count <= 1) continue;

            for (int i = 1; i < enabled.Count; i++)
                enabled[i].Enabled = false;
            // For example, enabled Fire components at Index 2, 5 and 7 leave only Index 2 enabled,
            // and the message reports 3 found and 2 disabled.
            logs.Add($"发现 {enabled.Count} 个{(type == ComponentType.Fire ? "开火键" : "瞄准键")}，" +
                     $"已禁用多余 {enabled.Count - 1} 项（保留「{enabled[0].Name}」）");
        }

        return logs.Count > 0 ? string.Join("；", logs) : null;
    }

    /// <summary>按 <see cref="DynRecoilActiveId"/> 解析当前启用项；"" / 悬空 → null（= 未启用）。</summary>
    public DynRecoilConfig ActiveDynConfig =>
        string.IsNullOrEmpty(DynRecoilActiveId)
            ? null
            : DynRecoils?.FirstOrDefault(c => c is not null && c.Id == DynRecoilActiveId);

    /// <summary>压枪配置状态摘要（排障用）。</summary>
    public string DynStateDigest() =>
        "配置数=" + (DynRecoils?.Count ?? 0) +
        " ActiveId=" + (string.IsNullOrEmpty(DynRecoilActiveId) ? "(空=未启用)" : DynRecoilActiveId) +
        " ActiveName=" + (!string.IsNullOrEmpty(DynRecoilActiveId)
            ? (ActiveDynConfig?.Name ?? "(悬空)")
            : "(未启用)");

    /// <summary>
    /// Writes indented JSON; IsTabletSpace and the other JsonIgnore members are left out.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

    /// <summary>写入引擎方案结构；<paramref name="itemsPtr"/> 指向已转换的组件数组。</summary>
    public void ToNativeScheme(ref WmScheme s, nint itemsPtr)
    {
        // count and capacity are both Components.Count, so itemsPtr must hold at least that many
        // converted items in the same order.
        s.items = itemsPtr;
        s.count = Components.Count;
        s.capacity = Components.Count;
        s.refWidth = RefWidth;
        s.refHeight = RefHeight;
        s.rotation = Rotation;
        s.swapXY = SwapXY ? 1 : 0;
        s.invertX = InvertX ? 1 : 0;
        s.invertY = InvertY ? 1 : 0;
        s.sendHz = SendHz;
        s.mouseMode = (int)MouseMode;
        s.globalMouseScale = GlobalMouseScale;
        s.pointerToggleVk = PointerToggleVk;
        s.hotkeyToggleVk = HotkeyToggleVk;
        s.overlayEnabled = OverlayEnabled ? 1 : 0;
        s.maxContacts = MaxContacts;
        s.ledEnable = LedEnable ? 1 : 0;
        // A fresh six-element array is created each time; every slot other than slot 0 is written
        // as 0.
        s.reserved = new int[6];
        // PointerSpeed 1.25 becomes 1250; 0 is first raised to 0.1 and becomes 100; NaN becomes
        // 1000.
        s.reserved[0] = (int)Math.Round(SanitizePointerSpeed(PointerSpeed) * 1000f);
    }

    /// <summary>从引擎方案结构读回；<paramref name="comps"/> 非空时替换组件列表。</summary>
    public void FromNativeScheme(in WmScheme s, List<ComponentModel> comps)
    {
        // Name, the recoil library, the background and the capture fields are left unchanged here.
        RefWidth = s.refWidth;
        RefHeight = s.refHeight;
        Rotation = s.rotation;
        SwapXY = s.swapXY != 0;
        InvertX = s.invertX != 0;
        InvertY = s.invertY != 0;
        SendHz = s.sendHz;
        MouseMode = (MouseMode)s.mouseMode;
        GlobalMouseScale = s.globalMouseScale;
        PointerToggleVk = s.pointerToggleVk;
        HotkeyToggleVk = s.hotkeyToggleVk;
        OverlayEnabled = s.overlayEnabled != 0;
        MaxContacts = s.maxContacts;
        LedEnable = s.ledEnable != 0;
        // A missing, zero or negative reserved[0] reads back as 1. For example, 2500 gives 2.5,
        // and 9000 is clamped to 5.
        PointerSpeed = s.reserved is not null && s.reserved.Length > 0 && s.reserved[0] > 0
            ? SanitizePointerSpeed(s.reserved[0] / 1000f)
            : 1f;
        // A null comps keeps the current component list.
        if (comps is not null) Components = comps;
    }

    public static SchemeModel FromJson(string json)
    {
        // JSON that is the literal null deserializes to null and becomes InvalidDataException;
        // malformed JSON throws from Deserialize itself.
        var m = JsonSerializer.Deserialize<SchemeModel>(json, JsonOpts)
            ?? throw new System.IO.InvalidDataException("方案 JSON 无效");
        if (m.Components is null) m.Components = new List<ComponentModel>();
        // The correction message is discarded here.
        m.NormalizeDynRecoil();
        for (int i = 0; i < m.Components.Count; i++)
        {
            var c = m.Components[i];
            // Null entries become default components, so later steps can assume every slot is
            // non-null.
            if (c is null)
                m.Components[i] = c = new ComponentModel();

            if (c.MacroActs is null) c.MacroActs = new List<MacroActModel>();

            // 视角组件形状固定为 0。
            if (c.Type == ComponentType.View)
                c.Shape = 0;

            // 轮盘点模式一律归 0。
            c.WheelPointMode = 0;

            // 摇杆锁中心。
            if (c.Type == ComponentType.Joystick)
                c.WheelMode = 1;
        }
        // Runs after the null entries are replaced, so every Index equals its list position.
        m.NormalizeIndexes();
        return m;
    }

    /// <summary>Index 按列表位置重排。</summary>
    public void NormalizeIndexes()
    {
        // Null entries are skipped but still use up a position: [A, null, B] gives A Index 0 and B
        // Index 2.
        for (int i = 0; i < Components.Count; i++)
            if (Components[i] is not null)
                Components[i].Index = i;
    }

    /// <summary>
    /// 把 <paramref name="from"/> 中宏组件的动作组按 Index 带给 <paramref name="to"/> 中
    /// 同 Index、动作组为空的宏组件；已有动作的不动。
    /// </summary>
    public static void CarryOverMacroActs(List<ComponentModel> from, List<ComponentModel> to)
    {
        if (from is null || to is null) return;

        // If several source macros share an Index, the first one in the list is used.
        var table = new Dictionary<int, ComponentModel>();
        foreach (var c in from)
        {
            if (c is not null && c.Type == ComponentType.Macro && !table.ContainsKey(c.Index))
                table[c.Index] = c;
        }
        if (table.Count == 0) return;

        foreach (var c in to)
        {
            if (c is null || c.Type != ComponentType.Macro) continue;
            // A target that already has actions keeps them, even when a source with the same Index
            // exists.
            if (c.MacroActs is not null && c.MacroActs.Count > 0) continue;
            if (table.TryGetValue(c.Index, out var src) && src.MacroActs is not null)
                c.MacroActs = src.MacroActs;
        }
    }
}
