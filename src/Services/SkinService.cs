using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KeyMouseMapper.Services;

/// <summary>
/// 皮肤：按皮肤 id 整体替换 Application 的 Brush* 资源，给接入的窗口铺背景（皮肤渐变，或启用 UI 图片时的背景图），
/// 给皮肤按钮描出当前选中项。所选 id、图片开关与背景图记在 %AppData%\可玩映射\skin.json。
/// </summary>
public sealed class SkinService
{
    private sealed record Palette(string Primary, string PrimaryDim, string Card, string InputBg, string Border, string BgTop, string BgBottom);

    private static readonly Dictionary<string, Palette> Palettes = new()
    {
        ["midnight"] = new("#2F81F7", "#1D3557", "#1B1E24", "#22262E", "#2E3440", "#1B1E24", "#15171C"),
        ["indigo"] = new("#6366F1", "#2E2F6B", "#1C1C2B", "#252538", "#34344F", "#23224A", "#141421"),
        ["emerald"] = new("#10B981", "#12463A", "#18211F", "#1F2B28", "#2C3D38", "#143A30", "#111816"),
        ["amber"] = new("#F59E0B", "#5A3C0C", "#221E17", "#2C271E", "#3E3628", "#3A2A10", "#17140F"),
    };
    private const string DefaultId = "midnight";

    private sealed class Data
    {
        public string Id { get; set; } = DefaultId;
        public bool Texture { get; set; }
        public string Background { get; set; } = "";
    }

    private static readonly Lazy<SkinService> _current = new(() => new SkinService());
    public static SkinService Current => _current.Value;

    private readonly Data _data;
    private readonly List<WeakReference<Window>> _windows = new();
    private readonly List<WeakReference<Button>> _chips = new();
    private readonly List<WeakReference<CheckBox>> _textureChecks = new();

    private static string FilePath => Path.Combine(TutorialProgress.BaseDir, "skin.json");

    private SkinService()
    {
        Data? d = null;
        try { if (File.Exists(FilePath)) d = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)); } catch { }
        _data = d ?? new Data();
        if (!Palettes.ContainsKey(_data.Id ?? "")) _data.Id = DefaultId;
        ApplyResources();
    }

    public bool TextureEnabled => _data.Texture;

    public void Attach(Window w)
    {
        if (w == null) return;
        _windows.Add(new WeakReference<Window>(w));
        w.Background = WindowBackground();
    }

    public void RegisterChip(Button b)
    {
        if (b != null) _chips.Add(new WeakReference<Button>(b));
    }

    public void RegisterTextureCheck(CheckBox cb)
    {
        if (cb != null) _textureChecks.Add(new WeakReference<CheckBox>(cb));
    }

    public void ApplySkin(string id, bool persist)
    {
        if (string.IsNullOrEmpty(id) || !Palettes.ContainsKey(id)) return;
        _data.Id = id;
        ApplyResources();
        RefreshWindows();
        RefreshChipsOnly();
        if (persist) Save();
    }

    /// <summary>当前皮肤的按钮粗描边，其余细描边。</summary>
    public void RefreshChipsOnly()
    {
        foreach (var b in Alive(_chips))
        {
            bool on = string.Equals(b.Tag as string, _data.Id, StringComparison.Ordinal);
            b.BorderThickness = new Thickness(on ? 2 : 1);
            b.BorderBrush = on ? Brushes.White : (Application.Current?.TryFindResource("BrushBorderLight") as Brush ?? Brushes.Gray);
        }
    }

    public void SetTexture(bool on)
    {
        if (_data.Texture == on) return;
        _data.Texture = on;
        foreach (var cb in Alive(_textureChecks)) if (cb.IsChecked != on) cb.IsChecked = on;
        RefreshWindows();
        Save();
    }

    /// <summary>选一张图片作背景：复制进 AppData（原图移走也不受影响），并打开 UI 图片开关。</summary>
    public void PickBackground(Window? owner)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "图片 (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dlg.ShowDialog(owner) != true) return;
        try
        {
            string dest = Path.Combine(TutorialProgress.BaseDir, "skin_background" + Path.GetExtension(dlg.FileName).ToLowerInvariant());
            if (!string.IsNullOrEmpty(_data.Background) && _data.Background != dest) TryDelete(_data.Background);
            File.Copy(dlg.FileName, dest, overwrite: true);
            _data.Background = dest;
        }
        catch (Exception ex)
        {
            EngineService.UiEvent("更换背景图失败：" + ex.Message);
            return;
        }
        if (_data.Texture) { RefreshWindows(); Save(); }
        else SetTexture(true);
    }

    public void ClearBackground()
    {
        TryDelete(_data.Background);
        _data.Background = "";
        RefreshWindows();
        Save();
    }

    private void ApplyResources()
    {
        var res = Application.Current?.Resources;
        if (res == null) return;
        var p = Palettes[_data.Id];
        res["BrushPrimary"] = Solid(p.Primary);
        res["BrushPrimaryDim"] = Solid(p.PrimaryDim);
        res["BrushCard"] = Solid(p.Card);
        res["BrushInputBg"] = Solid(p.InputBg);
        res["BrushBorderLight"] = Solid(p.Border);
    }

    private Brush WindowBackground()
    {
        if (_data.Texture && File.Exists(_data.Background))
        {
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache; // 换图后同一路径是新图片
                img.UriSource = new Uri(_data.Background);
                img.EndInit();
                img.Freeze();
                return new ImageBrush(img) { Stretch = Stretch.UniformToFill, Opacity = 0.35 };
            }
            catch { }
        }
        var p = Palettes[_data.Id];
        return new LinearGradientBrush(Rgb(p.BgTop), Rgb(p.BgBottom), 90);
    }

    private void RefreshWindows()
    {
        var bg = WindowBackground();
        foreach (var w in Alive(_windows)) w.Background = bg;
    }

    private void Save()
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }

    private static IEnumerable<T> Alive<T>(List<WeakReference<T>> list) where T : class
    {
        list.RemoveAll(r => !r.TryGetTarget(out _));
        foreach (var r in list.ToArray()) if (r.TryGetTarget(out var t)) yield return t;
    }

    private static void TryDelete(string path)
    {
        try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
    }

    private static Color Rgb(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static SolidColorBrush Solid(string hex)
    {
        var b = new SolidColorBrush(Rgb(hex));
        b.Freeze();
        return b;
    }
}
