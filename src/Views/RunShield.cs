using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using KeyMouseMapper.Services;

namespace KeyMouseMapper.Views;

/// <summary>
/// 映射运行期的置顶遮罩：覆盖整个虚拟屏、点击穿透、永不激活，左下角可显示「映射运行中 · F12 停止」。
/// 显示期间主窗口也点击穿透，鼠标点到主窗口上时落到后面的游戏窗口。
/// 空闲时每 250 ms 调用的 Hide / ClearOwnerClickThrough / SetCursorHidden(false) 在没有东西可撤时什么都不做。
/// </summary>
public static class RunShield
{
    private static Window? _win;
    private static Border? _hint;
    private static IntPtr _ownerHwnd;
    private static int _ownerOldExStyle;
    private static bool _ownerThrough;
    private static bool _cursorHidden;
    private static bool _running;

    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20, WsExLayered = 0x80000, WsExNoActivate = 0x08000000, WsExToolWindow = 0x80;

    public static bool IsShown => _win != null && _win.IsVisible;

    /// <summary>运行时保险开关（run_shield.json）。</summary>
    public static bool Enabled => RunShieldSettings.Load().Enabled;

    public static void Show(Window owner)
    {
        if (!Enabled || IsShown) return;
        _win ??= Create();
        _win.Left = SystemParameters.VirtualScreenLeft;
        _win.Top = SystemParameters.VirtualScreenTop;
        _win.Width = SystemParameters.VirtualScreenWidth;
        _win.Height = SystemParameters.VirtualScreenHeight;
        UpdateHint();
        _win.Show();
        EnsureNoActivate(withTopmostAssert: true);
        SetOwnerClickThrough(owner);
    }

    public static void Hide()
    {
        if (IsShown) _win!.Hide();
    }

    /// <summary>恢复主窗口原来的扩展样式（只撤销本类加上的点击穿透）。</summary>
    public static void ClearOwnerClickThrough()
    {
        if (!_ownerThrough) return;
        _ownerThrough = false;
        try { SetWindowLongPtr(_ownerHwnd, GwlExStyle, new IntPtr(_ownerOldExStyle)); } catch { }
        _ownerHwnd = IntPtr.Zero;
    }

    public static void EnsureNoActivate(bool withTopmostAssert)
    {
        var hwnd = Handle();
        if (hwnd == IntPtr.Zero) return;
        try
        {
            long ex = GetWindowLongPtr(hwnd, GwlExStyle).ToInt64();
            long want = ex | WsExTransparent | WsExLayered | WsExNoActivate | WsExToolWindow;
            if (want != ex) SetWindowLongPtr(hwnd, GwlExStyle, new IntPtr(want));
            if (withTopmostAssert) Reassert();
        }
        catch { }
    }

    /// <summary>重新压到所有窗口之上（不激活）。</summary>
    public static void Reassert()
    {
        var hwnd = Handle();
        if (hwnd == IntPtr.Zero) return;
        UpdateHint();
        try { SetWindowPos(hwnd, new IntPtr(-1) /*HWND_TOPMOST*/, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010 /*NOSIZE|NOMOVE|NOACTIVATE*/); } catch { }
    }

    public static void SetCursorHidden(bool hidden)
    {
        if (_cursorHidden == hidden) return;
        _cursorHidden = hidden;
        try { ShowCursor(!hidden); } catch { }
    }

    public static void NotifyRunning(bool running)
    {
        if (_running == running) return;
        _running = running;
        UpdateHint();
    }

    private static Window Create()
    {
        _hint = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x15, 0x17, 0x1C)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = new TextBlock
            {
                Text = "● 映射运行中 · F12 停止",
                Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E)),
                FontSize = 13,
            },
        };
        var w = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowActivated = false,
            ShowInTaskbar = false,
            Focusable = false,
            IsHitTestVisible = false,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Content = new Grid { Children = { _hint } },
        };
        w.SourceInitialized += (_, _) => EnsureNoActivate(withTopmostAssert: false);
        return w;
    }

    private static void UpdateHint()
    {
        if (_hint == null) return;
        _hint.Visibility = _running && RunShieldSettings.Load().ShowHint ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void SetOwnerClickThrough(Window owner)
    {
        if (_ownerThrough || owner == null) return;
        try
        {
            var hwnd = new WindowInteropHelper(owner).Handle;
            if (hwnd == IntPtr.Zero) return;
            int ex = (int)GetWindowLongPtr(hwnd, GwlExStyle).ToInt64();
            SetWindowLongPtr(hwnd, GwlExStyle, new IntPtr(ex | WsExTransparent | WsExLayered));
            // 加了 WS_EX_LAYERED 的窗口要给一次不透明度，否则不再绘制。
            SetLayeredWindowAttributes(hwnd, 0, 255, 0x2 /*LWA_ALPHA*/);
            _ownerHwnd = hwnd;
            _ownerOldExStyle = ex;
            _ownerThrough = true;
        }
        catch { }
    }

    private static IntPtr Handle() => _win == null ? IntPtr.Zero : new WindowInteropHelper(_win).Handle;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr value);

    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte alpha, uint flags);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern int ShowCursor(bool show);
}
