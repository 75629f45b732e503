/*
 * Plain JSON data classes for named recoil-compensation profiles. They hold per-shot offsets, an
 * optional intensity timeline and a summary string that is only for display and is never
 * serialized.
 */
using System.Text.Json.Serialization;

namespace KeyMouseMapper.Models;

/// <summary>一条命名的压枪弹道（方案的压枪配置库里的一项；启用项见 SchemeModel.DynRecoilActiveId）。</summary>
public class DynRecoilConfig
{
    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit id; deserialization overwrites it when the JSON
    /// carries one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "新压枪配置";
    /// <summary>射速（发/分钟）。</summary>
    public int Rpm { get; set; } = 600;
    /// <summary>录弹道时的参考灵敏度。</summary>
    public float RefSensitivity { get; set; } = 1f;
    /// <summary>整体强度倍率。</summary>
    public float Intensity { get; set; } = 1f;
    /// <summary>逐发归一化位移。</summary>
    public List<DynRecoilShot> Shots { get; set; } = new();
    /// <summary>力度时间轴；为空时整段用 <see cref="Intensity"/>。</summary>
    public List<DynIntensityKey> IntensityKeys { get; set; } = new();

    /// <summary>
    /// Example: Rpm 600, 30 shots, Intensity 1 and 4 keys give "600 RPM · 30 发 · 强度 1.0 · 时间轴 4 帧".
    /// The "0.0#" format prints 1.25 as "1.25" and 1 as "1.0". Null Shots count as 0, and null or
    /// empty IntensityKeys add nothing.
    /// </summary>
    [JsonIgnore]
    public string Summary => $"{Rpm} RPM · {Shots?.Count ?? 0} 发 · 强度 {Intensity:0.0#}"
                             + (IntensityKeys is { Count: > 0 } ? $" · 时间轴 {IntensityKeys.Count} 帧" : "");
}

/// <summary>一发子弹的归一化位移。</summary>
public class DynRecoilShot
{
    public float Dx { get; set; }
    public float Dy { get; set; }
}

/// <summary>力度时间轴上的一个点：开火后 TimeMs 毫秒时的力度。</summary>
public class DynIntensityKey
{
    public int TimeMs { get; set; }
    public float Value { get; set; } = 1f;
}

/// <summary>时间序列图上的一发：累计位移与当时的力度。</summary>
public class DynSeriesPoint
{
    public float Rx { get; set; }
    public float Ry { get; set; }
    public float Intensity { get; set; }
}
