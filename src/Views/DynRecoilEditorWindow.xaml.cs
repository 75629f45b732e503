using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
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

/// <summary>
/// 动态压枪配置窗口：维护方案的压枪配置库（新建 / 删除 / 导出），编辑一条配置的射速、参考灵敏度、强度、
/// 逐发弹道与力度时间轴，并画出累计轨迹。「★ 设为当前」写 DynRecoilActiveId，「保存并下发」交给调用方保存方案并下发引擎。
/// </summary>
public partial class DynRecoilEditorWindow : Window
{
    private readonly SchemeModel _scheme;
    private readonly Func<(bool Saved, bool Pushed)> _saveAndPush;
    private DynRecoilConfig? _cfg;
    private bool _suppress;

    public DynRecoilEditorWindow(SchemeModel scheme, Func<(bool Saved, bool Pushed)> saveAndPush)
    {
        InitializeComponent();
        _scheme = scheme;
        _saveAndPush = saveAndPush;
        _scheme.NormalizeDynRecoil();
        Chart.SelectionChanged += i => { if (i >= 0 && i < ShotList.Items.Count) ShotList.SelectedIndex = i; };
        Loaded += (_, _) => { RefreshConfigs(_scheme.ActiveDynConfig ?? _scheme.DynRecoils.FirstOrDefault()); Chart.FitAll(); };
        Title = "动态压枪配置 · " + scheme.Name;
    }

    private void RefreshConfigs(DynRecoilConfig? select)
    {
        _suppress = true;
        var rows = _scheme.DynRecoils.Select(c => new DynConfigRow(c, c.Id == _scheme.DynRecoilActiveId)).ToList();
        ConfigList.ItemsSource = rows;
        ConfigList.SelectedItem = rows.FirstOrDefault(r => ReferenceEquals(r.Config, select));
        _suppress = false;
        Show(select != null && _scheme.DynRecoils.Contains(select) ? select : null);
    }

    private void Show(DynRecoilConfig? c)
    {
        _cfg = c;
        EditPanel.IsEnabled = c != null;
        _suppress = true;
        TxtName.Text = c?.Name ?? "";
        TxtRpm.Text = c?.Rpm.ToString() ?? "";
        TxtRefSens.Text = c?.RefSensitivity.ToString("0.###") ?? "";
        TxtIntensity.Text = c?.Intensity.ToString("0.###") ?? "";
        KeyGrid.ItemsSource = c?.IntensityKeys;
        _suppress = false;
        RefreshShots();
        SetStatus(c == null ? "左边选一条配置，或点「新建」。" : c.Summary);
    }

    private void RefreshShots()
    {
        var c = _cfg;
        var rows = new List<ShotRow>();
        var series = new List<DynSeriesPoint>();
        if (c != null)
        {
            double interval = 60000.0 / Math.Max(1, c.Rpm);
            float rx = 0, ry = 0;
            for (int i = 0; i < c.Shots.Count; i++)
            {
                var shot = c.Shots[i] ??= new DynRecoilShot();
                int t = (int)Math.Round((i + 1) * interval);
                rows.Add(new ShotRow(i + 1, shot, Changed) { TimeMs = t });
                rx += shot.Dx;
                ry += shot.Dy;
                series.Add(new DynSeriesPoint { Rx = rx, Ry = ry, Intensity = IntensityAt(c, t) });
            }
        }
        ShotList.ItemsSource = rows;
        Chart.Rpm = c?.Rpm ?? 600;
        Chart.Series = series;
    }

    /// <summary>编辑之后（在绑定写回完成后）重建列表、摘要与图，保持选中的那一发。</summary>
    private void Changed() => Dispatcher.BeginInvoke(new Action(() =>
    {
        int sel = ShotList.SelectedIndex;
        RefreshConfigs(_cfg);
        ShotList.SelectedIndex = sel;
    }), DispatcherPriority.Background);

