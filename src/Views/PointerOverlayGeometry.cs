using System.Collections.Generic;
using KeyMouseMapper.Interop;

namespace KeyMouseMapper.Views
{
    /// <summary>
    /// A phone/rectangle in WINDOW pixel space (same coordinate system as the overlay
    /// Window width/height, origin = window left/top). This is the single place where
    /// normalized 0..1 input is converted to pixels.
    /// </summary>
    public readonly struct PhoneFrame
    {
        /// <summary>
        /// default(PhoneFrame) is all zeros and fails IsUsable, which the geometry methods use as
        /// their failure result.
        /// </summary>
        public readonly double Left;
        public readonly double Top;
        public readonly double Width;
        public readonly double Height;

        public PhoneFrame(double left, double top, double width, double height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        /// <summary>True if the frame has a positive size and no NaN coordinates.</summary>
        public bool IsUsable => Width > 0 && Height > 0 &&
                                !double.IsNaN(Left) && !double.IsNaN(Top) &&
                                !double.IsNaN(Width) && !double.IsNaN(Height);

        public override string ToString() =>
            "(" + Left.ToString("0.###") + "," + Top.ToString("0.###") +
            " " + Width.ToString("0.###") + "×" + Height.ToString("0.###") + ")";
    }

    /// <summary>One renderable contact: id and WINDOW-pixel position.</summary>
    public readonly struct ContactPoint
    {
        public readonly int Id;
        public readonly double X;
        public readonly double Y;

        public ContactPoint(int id, double x, double y)
        {
            Id = id;
            X = x;
            Y = y;
        }

        public override string ToString() =>
            "#" + Id + "@(" + X.ToString("0.###") + "," + Y.ToString("0.###") + ")";
    }

    /// <summary>
    /// PURE, UI-free geometry + contact-snapshot logic for the read-only pointer overlay:
    /// phone-frame fitting, Clamp01 saturation, and normalized -> window-pixel mapping,
    /// usable without a window message loop or the engine.
    /// </summary>
    public static class PointerOverlayGeometry
    {
        /// <summary>
        /// Default: the frame is 0.6*windowHeight wide and aspect-locked; capped
        /// by maxHeightRatio / maxWidthRatio.
        /// </summary>
        public const double DefaultWidthRatioOfScreenHeight = 0.6;
        /// <summary>
        /// Height cap as a fraction of window height; the width cap below is a fraction of window
        /// width.
        /// </summary>
        public const double DefaultMaxHeightRatio = 0.86;
        public const double DefaultMaxWidthRatio = 0.72;

        /// <summary>
        /// Phone frame from a CANVAS size. The canvas should be the full window (origin
        /// 0,0 in window pixels), so the frame is in exactly the same coordinate
        /// system as the overlay's drawing surface.
        ///
        /// Sizing rules:
        ///   target width  = windowHeight * widthRatioOfScreenHeight
        ///   target height = target_width / aspect   (portrait 9/16, landscape 16/9)
        ///   cap height to windowHeight * maxHeightRatio; cap width to windowWidth * maxWidthRatio
        ///   refit the other side whenever one was capped so aspect stays exact
        ///   the frame is centered in the window
        /// </summary>
        public static PhoneFrame ComputePhoneFrame(
            double windowWidth,
            double windowHeight,
            bool portrait,
            double widthRatioOfScreenHeight = DefaultWidthRatioOfScreenHeight,
            double maxHeightRatio = DefaultMaxHeightRatio,
            double maxWidthRatio = DefaultMaxWidthRatio)
        {
            if (double.IsNaN(windowWidth) || double.IsNaN(windowHeight) ||
                double.IsInfinity(windowWidth) || double.IsInfinity(windowHeight) ||
                windowWidth <= 0 || windowHeight <= 0 ||
                double.IsNaN(widthRatioOfScreenHeight) || double.IsNaN(maxHeightRatio) || double.IsNaN(maxWidthRatio))
            {
                // Returns an unusable frame instead of throwing; callers keep their previous
                // frame.
                return default;
            }

            // Aspect is width/height, so height = width / aspect.
            double aspect = portrait ? 9.0 / 16.0 : 16.0 / 9.0;

            double width = windowHeight * widthRatioOfScreenHeight;
            // Example 1920×1080 portrait: width 648, height 1152 exceeds 928.8, so the height
            // becomes 928.8 and the width 522.45.
            double height = width / aspect;

            double maxH = windowHeight * maxHeightRatio;
            if (height > maxH)
            {
                height = maxH;
                width = height * aspect;
            }

            double maxW = windowWidth * maxWidthRatio;
            // Applied last; shrinking the width only shrinks the height, so the height cap still
            // holds.
            if (width > maxW)
            {
                width = maxW;
                height = width / aspect;
            }

            // Catches zero or negative ratios, and also NaN, such as an infinite ratio times zero.
            if (!(width > 0) || !(height > 0))
            {
                return default;
            }

            double left = (windowWidth - width) / 2.0;
            double top = (windowHeight - height) / 2.0;
            return new PhoneFrame(left, top, width, height);
        }

        /// <summary>
        /// Clamp a normalized value to 0..1 for display; NaN becomes 0.
        /// </summary>
        public static double Clamp01(double v)
        {
            // NaN must be handled first: every comparison with NaN is false, so it would pass
            // through unchanged.
            if (double.IsNaN(v)) return 0d;
            if (v < 0) return 0d;
            if (v > 1) return 1d;
            return v;
        }

        /// <summary>
        /// Map normalized coordinates into window pixels inside the given frame.
        /// Returns false for non-finite input or an unusable frame.
        /// </summary>
        public static bool TryNormalizedToWindow(double nx, double ny, in PhoneFrame frame, out double px, out double py)
        {
            px = 0;
            py = 0;
            if (!frame.IsUsable) return false;

            // Non-finite inputs are not clamped to a valid coordinate; reject them.
            if (double.IsNaN(nx) || double.IsNaN(ny) || double.IsInfinity(nx) || double.IsInfinity(ny))
            {
                return false;
            }

            // Example with the 1920×1080 frame: left 698.775, width 522.45, so nx 0.5 gives px
            // 960.
            px = frame.Left + (Clamp01(nx) * frame.Width);
            py = frame.Top + (Clamp01(ny) * frame.Height);
            return true;
        }

        /// <summary>
        /// Contact snapshot pipeline used by the overlay every tick:
        ///   1. skip contacts whose tip is up;
        ///   2. keep one contact per id (the first one wins; later duplicates are discarded);
        ///   3. map with TryNormalizedToWindow, clamping into the phone frame and
        ///      dropping non-finite coordinates;
        ///   4. report every previously known id that is not present in this frame as
        ///      one to hide, so no stale points remain.
        /// </summary>
        public static List<ContactPoint> ComputeFrame(
            IList<WmDebugContact> frameContacts,
            in PhoneFrame frame,
            ICollection<int> previouslyKnownIds,
            out List<int> hideIds)
        {
            var visible = new List<ContactPoint>();
            var seenIds = new HashSet<int>();
            // hideIds is always non-null, even when no contacts are given.
            hideIds = new List<int>();

            // With null contacts or an unusable frame nothing is visible and every known id is
            // reported for hiding.
            if (frameContacts != null && frame.IsUsable)
            {
                for (int i = 0; i < frameContacts.Count; i++)
                {
                    var c = frameContacts[i];
                    // Lifted contacts are skipped before the id is recorded, so a later pressed
                    // entry with the same id still counts.
                    if (c.tip == 0) continue;
                    if (!seenIds.Add(c.id)) continue; // one marker per stable id

                    double px, py;
                    // The id was already added to seenIds, so a contact with rejected coordinates
                    // is neither drawn nor reported for hiding.
                    if (TryNormalizedToWindow(c.x, c.y, in frame, out px, out py))
                    {
                        visible.Add(new ContactPoint(c.id, px, py));
                    }
                }
            }

            // Everything we drew before that is NOT present in this frame is now stale.
            if (previouslyKnownIds != null)
            {
                foreach (var oldId in previouslyKnownIds)
                {
                    if (!seenIds.Contains(oldId))
                    {
                        hideIds.Add(oldId);
                    }
                }
            }

            return visible;
        }
    }
}
