using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KeyMouseMapper.Interop;
using KeyMouseMapper.Models;
using KeyMouseMapper.Services;

namespace KeyMouseMapper.Views;

/// <summary>
/// 「映射」页：方案（键位）编辑器。画布上一个方框 = 一个组件：单击选中、拖动摆位、双击绑键；
/// 右侧改属性、配压枪、编辑宏、采集参数；保存写方案库并下发引擎。
/// </summary>
public partial class MappingView : UserControl
{
    /// <summary>缩放 1 时画布的宽度（像素）；高按参考分辨率等比。</summary>
    private const double BaseWidth = 960;

    private static readonly (ComponentType Type, string Name)[] TypeNames =
    {
        (ComponentType.Tap, "单点"), (ComponentType.Joystick, "移动摇杆"), (ComponentType.View, "视角控制"),
        (ComponentType.Fire, "开火键"), (ComponentType.Aim, "瞄准键"), (ComponentType.Skill, "技能"),
        (ComponentType.Macro, "组合宏"), (ComponentType.Wheel, "滚轮"), (ComponentType.ModeSwitch, "模式切换"),
        (ComponentType.SwitchPattern, "单点切压枪"),
    };

    private sealed record DynChoice(string Id, string Name);

    public static MappingView? Instance { get; private set; }

    /// <summary>正在编辑的方案（实时对象）；方案市场刚「应用」的方案在读取时即接手。</summary>
    public SchemeModel? CurrentScheme { get { AdoptMarketScheme(); return _scheme; } }

    private SchemeModel? _scheme;
    private ComponentModel? _sel;
    private ComponentModel? _binding;
    private bool _bindingSecond;
    private ComponentModel? _dragging;
    private Vector _dragOffset;
    private bool _suppress;
    private double _zoom = 1;
    private double _centerX = 0.5, _centerY = 0.5;
    private bool _centerRestored;

