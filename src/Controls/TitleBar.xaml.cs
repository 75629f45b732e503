using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace KeyMouseMapper.Controls;

/// <summary>
/// 自绘标题栏（SPEC §14）—— 替代系统标题栏的用户控件。
///  · 左侧标题文字
///  · 标题栏左键拖动（DragMove）+ 双击切换最大化
///  · 右侧三枚按钮：
///        最小化 (—) 常显
///        最大化 / 还原 (□/❐) 当窗口 ResizeMode=CanResize 时常显
///        关闭 (✕)
///
/// 绑定窗口：挂到 Loaded 后拿到 Window.GetWindow(this)，订阅 StateChanged 以更新按钮可见性与图标。
/// </summary>
public partial class TitleBar : UserControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(""));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    private Window? _win;

    public TitleBar()
    {
        InitializeComponent();
        Loaded   += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // ───────── 窗口关联 ─────────

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        _win = Window.GetWindow(this);
        if (_win is null) return;
        _win.StateChanged += OnWinStateChanged;
        // Passing nulls reuses the state-change handler, so the max button's visibility, glyph and
        // tooltip match the window before its first state change.
        OnWinStateChanged(null, null);   // 首次按当前态刷新一次（拿到真实可见性）
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        // The window's event list holds a reference to this control; removing the handler lets it
        // be collected, and Loaded subscribes again if it comes back.
        if (_win is not null) _win.StateChanged -= OnWinStateChanged;
    }

    private void OnWinStateChanged(object? sender, EventArgs? e)
    {
        if (_win is null) return;
        // Only CanResize and CanResizeWithGrip show the maximize/restore button.
        bool canMax = _win.ResizeMode != ResizeMode.NoResize
                   && _win.ResizeMode != ResizeMode.CanMinimize;
        BtnMax.Visibility = canMax ? Visibility.Visible : Visibility.Collapsed;
        // 图标 / ToolTip 随态切换
        BtnMax.Content = _win.WindowState == WindowState.Maximized ? "❐" : "□";
        ToolTipService.SetToolTip(BtnMax,
            _win.WindowState == WindowState.Maximized ? "还原" : "最大化");
    }

    // ───────── 拖拽与双击 ─────────

    private void Bar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_win is null) return;
        // The second click of a double-click toggles maximize instead of starting another drag.
        if (e.ClickCount == 2 && _win.ResizeMode != ResizeMode.NoResize)
        {
            ToggleMax();
            return;
        }
        try { _win.DragMove(); }
        catch (InvalidOperationException) { /* 有多按钮按下时 DragMove 会抛，忽略 */ }
    }

    // ───────── 三枚按钮 ─────────

    private void BtnMin_Click(object sender, RoutedEventArgs e)
    { if (_win is not null) _win.WindowState = WindowState.Minimized; }

    private void BtnMax_Click(object sender, RoutedEventArgs e) => ToggleMax();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => _win?.Close();

    private void ToggleMax()
    {
        // Checked here because both the double-click path and the button route through this
        // method.
        if (_win is null || _win.ResizeMode == ResizeMode.NoResize || _win.ResizeMode == ResizeMode.CanMinimize) return;
        _win.WindowState = _win.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }
}
