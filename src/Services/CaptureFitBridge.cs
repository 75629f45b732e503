/*
 * Converts absolute screen positions into normalized coordinates, using a screen size, a capture
 * frame size and a viewfinder rectangle that callers push through SetScreenRect and
 * SetCaptureParam. The setters write under one lock, and each mapping method copies every field
 * under that same lock, so a single call never mixes old and new parameters. MapScreenXY scales
 * screen to frame pixels and normalizes by the full frame, first clamping into the viewfinder when
 * capture parameters are enabled. MapScreenToTablet instead normalizes relative to the viewfinder
 * and rejects points outside it. Both return null until a valid screen size has been set, and both
 * write rate-limited log lines.
 */
using System;
using System.Windows;

namespace KeyMouseMapper.Services
{
    /// <summary>
    /// 真实采集坐标模式下，供引擎把「屏幕像素」换算成
    /// 平板采集归一化坐标 (0~1)。
    ///
    /// v20.4：
    ///  - 屏幕尺寸由 SetScreenRect 推送；
    ///  - 屏幕尺寸无效时返回 null，不做兜底；
    ///  - 参数在锁内一次性读取，避免读到混合状态；
    ///  - 取点成功/失败写入共享日志（限流：位移 > 0.005 或距上次写入 >= 1s）。
    /// </summary>
    public static class CaptureFitBridge
    {
        /// <summary>
        /// Guards the screen and capture-parameter fields as one unit; _logGate separately
        /// serializes the throttled log writes, so logging never holds up the setters.
        /// </summary>
        private static readonly object _gate = new object();
        private static readonly object _logGate = new object();

        private static double _scrW = 1;
        private static double _scrH = 1;
        /// <summary>
        /// Starts false, so mapping returns null until SetScreenRect accepts a positive size; the
        /// initial 1x1 size is never used for mapping.
        /// </summary>
        private static bool _screenSet;
        private static int _frameW = 1920;
        private static int _frameH = 1080;
        private static bool _paramEnabled;
        /// <summary>
        /// Viewfinder in frame pixels: top-left at the offsets, width tabletW*vpScale and height
        /// tabletH*vpScale.
        /// </summary>
        private static double _vpScale = 1;
        private static double _vpOffsetX;
        private static double _vpOffsetY;
        private static int _tabletW = 3392;
        private static int _tabletH = 2400;
        private static string _canvasTag = "";

        /// <summary>
        /// Throttle state for LogMap; the next pair serves LogNorm. NaN makes every distance test
        /// false, so failed results, and the first write, are decided only by the one-second time
        /// check.
        /// </summary>
        private static long _lastTick;
        private static double _lastNx = double.NaN, _lastNy = double.NaN;
        private static long _lastNormTick;
        private static double _lastTx = double.NaN, _lastTy = double.NaN;

        public static void EnsureAttached() { }
        public static void Attach(object canvas) { }
        public static void Detach() { }

        /// <summary>设置屏幕尺寸；宽或高不为正时忽略。</summary>
        public static void SetScreenRect(double width, double height, string source)
        {
            // A non-positive size is dropped, keeping the previous size and flag.
            if (width <= 0 || height <= 0) return;
            lock (_gate)
            {
                _scrW = width;
                _scrH = height;
                _screenSet = true;
            }
        }

        /// <summary>SetCaptureParam：frame/view/source 变化时调用，原子写入一组字段并记一行日志。</summary>
        public static void SetCaptureParam(int frameW, int frameH, bool enabled,
            double vpScale, double vpOffsetX, double vpOffsetY,
            int tabletW, int tabletH, string source)
        {
            // One invalid frame or tablet size rejects the whole update, including the enabled
            // flag and offsets, and nothing is logged.
            if (frameW <= 0 || frameH <= 0 || tabletW <= 0 || tabletH <= 0) return;
            lock (_gate)
            {
                _frameW = frameW;
                _frameH = frameH;
                _paramEnabled = enabled;
                _vpScale = vpScale;
                _vpOffsetX = vpOffsetX;
                _vpOffsetY = vpOffsetY;
                _tabletW = tabletW;
                _tabletH = tabletH;
            }
            // Logged outside the lock; a logging exception is swallowed and cannot undo the stored
            // parameters.
            try
            {
                EngineService.UiEvent(
                    $"CaptureParamSnapshot frame={frameW}x{frameH} enabled={(enabled ? 1 : 0)} scale={vpScale:0.00} " +
                    $"offset={vpOffsetX:0},{vpOffsetY:0} source={source}");
            }
            catch { }
        }

