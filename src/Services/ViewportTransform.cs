using KeyMouseMapper.Models;

namespace KeyMouseMapper.Services;

/// <summary>
/// 画面像素变换：等比 scale + 黑边 offset，实现参考物理坐标系到选区显示帧坐标系的映射——
/// 避免数板被拉伸。纯函数（无 UI 依赖），便于单测。
/// 物理坐标 (kx, ky) [0..1] → 显示帧像素 (fx, fy)：
///   fx = offsetX + kx · tabletW · scale
///   fy = offsetY + ky · tabletH · scale
/// </summary>
public static class ViewportTransform
{
    public readonly struct Result
    {
        public double Scale { init; get; }
        public double OffsetX { init; get; }
        public double OffsetY { init; get; }
        public bool Active { init; get; }
    }

    /// <summary>
    /// Active=false lets callers tell that no mapping was set up.
    /// </summary>
    public static readonly Result Identity = new() { Scale = 1, OffsetX = 0, OffsetY = 0, Active = false };

    /// <summary>把参考尺寸 tabletW×tabletH 等比放入选区 (cropX, cropY, cropW, cropH) 并居中；参数无效时返回恒等。</summary>
    public static Result Compute(int tabletW, int tabletH, int cropX, int cropY, int cropW, int cropH)
    {
        if (tabletW <= 0 || tabletH <= 0 || cropW <= 0 || cropH <= 0) return Identity;
        // The smaller ratio keeps the aspect ratio. For example, 2000×1200 placed into 1920×1080
        // gives scale=min(0.96,0.9)=0.9, size 1800×1080, offsetX=60 and offsetY=0.
        double scale = Math.Min(cropW / (double)tabletW, cropH / (double)tabletH);
        double offsetX = cropX + (cropW - tabletW * scale) / 2.0;
        double offsetY = cropY + (cropH - tabletH * scale) / 2.0;
        return new Result { Scale = scale, OffsetX = offsetX, OffsetY = offsetY, Active = true };
    }

    /// <summary>
    /// 物理坐标 (kx, ky) [0..1] → 显示帧像素 (fx, fy)：fx = ox + kx·tabletW·scale，fy 同理。
    /// </summary>
    public static (double fx, double fy) PointToFrame(in Result t, double keyX, double keyY, int tabletW, int tabletH)
        => (t.OffsetX + keyX * tabletW * t.Scale,
            t.OffsetY + keyY * tabletH * t.Scale);

    /// <summary>
    /// 物理宽高 (w, h) [0..1] → 显示帧像素：fw = w·tabletW·scale，fh = h·tabletH·scale。
    /// </summary>
    public static (double fw, double fh) SizeToFrame(in Result t, double keyW, double keyH, int tabletW, int tabletH)
        => (keyW * tabletW * t.Scale, keyH * tabletH * t.Scale);

    /// <summary>
    /// 参考画面变换：由方案持久化的采集参数
    /// （CaptureFrameW/H + CaptureActiveLeft/Right + RefWidth/Height）计算。
    /// 有效宽度 EffW = W - Left - Right；
    /// scale = min(EffW/TW, H/TH)；offsetX = Left + (EffW - TW·scale)/2；offsetY = (H - TH·scale)/2。
    /// </summary>
    public static Result ComputeFromParams(int captureFrameW, int captureFrameH,
        int activeLeft, int activeRight, int tabletW, int tabletH)
    {
        if (captureFrameW <= 0 || captureFrameH <= 0 || tabletW <= 0 || tabletH <= 0) return Identity;
        int effW = captureFrameW - activeLeft - activeRight;
        // Insets that together are as wide as the frame or wider leave no usable width, so the
        // identity is returned.
        if (effW <= 0) return Identity;
        // scale = min(EffW/TW, H/TH)；offsetY 垂直居中
        double scale = Math.Min(effW / (double)tabletW, captureFrameH / (double)tabletH);
        double offsetX = activeLeft + (effW - tabletW * scale) / 2.0;
        double offsetY = (captureFrameH - tabletH * scale) / 2.0;
        return new Result { Scale = scale, OffsetX = offsetX, OffsetY = offsetY, Active = true };
    }

    /// <summary>
    /// 方案启用采集参数且参数有效时，按参考画面变换重写组件坐标与尺寸（换算为帧比例并钳制到 [0,1]）；否则保持不变。
    /// </summary>
    public static void ApplyToScheme(SchemeModel? m)
    {
        if (m == null || !m.CaptureParamEnabled) return;
        // Reference sizes are rounded to whole pixels before any ratio is computed.
        int tw = (int)Math.Round(m.RefWidth), th = (int)Math.Round(m.RefHeight);
        if (tw <= 0 || th <= 0) return;
        var t = ComputeFromParams(m.CaptureFrameW, m.CaptureFrameH,
            m.CaptureActiveLeft, m.CaptureActiveRight, tw, th);
        if (!t.Active) return;
        double W = Math.Max(1, m.CaptureFrameW), H = Math.Max(1, m.CaptureFrameH);
        if (m.Components == null) return;
        // Coordinates are overwritten in place as fractions of the frame. A second call on the
        // same scheme would map them again.
        foreach (var c in m.Components)
        {
            if (c == null) continue;
            // NaN fields fall back to the centre (0.5) and a 5% size.
            double kx = double.IsNaN(c.X) ? 0.5 : c.X;
            double ky = double.IsNaN(c.Y) ? 0.5 : c.Y;
            double kw = double.IsNaN(c.W) ? 0.05 : c.W;
            double kh = double.IsNaN(c.H) ? 0.05 : c.H;
            var (fx, fy) = PointToFrame(t, kx, ky, tw, th);
            var (fw, fh) = SizeToFrame(t, kw, kh, tw, th);
            // Points and sizes that fall outside the frame are clamped to its edge.
            c.X = Clamp01((float)(fx / W));
            c.Y = Clamp01((float)(fy / H));
            c.W = Clamp01((float)(fw / W));
            c.H = Clamp01((float)(fh / H));
        }
    }

    static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
}