    /// <summary>开火后 t 毫秒时的力度：时间轴按时间线性插值（两端取端点值），没有时间轴时用整体强度。</summary>
    private static float IntensityAt(DynRecoilConfig c, int t)
    {
        var keys = c.IntensityKeys?.Where(k => k != null).OrderBy(k => k.TimeMs).ToList();
        if (keys == null || keys.Count == 0) return c.Intensity;
        if (t <= keys[0].TimeMs) return keys[0].Value;
        for (int i = 1; i < keys.Count; i++)
        {
            if (t > keys[i].TimeMs) continue;
            var a = keys[i - 1];
            var b = keys[i];
            float f = b.TimeMs == a.TimeMs ? 1f : (t - a.TimeMs) / (float)(b.TimeMs - a.TimeMs);
            return a.Value + (b.Value - a.Value) * f;
        }
        return keys[^1].Value;
    }

    private void ConfigList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        Show((ConfigList.SelectedItem as DynConfigRow)?.Config);
        Chart.FitAll();
    }

    private void Field_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_suppress || _cfg == null) return;
        var inv = CultureInfo.InvariantCulture;
        var name = TxtName.Text.Trim();
        if (name.Length > 0) _cfg.Name = name;
        if (int.TryParse(TxtRpm.Text.Trim(), out int rpm) && rpm > 0) _cfg.Rpm = rpm;
        if (float.TryParse(TxtRefSens.Text.Trim(), NumberStyles.Float, inv, out float sens) && sens > 0) _cfg.RefSensitivity = sens;
        if (float.TryParse(TxtIntensity.Text.Trim(), NumberStyles.Float, inv, out float inten) && inten >= 0) _cfg.Intensity = inten;
        Changed();
    }

    private void KeyGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) => Changed();

    private void ShotList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => Chart.SetSelected(ShotList.SelectedIndex, raise: false);

    private void BtnAddShot_Click(object sender, RoutedEventArgs e)
    {
        if (_cfg == null) return;
        _cfg.Shots.Add(new DynRecoilShot());
        RefreshShots();
        ShotList.SelectedIndex = _cfg.Shots.Count - 1;
        Chart.FitAll();
    }

    private void BtnDelShot_Click(object sender, RoutedEventArgs e)
    {
        if (_cfg == null || ShotList.SelectedIndex < 0) return;
        _cfg.Shots.RemoveAt(ShotList.SelectedIndex);
        Changed();
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        var c = new DynRecoilConfig { Name = "压枪配置 " + (_scheme.DynRecoils.Count + 1) };
        _scheme.DynRecoils.Add(c);
        RefreshConfigs(c);
        SetStatus("已新建「" + c.Name + "」：填射速、参考灵敏度、强度，一发一发填弹道；调好后点「★ 设为当前」，再点「保存并下发」。");
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_cfg == null) return;
        if (UiBox.Show(this, "删除压枪配置「" + _cfg.Name + "」？", "删除", MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _scheme.DynRecoils.Remove(_cfg);
        // 指向它的启用项回退为「未启用」。
        _scheme.NormalizeDynRecoil();
        RefreshConfigs(_scheme.DynRecoils.FirstOrDefault());
    }

    private void BtnSetActive_Click(object sender, RoutedEventArgs e)
    {
        if (_cfg == null) return;
        _scheme.DynRecoilActiveId = _cfg.Id;
        RefreshConfigs(_cfg);
        SetStatus("「" + _cfg.Name + "」已设为当前；还要点「保存并下发」才生效。");
    }

    private void BtnSavePush_Click(object sender, RoutedEventArgs e)
    {
        Field_LostFocus(sender, e);
        var (saved, pushed) = _saveAndPush();
        string result = !saved ? "保存失败（未登录或会话失效时无法落盘）"
            : (pushed ? "已保存并下发：" : "已保存，但下发引擎失败（引擎未加载或拒收）：") + _scheme.DynStateDigest();
        // 排在编辑后的刷新之后，结果行不被配置摘要盖掉。
        Dispatcher.BeginInvoke(() => SetStatus(result), DispatcherPriority.Background);
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        if (_cfg == null) return;
        var dlg = new SaveFileDialog { Filter = "压枪配置 (*.json)|*.json", FileName = _cfg.Name + ".json" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(_cfg,
                new JsonSerializerOptions { WriteIndented = true }));
            SetStatus("已导出到 " + dlg.FileName);
        }
        catch (Exception ex) { SetStatus("导出失败：" + ex.Message); }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void SetStatus(string text) => TxtStatus.Text = text;
}