        public static void ClearRuntime() { }

        /// <summary>
        /// v20.4 屏幕绝对 (x,y) → 归一化。
        /// 规则：
        ///  - 屏幕尺寸未设置或无效 → 返回 null，日志标 reason=screenMissing
        ///  - 帧坐标 fx = screenX/ScreenW*frameW，fy 同理；screenY=NaN 时 fy 取帧高一半。
        ///  - captureParam 模式 → 帧坐标先限制到取景框范围内。
        ///  - 最后除以帧宽/帧高并 clamp 到 [0,1]。
        /// </summary>
        public static (double nx, double ny)? MapScreenXY(double screenX, double screenY)
        {
            double scrW, scrH;
            bool sSet;
            bool enabled;
            int frameW, frameH;
            double vpScale, vpOffsetX, vpOffsetY;
            int tabletW, tabletH;
            // Copy everything in one locked step, then compute without holding the lock.
            lock (_gate)
            {
                scrW = _scrW; scrH = _scrH; sSet = _screenSet;
                enabled = _paramEnabled;
                frameW = _frameW; frameH = _frameH;
                vpScale = _vpScale;
                vpOffsetX = _vpOffsetX;
                vpOffsetY = _vpOffsetY;
                tabletW = _tabletW; tabletH = _tabletH;
            }
            if (!sSet || scrW <= 0 || scrH <= 0)
            {
                LogMap(screenX, screenY, null, "screenMissing", "screen");
                return null;
            }

            // 帧坐标：屏幕 → 帧像素
            double fx = screenX / scrW * frameW;
            // Example: screen 2560x1440, frame 1920x1080, screenX 1280 gives fx 960. A NaN
            // screenY, as MapScreenX passes, places y at mid-frame.
            double rawFy = double.IsNaN(screenY) ? (frameH / 2.0) : screenY / scrH * frameH;

            // captureParam 模式下：把帧坐标限制到取景框范围内
            if (enabled)
            {
                double vfLeft = vpOffsetX;
                double vfRight = vpOffsetX + tabletW * vpScale;
                double vfTop = vpOffsetY;
                double vfBottom = vpOffsetY + tabletH * vpScale;

                // Example: offset 100 with tablet width 3392 at scale 0.5 gives a right edge of
                // 1796, so fx 1900 clamps to 1796 and nx becomes about 0.935.
                fx = Math.Max(vfLeft, Math.Min(vfRight, fx));
                rawFy = Math.Max(vfTop, Math.Min(vfBottom, rawFy));
            }

            // 归一化用完整帧尺寸为分母
            double nx = Clamp01(fx / Math.Max(1, frameW));
            double ny = Clamp01(rawFy / Math.Max(1, frameH));

            LogMap(screenX, screenY, (nx, ny), null, enabled ? "captureParam" : "screen");
            return (nx, ny);
        }

        public static double? MapScreenX(double screenX)
        {
            // Passing NaN for y keeps the y path defined; only nx is returned.
            var r = MapScreenXY(screenX, double.NaN);
            return r == null ? (double?)null : r.Value.nx;
        }

        /// <summary>
        /// v20.4 屏幕绝对采样 → 平板画布归一化 [0,1]。
        /// 规则：屏幕尺寸未设置或无效时返回 null。
        /// screen 模式下：返回 clamp01(screenX/ScreenW, screenY/ScreenH)，screenY=NaN 时 y 为 0.5。
        /// captureParam 模式下：帧坐标落在取景框内时按取景框归一化，否则返回 null，
        /// 不会被 clamp 贴到虚假坐标。
        /// </summary>
        public static (double x, double y)? MapScreenToTablet(double screenX, double screenY)
        {
            double scrW, scrH;
            bool sSet;
            bool enabled;
            int frameW, frameH;
            double vpScale, vpOffsetX, vpOffsetY;
            int tabletW, tabletH;
            lock (_gate)
            {
                scrW = _scrW; scrH = _scrH; sSet = _screenSet;
                enabled = _paramEnabled;
                frameW = _frameW; frameH = _frameH;
                vpScale = _vpScale;
                vpOffsetX = _vpOffsetX;
                vpOffsetY = _vpOffsetY;
                tabletW = _tabletW; tabletH = _tabletH;
            }
            if (!sSet || scrW <= 0 || scrH <= 0)
            {
                LogNorm(screenX, screenY, double.NaN, double.NaN, null, "screenMissing", "screen");
                return null;
            }

            // Screen mode ignores frame and viewfinder entirely and scales directly by screen
            // size.
            if (!enabled)
            {
                double rx = Clamp01(screenX / scrW);
                double ry = Clamp01(double.IsNaN(screenY) ? 0.5 : screenY / scrH);
                LogNorm(screenX, screenY, double.NaN, double.NaN, (rx, ry), null, "screen");
                return (rx, ry);
            }

            double fx = screenX / scrW * frameW;
            double fy = double.IsNaN(screenY) ? (frameH / 2.0) : screenY / scrH * frameH;
            double gLeft = vpOffsetX;
            double gRight = vpOffsetX + tabletW * vpScale;
            double gTop = vpOffsetY;
            double gBottom = vpOffsetY + tabletH * vpScale;
            // Bounds are inclusive; any point outside the viewfinder returns null with reason
            // "outside" instead of being pulled onto its edge.
            if (fx < gLeft || fx > gRight || fy < gTop || fy > gBottom)
            {
                LogNorm(screenX, screenY, fx, fy, null, "outside", "captureParam");
                return null;
            }
            // Example: offset 100 and width 1696; fx 948 gives (948 - 100) / 1696 = 0.5. The 1e-6
            // floor keeps the division finite for a zero scale.
            double res_x = Clamp01((fx - gLeft) / Math.Max(1e-6, tabletW * vpScale));
            double res_y = Clamp01((fy - gTop) / Math.Max(1e-6, tabletH * vpScale));
            LogNorm(screenX, screenY, fx, fy, (res_x, res_y), null, "captureParam");
            return (res_x, res_y);
        }

