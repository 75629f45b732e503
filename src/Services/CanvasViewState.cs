/*
 * Persists the canvas zoom and normalized view centre as per-user registry values and restores
 * them, clamping on both save and load so out-of-range or corrupt stored values never reach
 * callers. Load reads all three values, treats all three missing as no record, and lets any single
 * missing or unparsable value keep its default. Save writes each value as an invariant-culture
 * round-trip string, and Clear deletes only those three values. Every registry exception is
 * swallowed, so none of these calls throws to the caller.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace KeyMouseMapper.Services
{
// v20.1（最终版）画布显示状态持久化：缩放倍率 + 视图中心（归一化 0~1）记忆/恢复。
// 持久化存储并在启动时恢复；这样重启后仍进入上次编辑的位置。
//   - 写在 HKEY_CURRENT_USER\Software\可玩映射
//   - 没有旧值 → 用默认（Zoom=1.0, Center=0.5,0.5）
public static class CanvasViewState
{
    private const string RegPath = @"HKEY_CURRENT_USER\Software\可玩映射";
    private const string KeyZoom = "MapViewZoom";
    private const string KeyCx = "MapViewCenterX";
    private const string KeyCy = "MapViewCenterY";

    /// <summary>
    /// Exists is set only when at least one value was stored; unset fields keep zoom 1.0 and centre
    /// (0.5, 0.5).
    /// </summary>
    public sealed class Snapshot
    {
        public bool Exists;
        public double Zoom = 1.0;
        public double CenterX = 0.5;
        public double CenterY = 0.5;
    }

    public const double MinZoom = 0.2;
    public const double MaxZoom = 6.0;

    /// <summary>读最近一次保存的视图状态。任何异常或三项全部缺失时返回 Exists=false 的默认快照。</summary>
    public static Snapshot Load()
    {
        var s = new Snapshot();
        try
        {
            var zObj = Registry.GetValue(RegPath, KeyZoom, null);
            var cxObj = Registry.GetValue(RegPath, KeyCx, null);
            var cyObj = Registry.GetValue(RegPath, KeyCy, null);
            // 三项全部缺失才视作「没记录」；单项缺失时该项保留默认值
            if (zObj == null && cxObj == null && cyObj == null)
            {
                return s;
            }
            // A value that is present but cannot be parsed, such as a binary value, keeps its
            // default yet still lets Exists become true.
            if (TryParse(zObj, out var z)) s.Zoom = ClampZoom(z);
            if (TryParse(cxObj, out var cx)) s.CenterX = Clamp01(cx);
            if (TryParse(cyObj, out var cy)) s.CenterY = Clamp01(cy);
            s.Exists = true;
        }
        catch
        {
            // 注册表异常等极端情况兜底：返回默认快照（Exists=false）
        }
        return s;
    }

    /// <summary>
    /// Values are clamped before writing, so Save(10, -1, 0.3) stores "6", "0" and "0.3".
    /// </summary>
    public static void Save(double zoom, double cx, double cy)
    {
        try
        {
            Registry.SetValue(RegPath, KeyZoom, Fmt(ClampZoom(zoom)));
            Registry.SetValue(RegPath, KeyCx, Fmt(Clamp01(cx)));
            Registry.SetValue(RegPath, KeyCy, Fmt(Clamp01(cy)));
        }
        catch
        {
            // 注册表不可写时静默忽略
        }
    }

    /// <summary>删除三个键（zoom/cx/cy）。设置 key 本身不动。</summary>
    public static void Clear()
    {
        try
        {
            // Same key as RegPath, opened through CurrentUser; if the key is absent there is
            // nothing to delete.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\可玩映射", writable: true);
            if (key == null) return;
            key.DeleteValue(KeyZoom, throwOnMissingValue: false);
            key.DeleteValue(KeyCx, throwOnMissingValue: false);
            key.DeleteValue(KeyCy, throwOnMissingValue: false);
        }
        catch
        {
            // 注册表异常兜底：本次清除失败时静默
        }
    }

    /// <summary>
    /// NaN or infinity resets to 1.0; otherwise the value is bounded to [0.2, 6.0], e.g. 0.05
    /// becomes 0.2 and 8 becomes 6.
    /// </summary>
    public static double ClampZoom(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return 1.0;
        return Math.Max(MinZoom, Math.Min(MaxZoom, v));
    }

    /// <summary>
    /// Out-of-range coordinates snap to the nearest edge, while NaN or infinity falls back to the
    /// centre 0.5.
    /// </summary>
    private static double Clamp01(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return 0.5;
        if (v < 0) return 0;
        if (v > 1) return 1;
        return v;
    }

    // 用 "R" 往返格式以保留所有数字精度
    private static string Fmt(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>解析注册表里读出来的值（可能是 double / int / long / float / string）。</summary>
    private static bool TryParse(object? raw, out double v)
    {
        v = 0;
        if (raw == null) return false;
        // DWORD and QWORD values arrive as int and long; strings parse with invariant culture to
        // match Fmt, so "0.25" reads the same where the decimal separator is a comma.
        switch (raw)
        {
            case double d: v = d; return true;
            case int i: v = i; return true;
            case long l: v = l; return true;
            case float f: v = f; return true;
            case string s: return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
            default: return false;
        }
    }
}
}