    public MappingView()
    {
        InitializeComponent();
        Instance = this;
        foreach (var (type, name) in TypeNames) CmbAddType.Items.Add(new ComboBoxItem { Content = name, Tag = type });
        CmbAddType.SelectedIndex = 0;
        foreach (TriggerMode m in Enum.GetValues<TriggerMode>()) CmbTrigger.Items.Add(TriggerName(m));

        var view = CanvasViewState.Load();
        _zoom = view.Zoom;
        _centerX = view.CenterX;
        _centerY = view.CenterY;
        CanvasScale.ScaleX = CanvasScale.ScaleY = _zoom;

        Loaded += OnLoaded;
        Unloaded += (_, _) => { CancelBinding(); CanvasViewState.Save(_zoom, _centerX, _centerY); };
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) AdoptMarketScheme(); };
        EngineService.Instance.EngineEvent += (evt, _, _) =>
        {
            if (evt == WmEvent.RUN_STARTED || evt == WmEvent.RUN_STOPPED) UpdateStartText();
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_scheme == null)
        {
            var names = SchemeStore.ListSchemes();
            string pick = names.Contains(EngineService.CurrentSchemeName) ? EngineService.CurrentSchemeName
                        : names.Contains("默认方案") ? "默认方案" : names.FirstOrDefault() ?? "";
            var adopted = EngineService.CurrentScheme;
            var m = adopted ?? (pick.Length > 0 ? SchemeStore.Load(pick) : null) ?? NewDefaultScheme("默认方案", 2400, 1080);
            Use(m, push: !ReferenceEquals(m, adopted) || m.CaptureParamEnabled);
        }
        UpdateStartText();
    }

    /// <summary>方案市场「应用」后接手那份方案（它已原样下发过引擎；启用采集参数时改下发换算后的副本）。</summary>
    private void AdoptMarketScheme()
    {
        var m = EngineService.CurrentScheme;
        if (m != null && !ReferenceEquals(m, _scheme)) Use(m, push: m.CaptureParamEnabled);
    }

    private void Use(SchemeModel m, bool push)
    {
        _scheme = m;
        EngineService.CurrentScheme = m;
        EngineService.CurrentSchemeName = m.Name;
        CancelBinding();
        _sel = null;
        _suppress = true;
        ChkCaptureParam.IsChecked = m.CaptureParamEnabled;
        TxtCapW.Text = m.CaptureFrameW.ToString();
        TxtCapH.Text = m.CaptureFrameH.ToString();
        _suppress = false;
        RefreshSchemeList();
        SyncBackgroundFromScheme();
        SyncCaptureBridge();
        ShowProps();
        if (push) Push();
        SetStatus($"当前方案「{m.Name}」· {SchemeShare.Describe(m)}");
    }

    /// <summary>新方案自带 5 个基础组件：移动摇杆、视角控制、开火键、瞄准键、模式切换。</summary>
    private static SchemeModel NewDefaultScheme(string name, int refW, int refH)
    {
        var s = new SchemeModel { Name = name, RefWidth = refW, RefHeight = refH };
        s.Components.Add(NewComponent(ComponentType.Joystick, 0.15f, 0.70f, 0.18f, 0.32f));
        s.Components.Add(NewComponent(ComponentType.View, 0.60f, 0.45f, 0.40f, 0.60f));
        var fire = NewComponent(ComponentType.Fire, 0.86f, 0.72f, 0.08f, 0.15f);
        fire.KeyVk = WmMouse.LBUTTON;
        s.Components.Add(fire);
        var aim = NewComponent(ComponentType.Aim, 0.93f, 0.50f, 0.06f, 0.12f);
        aim.KeyVk = WmMouse.RBUTTON;
        s.Components.Add(aim);
        var sw = NewComponent(ComponentType.ModeSwitch, 0.50f, 0.08f, 0.06f, 0.10f);
        sw.KeyVk = s.PointerToggleVk;
        s.Components.Add(sw);
        s.NormalizeIndexes();
        return s;
    }

    private static ComponentModel NewComponent(ComponentType type, float x = 0.5f, float y = 0.5f, float w = 0.07f, float h = 0.12f) => new()
    {
        Type = type,
        Name = TypeNames.First(t => t.Type == type).Name,
        X = x, Y = y, W = w, H = h,
        // 摇杆锁中心（与 SchemeModel.FromJson 的规整一致）。
        WheelMode = type == ComponentType.Joystick ? 1 : 0,
    };

    private void RefreshSchemeList()
    {
        _suppress = true;
        var names = SchemeStore.ListSchemes();
        CmbScheme.ItemsSource = names;
        CmbScheme.SelectedItem = _scheme != null && names.Contains(_scheme.Name) ? _scheme.Name : null;
        _suppress = false;
    }

    /// <summary>方案市场把一个方案改了名：正在编辑的是它就跟着改名，免得下次保存把旧文件写回来。</summary>
    internal void FollowRename(string oldName, string newName)
    {
        if (CurrentScheme is not { } s || EngineService.CurrentSchemeName != oldName) return;
        s.Name = newName;
        EngineService.CurrentSchemeName = newName;
        RefreshSchemeList();
    }

    // ---------------- 对外（宏页） ----------------

    /// <summary>在当前方案末尾加一个宏组件；没有方案时返回 null。</summary>
    public ComponentModel? AddMacroComponent()
    {
        if (_scheme == null) return null;
        try
        {
            var c = NewComponent(ComponentType.Macro);
            c.Index = _scheme.Components.Count;
            _scheme.Components.Add(c);
            Redraw();
            return c;
        }
        catch { return null; }
    }

    /// <summary>宏编辑确定后：保存方案并下发（宏动作随 PushScheme 一起下发）。</summary>
    public void CommitMacroEdit(ComponentModel comp)
    {
        if (_scheme == null || comp == null) return;
        SaveCurrent();
    }

    public void SyncBackgroundFromScheme()
    {
        if (_scheme == null) return;
        ImgBackground.Source = null;
        try
        {
            var path = _scheme.BackgroundImage;
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) ImgBackground.Source = LoadImage(path);
        }
        catch { }
        double aspect = _scheme.RefWidth > 0 && _scheme.RefHeight > 0 ? _scheme.RefHeight / _scheme.RefWidth : 9.0 / 16.0;
        CanvasRoot.Width = BaseWidth;
        CanvasRoot.Height = BaseWidth * aspect;
        Redraw();
    }

    private static BitmapImage LoadImage(string path)
    {
        var img = new BitmapImage();
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.UriSource = new Uri(Path.GetFullPath(path));
        img.EndInit();
        img.Freeze();
        return img;
    }

    // ---------------- 保存 / 下发 ----------------

    /// <summary>规整 → 写方案库 → 下发引擎。</summary>
    internal bool SaveCurrent() => SaveCurrent(out _);

    private bool SaveCurrent(out bool pushed)
    {
        pushed = false;
        if (_scheme == null) return false;
        string? fix = _scheme.NormalizeUniqueSingletons();
        _scheme.NormalizeDynRecoil();
        _scheme.NormalizeIndexes();
        bool ok = SchemeStore.Save(_scheme);
        pushed = Push();
        RefreshSchemeList();
        Redraw();
        ShowProps();
        SetStatus((ok ? $"已保存「{_scheme.Name}」" : "保存失败：" + (ArchiveCrypto.LastError ?? "未登录或会话失效时无法落盘"))
                  + (EngineService.Instance.IsAvailable ? (pushed ? "，已下发引擎" : "，下发引擎失败") : "")
                  + (fix != null ? "。" + fix : ""));
        return ok;
    }

    /// <summary>下发引擎；启用采集参数时下发的是按采集画面换算过坐标的副本，画布上的方案不变。</summary>
    private bool Push()
    {
        if (_scheme == null) return false;
        var s = _scheme;
        if (s.CaptureParamEnabled)
        {
            s = SchemeModel.FromJson(s.ToJson());
            ViewportTransform.ApplyToScheme(s);
        }
        return EngineService.Instance.PushScheme(s);
    }

    private void SyncCaptureBridge()
    {
        if (_scheme == null) return;
        var s = _scheme;
        int tw = (int)Math.Round(s.RefWidth), th = (int)Math.Round(s.RefHeight);
        var t = ViewportTransform.ComputeFromParams(s.CaptureFrameW, s.CaptureFrameH, s.CaptureActiveLeft, s.CaptureActiveRight, tw, th);
        CaptureFitBridge.SetCaptureParam(s.CaptureFrameW, s.CaptureFrameH, s.CaptureParamEnabled,
            t.Scale, t.OffsetX, t.OffsetY, tw, th, "mapping");
    }

    // ---------------- 顶部按钮 ----------------

    private void CmbScheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress || CmbScheme.SelectedItem is not string name || name == _scheme?.Name) return;
        var m = SchemeStore.Load(name);
        if (m == null)
        {
            SetStatus($"读取方案「{name}」失败：" + (ArchiveCrypto.LastError ?? "文件不存在或未登录"));
            RefreshSchemeList();
            return;
        }
        Use(m, push: true);
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        var name = InputDialog.Ask(owner, "新建键位", "方案名", "新方案")?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        var err = SchemeShare.CheckName(name);
        if (err.Length == 0 && SchemeStore.Exists(name)) err = $"方案「{name}」已存在，请换一个名字。";
        if (err.Length > 0) { UiBox.Show(owner, err, "新建键位", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        var res = InputDialog.Ask(owner, "新建键位", "参考分辨率（平板横屏像素，宽×高；导入截图后按截图尺寸）", "2400×1080");
        if (res == null) return;
        var parts = res.Split(new[] { '×', 'x', 'X', '*', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !int.TryParse(parts[0], out int w) || !int.TryParse(parts[1], out int h) || w <= 0 || h <= 0)
        {
            UiBox.Show(owner, "分辨率格式应为 宽×高，例如 2400×1080。", "新建键位", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Use(NewDefaultScheme(name, w, h), push: true);
        SetStatus($"已新建「{name}」：已带 移动摇杆、视角控制、开火键、瞄准键、模式切换；摆好位置、绑好键后记得点「保存」。");
    }

    private void BtnPickImage_Click(object sender, RoutedEventArgs e)
    {
        if (_scheme == null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "图片 (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            var img = LoadImage(dlg.FileName);
            _scheme.BackgroundImage = dlg.FileName;
            _scheme.BackgroundKind = "image";
            if (!_scheme.RefLocked && img.PixelWidth > 0 && img.PixelHeight > 0)
            {
                _scheme.RefWidth = img.PixelWidth;
                _scheme.RefHeight = img.PixelHeight;
            }
            SyncBackgroundFromScheme();
            SetStatus($"背景已换成 {Path.GetFileName(dlg.FileName)}（参考分辨率 {_scheme.RefWidth:0}×{_scheme.RefHeight:0}）；截图只作背景参考，记得点「保存」。");
        }
        catch (Exception ex) { SetStatus("图片读取失败：" + ex.Message); }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e) => SaveCurrent();

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        if (_scheme == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = SchemeShare.FileFilter, FileName = _scheme.Name + ".kwmap.json" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        var err = SchemeShare.ExportToFile(_scheme, dlg.FileName);
        SetStatus(err.Length == 0 ? "已导出到 " + dlg.FileName : err);
    }

    private void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = SchemeShare.FileFilter };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        if (!SchemeShare.TryImportFromFile(dlg.FileName, out var m, out var err)) { SetStatus("导入失败：" + err); return; }
        m.Name = SchemeShare.MakeUniqueName(m.Name, SchemeStore.ListSchemes());
        if (!SchemeStore.Save(m)) { SetStatus("导入失败：" + (ArchiveCrypto.LastError ?? "方案无法保存")); return; }
        Use(m, push: true);
    }

    /// <summary>开始 / 停止映射，与总览页的按钮一样：账号检查 → 运行门禁 → 前台接管；失败弹原因。</summary>
    private async void BtnStart_Click(object sender, RoutedEventArgs e)
    {
        var svc = EngineService.Instance;
        if (!svc.IsAvailable)
        {
            UiBox.Show(svc.LoadError, "可玩映射", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var owner = Window.GetWindow(this);
        if (!await AccountSession.EnsureUsableAsync(owner)) return;
        if (!AccountSession.SealReady) _ = AccountSession.EnsureSealedAsync();
        if (svc.IsRunning())
        {
            svc.RunStop("映射页按钮");
        }
        else
        {
            var res = await RunGateNative.RequestStartAsync(true);
            if (res.Kind == RunGateNative.Outcome.Started)
            {
                var mw = owner as MainWindow;
                mw?.BeginRunFocus(true);
                mw?.SyncRunStateNow();
            }
            else if (res.Kind != RunGateNative.Outcome.AlreadyRunning)
            {
                RunGateNative.ShowFailure(owner, res);
            }
        }
        UpdateStartText();
    }

    private void UpdateStartText() => BtnStart.Content = EngineService.Instance.IsRunning() ? "停止映射" : "开始映射";

    // ---------------- 画布 ----------------

    private void Redraw()
    {
        MapCanvas.Children.Clear();
        if (_scheme == null) return;
        foreach (var c in _scheme.Components)
        {
            if (c == null) continue;
            bool sel = ReferenceEquals(c, _sel);
            var box = new Border
            {
                Tag = c,
                Background = new SolidColorBrush(Color.FromArgb(0x66, 0x2F, 0x81, 0xF7)),
                BorderBrush = sel ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x2F, 0x81, 0xF7)),
                BorderThickness = new Thickness(sel ? 2 : 1),
                CornerRadius = new CornerRadius(c.Type == ComponentType.Joystick || c.Shape == 1 ? 999 : 4),
                Opacity = c.Enabled ? 1 : 0.4,
                Cursor = Cursors.SizeAll,
                Child = new TextBlock
                {
                    Text = KeyNameService.CanvasLabel(c) + "\n" + c.Name,
                    Foreground = Brushes.White,
                    FontSize = 11,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            MapCanvas.Children.Add(box);
            Place(box, c);
        }
    }

    private void Place(Border box, ComponentModel c)
    {
        double cw = CanvasRoot.Width, ch = CanvasRoot.Height;
        box.Width = Math.Max(24, c.W * cw);
        box.Height = Math.Max(24, c.H * ch);
        Canvas.SetLeft(box, c.X * cw - box.Width / 2);
        Canvas.SetTop(box, c.Y * ch - box.Height / 2);
    }

    private static ComponentModel? HitComponent(object source)
    {
        for (var d = source as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
            if (d is Border { Tag: ComponentModel c }) return c;
        return null;
    }

    private void MapCanvas_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_binding != null)
        {
            int vk = e.ChangedButton switch
            {
                MouseButton.Left => WmMouse.LBUTTON, MouseButton.Right => WmMouse.RBUTTON, MouseButton.Middle => WmMouse.MBUTTON,
                MouseButton.XButton1 => WmMouse.X1, _ => WmMouse.X2,
            };
            FinishBinding(vk);
            e.Handled = true;
            return;
        }
        if (e.ChangedButton != MouseButton.Left) return;
        var c = HitComponent(e.OriginalSource);
        Select(c);
        if (c == null) return;
        if (e.ClickCount == 2)
        {
            StartBinding(c);
            e.Handled = true;
            return;
        }
        var p = e.GetPosition(MapCanvas);
        _dragging = c;
        _dragOffset = p - new Point(c.X * CanvasRoot.Width, c.Y * CanvasRoot.Height);
        MapCanvas.CaptureMouse();
    }

    private void MapCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragging == null || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(MapCanvas) - _dragOffset;
        _dragging.X = (float)Math.Clamp(p.X / CanvasRoot.Width, 0, 1);
        _dragging.Y = (float)Math.Clamp(p.Y / CanvasRoot.Height, 0, 1);
        foreach (var child in MapCanvas.Children)
            if (child is Border { Tag: ComponentModel c } b && ReferenceEquals(c, _dragging)) Place(b, c);
    }

    private void MapCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragging == null) return;
        SetStatus($"「{_dragging.Name}」已移到 ({_dragging.X:0.000}, {_dragging.Y:0.000})，改完点「保存」。");
        _dragging = null;
        MapCanvas.ReleaseMouseCapture();
    }

    private void CanvasScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        _zoom = CanvasViewState.ClampZoom(_zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1));
        CanvasScale.ScaleX = CanvasScale.ScaleY = _zoom;
        CanvasViewState.Save(_zoom, _centerX, _centerY);
        e.Handled = true;
    }

    private void CanvasScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (CanvasScroll.ExtentWidth <= 0 || CanvasScroll.ExtentHeight <= 0) return;
        // 页面第一次排版时先恢复保存的中心，而不是让初始滚动位置覆盖它。
        if (!_centerRestored) { _centerRestored = true; RestoreCenter(); return; }
        _centerX = (CanvasScroll.HorizontalOffset + CanvasScroll.ViewportWidth / 2) / CanvasScroll.ExtentWidth;
        _centerY = (CanvasScroll.VerticalOffset + CanvasScroll.ViewportHeight / 2) / CanvasScroll.ExtentHeight;
    }

    private void RestoreCenter()
    {
        CanvasScroll.ScrollToHorizontalOffset(_centerX * CanvasScroll.ExtentWidth - CanvasScroll.ViewportWidth / 2);
        CanvasScroll.ScrollToVerticalOffset(_centerY * CanvasScroll.ExtentHeight - CanvasScroll.ViewportHeight / 2);
    }

    // ---------------- 绑键（期间关闭输入法） ----------------

    private void StartBinding(ComponentModel c, bool second = false)
    {
        _binding = c;
        _bindingSecond = second;
        ImeCaptureGuard.Suspend(Window.GetWindow(this));
        Keyboard.Focus(this);
        SetStatus($"请按下要绑定给「{c.Name}」的键盘键或鼠标键（Esc 取消）。");
    }

    private void FinishBinding(int vk)
    {
        var c = _binding;
        CancelBinding();
        if (c == null) return;
        if (_bindingSecond) c.KeyVk2 = vk;
        else c.KeyVk = vk;
        Redraw();
        ShowProps();
        SetStatus($"「{c.Name}」已绑定 {KeyNameService.DisplayName(vk)}，改完点「保存」。");
    }

    private void CancelBinding()
    {
        if (_binding == null) return;
        _binding = null;
        ImeCaptureGuard.Restore();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_binding == null) return;
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape) { CancelBinding(); SetStatus("已取消绑定。"); return; }
        int vk = KeyInterop.VirtualKeyFromKey(key);
        if (key == Key.ImeProcessed || ImeCaptureGuard.IsImePlaceholderVk(vk) || vk == 0)
        {
            SetStatus(ImeCaptureGuard.ImeHint);
            return;
        }
        FinishBinding(vk);
    }

    // ---------------- 属性面板 ----------------

    private void Select(ComponentModel? c)
    {
        if (ReferenceEquals(c, _sel)) return;
        _sel = c;
        Redraw();
        ShowProps();
    }

    private void ShowProps()
    {
        var c = _sel;
        PropPanel.Visibility = c != null ? Visibility.Visible : Visibility.Collapsed;
        if (c == null || _scheme == null) return;
        _suppress = true;
        TxtName.Text = c.Name;
        TxtKey.Text = KeyNameService.DisplayName(c.KeyVk);
        CmbTrigger.SelectedIndex = (int)c.TriggerMode;
        ChkEnabled.IsChecked = c.Enabled;
        MacroPanel.Visibility = c.Type == ComponentType.Macro ? Visibility.Visible : Visibility.Collapsed;
        TxtLoops.Text = c.Param2.ToString();
        // 第二键：摇杆是疾跑键，宏是终止键。
        Key2Panel.Visibility = c.Type is ComponentType.Joystick or ComponentType.Macro ? Visibility.Visible : Visibility.Collapsed;
        TxtKey2Label.Text = c.Type == ComponentType.Joystick ? "疾跑键" : "终止键";
        TxtKey2.Text = KeyNameService.DisplayName(c.KeyVk2);
        ModePanel.Visibility = c.Type == ComponentType.ModeSwitch ? Visibility.Visible : Visibility.Collapsed;
        CmbMode.SelectedIndex = c.Mode is >= 0 and <= 2 ? c.Mode : 0;
        bool dyn = c.Type is ComponentType.Fire or ComponentType.SwitchPattern;
        DynPanel.Visibility = dyn ? Visibility.Visible : Visibility.Collapsed;
        if (dyn)
        {
            // 开火键用方案的当前启用配置；单点切压枪用组件自己的目标（"#none" = 不压枪）。
            var choices = new List<DynChoice> { new("#none", "不压枪") };
            choices.AddRange(_scheme.DynRecoils.Where(d => d != null).Select(d => new DynChoice(d.Id, d.Name)));
            string current = (c.Type == ComponentType.Fire ? _scheme.DynRecoilActiveId : c.DynTargetId) ?? "";
            CmbDynTarget.ItemsSource = choices;
            CmbDynTarget.SelectedItem = choices.FirstOrDefault(d => d.Id == current) ?? choices[0];
        }
        _suppress = false;
    }

    private void TxtName_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppress || _sel == null) return;
        _sel.Name = TxtName.Text;
        foreach (var child in MapCanvas.Children)
            if (child is Border { Tag: ComponentModel c, Child: TextBlock t } && ReferenceEquals(c, _sel))
                t.Text = KeyNameService.CanvasLabel(c) + "\n" + c.Name;
    }

    private void BtnBind_Click(object sender, RoutedEventArgs e)
    {
        if (_sel != null) StartBinding(_sel);
    }

    private void BtnBind2_Click(object sender, RoutedEventArgs e)
    {
        if (_sel != null) StartBinding(_sel, second: true);
    }

    private void CmbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress || _sel == null || CmbMode.SelectedIndex < 0) return;
        _sel.Mode = CmbMode.SelectedIndex;
        Redraw();
    }

    private void TxtLoops_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_sel == null) return;
        if (int.TryParse(TxtLoops.Text.Trim(), out int loops)) _sel.Param2 = loops;
        TxtLoops.Text = _sel.Param2.ToString();
    }

    private void CmbTrigger_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress || _sel == null || CmbTrigger.SelectedIndex < 0) return;
        _sel.TriggerMode = (TriggerMode)CmbTrigger.SelectedIndex;
    }

    private void ChkEnabled_Click(object sender, RoutedEventArgs e)
    {
        if (_sel == null) return;
        _sel.Enabled = ChkEnabled.IsChecked == true;
        Redraw();
    }

    private void BtnPickPos_Click(object sender, RoutedEventArgs e)
    {
        var c = _sel;
        if (c == null) return;
        if (PositionPickerWindow.Pick(Window.GetWindow(this), _scheme, c, c.X, c.Y, c.X, c.Y, false, true, out var r) && r != null)
        {
            c.X = r.X;
            c.Y = r.Y;
            Redraw();
            SetStatus($"「{c.Name}」位置已设为 ({c.X:0.000}, {c.Y:0.000})，改完点「保存」。");
        }
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_sel == null || _scheme == null) return;
        if (UiBox.Show(Window.GetWindow(this), $"删除组件「{_sel.Name}」？", "删除组件", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        _scheme.Components.Remove(_sel);
        _scheme.NormalizeIndexes();
        _sel = null;
        Redraw();
        ShowProps();
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        if (_scheme == null || CmbAddType.SelectedItem is not ComboBoxItem { Tag: ComponentType type }) return;
        var c = NewComponent(type);
        c.Index = _scheme.Components.Count;
        _scheme.Components.Add(c);
        Select(c);
        SetStatus($"已添加「{c.Name}」：拖到游戏里对应的位置，双击绑定按键。"
                  + (type is ComponentType.Fire or ComponentType.Aim ? "开火键 / 瞄准键各只能有 1 个，保存时多余的会被停用。" : ""));
    }

    private void CmbDynTarget_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress || _sel == null || _scheme == null || CmbDynTarget.SelectedItem is not DynChoice d) return;
        if (_sel.Type == ComponentType.Fire) _scheme.DynRecoilActiveId = d.Id == "#none" ? "" : d.Id;
        else _sel.DynTargetId = d.Id;
    }

    private void BtnDynRecoilConfig_Click(object sender, RoutedEventArgs e)
    {
        if (_scheme == null) return;
        new DynRecoilEditorWindow(_scheme, () => (SaveCurrent(out bool pushed), pushed)) { Owner = Window.GetWindow(this) }.ShowDialog();
        ShowProps();
    }

    private void BtnEditMacro_Click(object sender, RoutedEventArgs e)
    {
        var c = _sel;
        if (c == null) return;
        bool saved = PositionPickerWindow.EditMacro(Window.GetWindow(this), c, _scheme);
        SyncBackgroundFromScheme();
        if (saved) CommitMacroEdit(c);
    }

    private void BtnEditMacroSteps_Click(object sender, RoutedEventArgs e)
    {
        var c = _sel;
        if (c != null && MacroEditorWindow.Edit(Window.GetWindow(this), c, _scheme)) CommitMacroEdit(c);
    }

    // ---------------- 采集参数 ----------------

    private void ChkCaptureParam_Click(object sender, RoutedEventArgs e)
    {
        // 取消勾选立即恢复 1:1；勾选后填好分辨率点「应用」才生效。
        if (_scheme == null || ChkCaptureParam.IsChecked == true) return;
        _scheme.CaptureParamEnabled = false;
        SyncCaptureBridge();
        Push();
        SetStatus("已关闭采集参数输出：输出坐标恢复 1:1。");
    }

    private void BtnApplyCapture_Click(object sender, RoutedEventArgs e)
    {
        if (_scheme == null) return;
        if (!int.TryParse(TxtCapW.Text.Trim(), out int w) || !int.TryParse(TxtCapH.Text.Trim(), out int h) || w <= 0 || h <= 0)
        {
            SetStatus("采集卡分辨率要填正整数，例如 1920 × 1080。");
            return;
        }
        _scheme.CaptureFrameW = w;
        _scheme.CaptureFrameH = h;
        _scheme.CaptureParamEnabled = ChkCaptureParam.IsChecked == true;
        SyncCaptureBridge();
        bool pushed = Push();
        SetStatus(_scheme.CaptureParamEnabled
            ? $"采集参数已应用：{w}×{h}" + (pushed ? "，已下发引擎" : "") + "；画布仍按正常键位显示。"
            : "未勾选「采集参数输出」：保持 1:1。");
    }

    // ---------------- 工具 ----------------

    private void SetStatus(string text) => TxtStatus.Text = text;

    private static string TriggerName(TriggerMode m) => m switch
    {
        TriggerMode.PressHold => "按下即按住",
        TriggerMode.ReleaseTap => "松开触发",
        TriggerMode.LongPress => "长按触发",
        TriggerMode.DoubleTap => "双击触发",
        TriggerMode.Repeat => "按住连发",
        _ => m.ToString(),
    };
}