        /// <summary>
        /// NaN passes through unchanged, because both comparisons are false for NaN.
        /// </summary>
        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        /// <summary>取点失败/成功日志共用：仅当位移 > 0.005 或 距上次写入 >= 1s 才落一行。</summary>
        private static void LogNorm(double screenX, double screenY,
            double fx, double fy,
            (double x, double y)? result, string? reason, string src)
        {
            try
            {
                long now = Environment.TickCount64;
                double nx = result?.x ?? double.NaN;
                double ny = result?.y ?? double.NaN;
                // An unlocked pre-check skips most calls cheaply, and the same test is repeated
                // under the lock because another thread may have logged in between. Example: a
                // move from 0.500 to 0.504 within a second is skipped, while 0.506 is logged.
                if (!(Math.Abs(nx - _lastTx) > 0.005 || Math.Abs(ny - _lastTy) > 0.005)
                    && now - _lastNormTick < 1000) return;
                lock (_logGate)
                {
                    if (!(Math.Abs(nx - _lastTx) > 0.005 || Math.Abs(ny - _lastTy) > 0.005)
                        && now - _lastNormTick < 1000) return;
                    _lastTx = nx; _lastTy = ny;
                    _lastNormTick = now;
                    EngineService.UiEvent(
                        $"PtrNorm src={src ?? "?"} screen=({screenX:0},{(double.IsNaN(screenY) ? "-" : screenY.ToString("0"))}) " +
                        $"frame=({(double.IsNaN(fx) ? "-" : fx.ToString("0"))},{(double.IsNaN(fy) ? "-" : fy.ToString("0"))}) " +
                        $"tablet={(result.HasValue ? $"({nx:0.0000},{ny:0.0000})" : "null(" + (reason ?? "?") + ")")}");
                }
            }
            catch { }
        }

        private static void LogMap(double screenX, double screenY,
            (double nx, double ny)? result, string? reason, string src)
        {
            try
            {
                long now = Environment.TickCount64;
                double nx = result?.nx ?? double.NaN;
                double ny = result?.ny ?? double.NaN;
                // 仅当位移 > 0.005 或 距上次写入 >= 1s 才落一行
                if (!(Math.Abs(nx - _lastNx) > 0.005 || Math.Abs(ny - _lastNy) > 0.005)
                    && now - _lastTick < 1000) return;
                lock (_logGate)
                {
                    if (!(Math.Abs(nx - _lastNx) > 0.005 || Math.Abs(ny - _lastNy) > 0.005)
                        && now - _lastTick < 1000) return;
                    _lastNx = nx; _lastNy = ny;
                    _lastTick = now;
                    EngineService.UiEvent(
                        $"PtrMapX src={src ?? "?"} screenX={screenX:0} screenY={(double.IsNaN(screenY) ? "-" : screenY.ToString("0"))} -> " +
                        $"{(result.HasValue ? $"nx={nx:0.0000} ny={ny:0.0000}" : $"null({reason ?? "?"})")}");
                }
            }
            catch { }
        }

        public static string CanvasTag => _canvasTag;
    }
}
