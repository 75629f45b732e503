using System;
using System.ComponentModel;
using KeyMouseMapper.Models;

namespace KeyMouseMapper.Views;

/// <summary>单行配置：★ 名称 · 摘要。</summary>
public class DynConfigRow
{
    public DynRecoilConfig? Config { get; }
    public string Display { get; }
    public string Name { get; }
    /// <summary>
    /// Tolerates a null config. The name falls back to a placeholder and the summary to empty text.
    /// </summary>
    public DynConfigRow(DynRecoilConfig c, bool active)
    {
        Config = c;
        Name = c?.Name ?? "(未命名)";
        // Three spaces stand in for the star so inactive names line up.
        Display = (active ? "★ " : "   ") + Name + "　·　" + c?.Summary;
    }
}

/// <summary>弹药库中的一行子弹——可编辑 dx/dy，编辑即时写回模型。</summary>
public class ShotRow : INotifyPropertyChanged
{
    private readonly Action? _changed;
    private int _timeMs;
    public int No { get; private set; }
    public DynRecoilShot Shot { get; }

    /// <summary>该子弹对应的发射时间（ms）——可编辑。</summary>
    public int TimeMs
    {
        get => _timeMs;
        set { if (_timeMs == value) return; _timeMs = value; Raise(nameof(TimeMs)); Raise(nameof(Header)); }
    }

    public string Header => $"第 {No} 发 · {_timeMs}ms";

    public string DxText => $"dx {Shot.Dx:0.0000}";
    public string DyText => $"dy {Shot.Dy:0.0000}";

    /// <summary>
    /// changed is invoked after each dx/dy edit so the owner can redraw. It may be null.
    /// </summary>
    public ShotRow(int no, DynRecoilShot s, Action? changed) { No = no; Shot = s; _changed = changed; }
    /// <summary>
    /// Called after rows are inserted or removed so the header number follows the position.
    /// </summary>
    public void Renumber(int no) { No = no; Raise(nameof(No)); Raise(nameof(Header)); }
    private void Raise(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    /// <summary>
    /// Writes straight into the shared Shot, then notifies both the value and its text.
    /// </summary>
    public float Dx
    {
        get => Shot.Dx;
        set { if (Math.Abs(Shot.Dx - value) < 1e-9) return; Shot.Dx = value; Raise(nameof(Dx)); Raise(nameof(DxText)); _changed?.Invoke(); }
    }
    public float Dy
    {
        get => Shot.Dy;
        set { if (Math.Abs(Shot.Dy - value) < 1e-9) return; Shot.Dy = value; Raise(nameof(Dy)); Raise(nameof(DyText)); _changed?.Invoke(); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Re-notifies bindings after Shot was changed from elsewhere.
    /// </summary>
    public void SyncFromModel() { Raise(nameof(Dx)); Raise(nameof(Dy)); Raise(nameof(DxText)); Raise(nameof(DyText)); }
}
