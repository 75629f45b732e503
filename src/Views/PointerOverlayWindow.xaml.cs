/*
 * Shows a click-through WPF overlay sized to the primary screen. On a DispatcherTimer it polls the
 * engine's debug contact snapshot and draws a ring and an id label for each active contact inside
 * a phone-shaped frame, plus fading trail dots. PointerOverlayGeometry computes the frame in
 * window pixels on load, on resize, on an orientation toggle, or when no usable frame exists yet,
 * and every tick reuses that frame to map normalized contacts. Markers are created once per id and
 * stored in _markers, and they are only collapsed when their id disappears. Keys change the
 * polling rate and orientation, and closing stops and unhooks the timer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using KeyMouseMapper.Interop;
using KeyMouseMapper.Services;

namespace KeyMouseMapper.Views
{
    /// <summary>
    /// READ-ONLY pointer reproduction overlay.
    ///
    /// Draws where the engine currently reports touch contacts, on a phone-shape
    /// virtual screen, so first-finger vs second-finger is unmistakable.
    ///
    /// Changes NO runtime behavior: it only reads EngineService.Instance.GetDebugContacts()
    /// on a timer and paints.
    ///
    /// Rules honored:
    ///   1. Never mixes screen-pixel and normalized coordinates: the phone frame is
    ///      computed in WINDOW pixels, and normalized 0..1 input is mapped INTO
    ///      that frame.
    ///   2. Contact ids missing from the latest frame are hidden at once (not left
    ///      as stale points); contacts also disappear when tip==0.
    ///   3. Polls at ~60Hz (DispatcherTimer), hz adjustable.
    ///   4. Status pill shows current Hz and active contact count.
    ///   5. Click-through: WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_LAYERED.
    ///   6. Escape closes.
    /// </summary>
    public partial class PointerOverlayWindow : Window
    {
        // ---------- Win32 extended-style gymnastics (click-through) ----------
        private const int GwlExStyle = -20;              // GWL_EXSTYLE
        /// <summary>
        /// ApplyClickThrough ORs these extended-style bits into GWL_EXSTYLE so that mouse input
        /// falls through to the windows beneath and clicks do not activate the overlay.
        /// </summary>
        private const int WsExTransparent = 0x00000020;  // mouse passes through
        private const int WsExLayered = 0x00080000;      // per-pixel alpha
        private const int WsExNoActivate = 0x08000000;   // never takes activation on click

        /// <summary>
        /// SetHz clamps the polling rate to these bounds, so pressing plus at 240 stays at 240 and
        /// pressing minus at 30 gives 5 rather than 0.
        /// </summary>
        private const int DefaultHz = 60;
        private const int MinHz = 5;
        private const int MaxHz = 240;
        /// <summary>
        /// Diameter of each contact ring. CreateMarker sizes rings with it, and PullAndRender
        /// centers each ring by subtracting half of it.
        /// </summary>
        private const double RingSize = 22d;

        /// <summary>
        /// Pointer-sized entry points are used in 64-bit processes and the int-sized W variants
        /// otherwise; the Safe thunks at the end choose between them by IntPtr.Size.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongPtrW")]
        private static extern nint GetWindowLongPtr64(nint hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtrW")]
        private static extern nint SetWindowLongPtr64(nint hWnd, int nIndex, nint dwNewLong);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong32(nint hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(nint hWnd, int nIndex, int dwNewLong);

        // ---------- timer ----------
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Current polling rate. The constructor derives the timer interval from it (1000 / 60 ≈
        /// 16.67 ms), and the status text displays it.
        /// </summary>
        private int _hz = 60;

        // ---------- geometry ----------
        private PhoneFrame _frame;
        /// <summary>
        /// Passed to ComputePhoneFrame to pick the 9:16 or 16:9 aspect; the L key flips it.
        /// </summary>
        private bool _portrait = true;

        // visuals
        private static readonly Color Accent = Color.FromRgb(0x2F, 0x81, 0xF7);
        /// <summary>
        /// AgeTrail divides each dot's age by this 650 ms span, fades the dot as that ratio grows
        /// and removes it at 1.0.
        /// </summary>
        private static readonly TimeSpan TrailLife = TimeSpan.FromMilliseconds(650);

        // ---------- per-contact visuals ----------
        private sealed class Marker
        {
            public Ellipse Ring = null!;
            public TextBlock Label = null!;
        }

        /// <summary>
        /// One marker per contact id, kept and reused for the window's lifetime. Its keys are
        /// passed to ComputeFrame as the previously known ids, so a hidden marker is reported and
        /// collapsed again on every tick its id stays absent.
        /// </summary>
        private readonly Dictionary<int, Marker> _markers = new();

        // ---------- trail ----------
        private sealed class TrailDot
        {
            public Ellipse El = null!;
            public DateTime Born;
        }

        /// <summary>
        /// Trail dots are stored in creation order, oldest first; AddTrail trims from the front and
        /// AgeTrail removes the expired ones.
        /// </summary>
        private readonly List<TrailDot> _trail = new();
        /// <summary>
        /// Hard cap on live dots regardless of their age, so many contacts at a high rate cannot
        /// grow TrailLayer without bound.
        /// </summary>
        private const int TrailMax = 300;

        public PointerOverlayWindow()
        {
            InitializeComponent();

            // Extended styles can only be changed once the window has a native handle, and
            // SourceInitialized is raised when that handle exists.
            SourceInitialized += OnSourceInitialized;

            // The timer is built here but started only in Window_Loaded. Its interval is 1000 /
            // _hz milliseconds.
            _timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(1000.0 / _hz)
            };
            _timer.Tick += Timer_Tick;

            // Cover the primary monitor.
            ApplyPrimaryScreenBounds();
        }

        // ============================================================
        // Click-through (transparent to input, never activates)
        // ============================================================
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // Without a handle there is nothing to restyle, and the overlay stays an ordinary
                // window.
                if (hwnd == IntPtr.Zero) return;
                ApplyClickThrough(hwnd);
            }
            catch
            {
                // Never let overlay setup throw into the UI thread.
            }
        }

        private static void ApplyClickThrough(nint hwnd)
        {
            // Read-modify-write: reading the current extended style first keeps the bits already
            // set on the window and only adds the three flags.
            var exStyle = GetWindowLongPtrSafe(hwnd, GwlExStyle);
            long v = exStyle.ToInt64();
            // Keep existing bits and add the click-through flags.
            v |= WsExTransparent | WsExLayered | WsExNoActivate;
            SetWindowLongPtrSafe(hwnd, GwlExStyle, new IntPtr(v));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Layout runs before the timer starts so the first tick normally finds a usable
            // _frame; if layout fails, PullAndRender retries it on later ticks.
            try { UpdateFrameLayout(); }
            catch { /* never let geometry exceptions abort load */ }

            _timer.Start();
            try
            {
                Activate();
                Focus();
            }
            catch
            {
                // Activation may be refused; the overlay still works.
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // SizeChanged can fire during initial layout, before Loaded. Window_Loaded performs
            // the first layout, so earlier events are ignored.
            if (!IsLoaded) return;
            try { UpdateFrameLayout(); }
            catch { }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
            => StopTimer();

        /// <summary>
        /// Calling StopTimer from both Closing and Closed is harmless, because each step is wrapped
        /// in try/catch and removing a handler that is not attached does nothing.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            StopTimer();
            _markers.Clear();
            _trail.Clear();
        }

        private void StopTimer()
        {
            try { _timer.Stop(); } catch { }
            try { _timer.Tick -= Timer_Tick; } catch { }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // When Alt is held, WPF reports Key.System and puts the real key in SystemKey, so the
            // actual key is resolved either way.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            switch (key)
            {
                case Key.Escape:
                    e.Handled = true;
                    Close();
                    break;
                // Keys 1, 2 and 3 select 30, 60 or 120 Hz; plus and minus step the rate by 30, and
                // SetHz clamps the result.
                case Key.D1:
                case Key.NumPad1:
                    SetHz(30);
                    e.Handled = true;
                    break;
                case Key.D2:
                case Key.NumPad2:
                    SetHz(DefaultHz);
                    e.Handled = true;
                    break;
                case Key.D3:
                case Key.NumPad3:
                    SetHz(120);
                    e.Handled = true;
                    break;
                case Key.Add:
                case Key.OemPlus:
                    SetHz(_hz + 30);
                    e.Handled = true;
                    break;
                case Key.Subtract:
                case Key.OemMinus:
                    SetHz(_hz - 30);
                    e.Handled = true;
                    break;
                case Key.L:
                    // Switches between portrait and landscape and recomputes the frame immediately
                    // instead of waiting for a resize.
                    _portrait = !_portrait;
                    try { UpdateFrameLayout(); }
                    catch { }
                    e.Handled = true;
                    break;
            }
        }

        // ============================================================
        // Geometry: phone frame in WINDOW pixels
        // ============================================================

        private void ApplyPrimaryScreenBounds()
        {
            // Covers the primary screen from 0,0 in device-independent units. Non-positive or
            // non-finite values fall back to 1280×720 so the frame computation gets a usable size.
            var w = SystemParameters.PrimaryScreenWidth;
            var h = SystemParameters.PrimaryScreenHeight;
            if (double.IsNaN(w) || double.IsInfinity(w) || w <= 0) w = 1280;
            if (double.IsNaN(h) || double.IsInfinity(h) || h <= 0) h = 720;

            // Manual placement makes WPF keep the Left and Top set below instead of choosing a
            // startup position.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = 0;
            Top = 0;
            Width = w;
            Height = h;
        }

        /// <summary>
        /// The single source of truth for normalized->pixel mapping. Called on
        /// load/resize/orientation change; per-tick we only reuse _frame.
        /// </summary>
        private void UpdateFrameLayout()
        {
            // ActualWidth and ActualHeight are 0 before the first measure pass, so the configured
            // size is used instead. Worked example for a 1920×1080 portrait window: width 1080 ×
            // 0.6 = 648 gives height 1152, which is capped to 928.8, so width is refit to 522.45;
            // the frame is then centered at left 698.775, top 75.6.
            double w = ActualWidth;
            double h = ActualHeight;
            if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0)
            {
                // Fall back to configured size if ActualWidth is not measured yet.
                w = Width; h = Height;
            }

            var frame = PointerOverlayGeometry.ComputePhoneFrame(w, h, _portrait);
            // A default frame has zero size and fails IsUsable, so _frame keeps its last good
            // value.
            if (!frame.IsUsable)
            {
                // Defensive: leave the last good frame in place.
                return;
            }
            _frame = frame;

            // The visible border uses exactly the numbers used to map contacts, so the rings land
            // inside it.
            PhoneFrameBorder.Width = frame.Width;
            PhoneFrameBorder.Height = frame.Height;
            Canvas.SetLeft(PhoneFrameBorder, frame.Left);
            Canvas.SetTop(PhoneFrameBorder, frame.Top);

            TxtFrameTitle.Text = "手机虚拟屏 · " + (_portrait ? "9:16 竖屏" : "16:9 横屏");
            TxtFrameSize.Text =
                Math.Round(frame.Width) + " × " + Math.Round(frame.Height) + " px（归一化 0..1 -> 框内像素）";

            // Place the frame label to the right of the frame, or to its left when
            // there isn't room on the right.
            double labelW = FrameLabel.ActualWidth;
            // Before the label is measured its width is taken as 190. With the frame's right edge
            // at 1221.225 in a 1920-wide window, the label goes at 1233.225. It moves to the left
            // of the frame only if that position plus its width passes 1912, and it is never
            // placed left of 8.
            if (double.IsNaN(labelW) || labelW <= 0) labelW = 190;
            double lx = frame.Left + frame.Width + 12;
            if (lx + labelW > w - 8) lx = frame.Left - 12 - labelW;
            if (lx < 8) lx = 8;
            Canvas.SetLeft(FrameLabel, lx);
            Canvas.SetTop(FrameLabel, frame.Top + 6);
        }

        // ============================================================
        // Timer body
        // ============================================================

        private void Timer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // Aging runs after rendering, so dots added on this tick have an age near zero and
                // an opacity near 1. The catch keeps an exception from escaping to the dispatcher.
                PullAndRender();
                AgeTrail();
            }
            catch
            {
                // Never unwind a DispatcherTimer.
            }
        }

        private void PullAndRender()
        {
            WmDebugContact[] frameContacts;
            try
            {
                // Read-only debug snapshot of the engine's contacts.
                frameContacts = EngineService.Instance.GetDebugContacts();
            }
            catch
            {
                // A failed read counts as no contacts, so every marker that is shown gets
                // collapsed on this tick.
                frameContacts = System.Array.Empty<WmDebugContact>();
            }

            if (!_frame.IsUsable)
            {
                // Retries the layout while no usable frame exists, for example when the first
                // layout threw or was measured at zero size.
                UpdateFrameLayout();
            }

            // ComputeFrame enumerates _markers.Keys, and adding to _markers during that
            // enumeration would throw, so new markers are created only after it returns.
            var visible = PointerOverlayGeometry.ComputeFrame(
                frameContacts, _frame, _markers.Keys, out var hide);

            // Collapse markers for ids that left this frame (no stale points).
            foreach (var id in hide)
            {
                // Markers are collapsed rather than removed, so an id that comes back reuses its
                // ring and label.
                if (_markers.TryGetValue(id, out var mh))
                {
                    mh.Ring.Visibility = Visibility.Collapsed;
                    mh.Label.Visibility = Visibility.Collapsed;
                }
            }

            foreach (var p in visible)
            {
                if (!_markers.TryGetValue(p.Id, out var m))
                {
                    m = CreateMarker(p.Id);
                    _markers[p.Id] = m;
                }
                m.Ring.Visibility = Visibility.Visible;
                m.Label.Visibility = Visibility.Visible;

                // The ring is centered on the point (an 11 px offset for the 22 px ring). The
                // label sits 13 px right and 9 px up, just past the ring's right edge.
                Canvas.SetLeft(m.Ring, p.X - (m.Ring.Width / 2));
                Canvas.SetTop(m.Ring, p.Y - (m.Ring.Height / 2));
                Canvas.SetLeft(m.Label, p.X + 13);
                Canvas.SetTop(m.Label, p.Y - 9);

                // Each visible contact adds one dot per tick. At 60 Hz one finger adds 60 dots a
                // second, and with a 650 ms life about 39 are alive at once, well under the 300
                // cap.
                AddTrail(p.X, p.Y);
            }

            UpdateStatus(visible.Count, frameContacts);
        }

        private void UpdateStatus(int visibleCount, WmDebugContact[] raw)
        {
            if (TxtStatus == null) return;
            if (visibleCount == 0)
            {
                // Both status formats end in " · {rate}Hz", and SetHz relies on that to replace
                // only the rate segment.
                TxtStatus.Text = "等待触点…（引擎无活动触点） · " + _hz + "Hz";
                return;
            }

            // The down count covers every raw entry with its tip set, including duplicate ids and
            // entries dropped for non-finite coordinates, so it can differ from visibleCount.
            int down = 0;
            if (raw != null) for (int i = 0; i < raw.Length; i++) if (raw[i].tip != 0) down++;
            TxtStatus.Text = $"触点 {visibleCount} 个（按下 {down}） · {_hz}Hz";
        }

        private Marker CreateMarker(int id)
        {
            var ring = new Ellipse
            {
                Width = RingSize,
                Height = RingSize,
                Stroke = new SolidColorBrush(Color.FromArgb(0xE6, Accent.R, Accent.G, Accent.B)),
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(0x30, Accent.R, Accent.G, Accent.B)),
                IsHitTestVisible = false
            };
            var label = new TextBlock
            {
                Text = id.ToString(),
                Foreground = new SolidColorBrush(Color.FromArgb(0xE6, 0x7F, 0xC4, 0xFF)),
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                IsHitTestVisible = false
            };
            // Ring and label are added to MarkerLayer only here; after that, PullAndRender just
            // moves them and toggles their visibility.
            MarkerLayer.Children.Add(ring);
            MarkerLayer.Children.Add(label);
            return new Marker { Ring = ring, Label = label };
        }

        private void AddTrail(double x, double y)
        {
            // The brush alpha stays fixed; AgeTrail fades the dot by setting the element's
            // Opacity.
            var dot = new Ellipse
            {
                Width = 11,
                Height = 11,
                Fill = new SolidColorBrush(Color.FromArgb(0xA0, Accent.R, Accent.G, Accent.B)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(dot, x - dot.Width / 2);
            Canvas.SetTop(dot, y - dot.Height / 2);
            TrailLayer.Children.Add(dot);
            _trail.Add(new TrailDot { El = dot, Born = DateTime.UtcNow });

            // Cap the trail to a bounded number of dots (fade loop removes by lifetime).
            while (_trail.Count > TrailMax)
            {
                // The list is appended in creation order, so removing index 0 drops the oldest dot
                // first.
                var old = _trail[0];
                TrailLayer.Children.Remove(old.El);
                _trail.RemoveAt(0);
            }
        }

        private void AgeTrail()
        {
            var now = DateTime.UtcNow;
            // Iterating backwards means RemoveAt(i) shifts only entries that have already been
            // visited.
            for (int i = _trail.Count - 1; i >= 0; i--)
            {
                var t = _trail[i];
                var age = (now - t.Born).TotalMilliseconds / TrailLife.TotalMilliseconds;
                if (age >= 1.0)
                {
                    TrailLayer.Children.Remove(t.El);
                    _trail.RemoveAt(i);
                }
                else
                {
                    // Opacity falls quadratically with the elapsed fraction: at 325 ms the age is
                    // 0.5, giving (1 − 0.5)² = 0.25.
                    double a = 1.0 - age;
                    t.El.Opacity = a * a;
                }
            }
        }

        private void SetHz(int hz)
        {
            if (hz < MinHz) hz = MinHz;
            if (hz > MaxHz) hz = MaxHz;
            _hz = hz;
            // The rate is clamped before the interval is set, so the interval ranges from 200 ms
            // at 5 Hz to about 4.17 ms at 240 Hz.
            _timer.Interval = TimeSpan.FromMilliseconds(1000.0 / _hz);
            if (TxtStatus != null && IsLoaded)
            {
                // Only touch the Hz segment; never clear the contact count (UpdateStatus owns it).
                var cur = TxtStatus.Text;
                // The text is replaced from the last " · " separator onward. If there is no
                // separator yet, nothing changes, and the next UpdateStatus shows the new rate
                // anyway.
                int sep = cur.LastIndexOf(" · ", StringComparison.Ordinal);
                if (sep >= 0)
                {
                    TxtStatus.Text = cur.Substring(0, sep) + " · " + _hz + "Hz";
                }
            }
        }

        // ============================================================
        // Win32 thunks (x64-safe)
        // ============================================================

        private static nint GetWindowLongPtrSafe(nint hWnd, int nIndex)
            => IntPtr.Size == 8
                ? GetWindowLongPtr64(hWnd, nIndex)
                : new IntPtr(GetWindowLong32(hWnd, nIndex));

        /// <summary>
        /// Chooses by pointer size: 64-bit processes call the Ptr entry points, and 32-bit ones
        /// call the int versions, narrowing the new value with ToInt32 and widening the result back
        /// to nint.
        /// </summary>
        private static nint SetWindowLongPtrSafe(nint hWnd, int nIndex, nint dwNewLong)
            => IntPtr.Size == 8
                ? SetWindowLongPtr64(hWnd, nIndex, dwNewLong)
                : new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
    }
}
