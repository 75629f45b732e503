/*
 * Builds a map from COM port names to USB device descriptions by walking the registry's USB
 * enumeration tree, and uses it to judge which ports look like USB-to-serial boards. Map reads
 * each device instance's FriendlyName or DeviceDesc. It takes the port from a trailing "(COMn)" in
 * that text, or else from Device Parameters\PortName, and caches the map for three seconds in
 * static fields. LooksLikeBoard, Describe, BestBoardPort and ListForLog all go through Map, and
 * IsUsbSerialFriendly matches descriptions against a lowercase keyword list. A registry failure
 * yields an empty or partial map instead of an exception.
 */
using Microsoft.Win32;

namespace KeyMouseMapper.Services;

/// <summary>
/// H4：COM 口「像开发板」启发式（仅 Windows HKLM USB 枚举；无 P/Invoke，无新 NuGet 包）。
/// 解析 SYSTEM\CurrentControlSet\Enum\USB\{VID}\{Instance} 的 FriendlyName/DeviceDesc 与
/// Device Parameters\PortName → COM 口→设备文字，仅把「像开发板/USB 转串口」的口标板。
/// CH34x/CH91x/CP210x/FTDI/PL2303/SiLabs/ESP32 等 USB 串口走同一启发式即可识别（不枚举具体 PID）。
/// 读注册表失败或描述无法判定时不阻塞接线（由调用方回退）。
/// </summary>
internal static class SerialPortHints
{
    static Dictionary<string, string>? _cache;
    /// <summary>
    /// MinValue makes the first call to Map rebuild the map.
    /// </summary>
    static DateTime _cacheAt = DateTime.MinValue;

    /// <summary>映射当前 COM 口 → 友好描述（XX（COMN）→去掉括号取 COMN）；读不到时为空表。结果缓存 3 秒。</summary>
    /// <returns>COM 口（大小写不敏感）→ 友好描述</returns>
    public static Dictionary<string, string> Map()
    {
        // Within the three-second window, every caller receives the same dictionary instance.
        if (_cache != null && (DateTime.UtcNow - _cacheAt).TotalSeconds < 3) return _cache;
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var enumRoot = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            if (enumRoot != null)
            {
                foreach (string vid in enumRoot.GetSubKeyNames())
                {
                    using var vidKey = enumRoot.OpenSubKey(vid);
                    if (vidKey == null) continue;
                    foreach (string inst in vidKey.GetSubKeyNames())
                    {
                        using var instKey = vidKey.OpenSubKey(inst);
                        if (instKey == null) continue;
                        // FriendlyName is preferred over DeviceDesc; if neither is a string, the
                        // description is empty and the port can come only from PortName.
                        string friendly = instKey.GetValue("FriendlyName") as string
                                          ?? instKey.GetValue("DeviceDesc") as string
                                          ?? "";
                        string? port = PortFromFriendly(friendly);
                        if (string.IsNullOrEmpty(port))
                        {
                            using var dev = instKey.OpenSubKey("Device Parameters");
                            port = dev?.GetValue("PortName") as string;
                        }
                        if (string.IsNullOrEmpty(port)) continue;
                        // 同口多条时，先到的非空描述不被覆盖
                        if (!map.TryGetValue(port, out var cur) || string.IsNullOrEmpty(cur))
                            map[port] = friendly ?? "";
                    }
                }
            }
        }
        catch { }
        // The map is cached even after an exception, so a partial result is served for the next
        // three seconds.
        _cache = map;
        _cacheAt = DateTime.UtcNow;
        return map;
    }

    static string? PortFromFriendly(string s)
    {
        // "USB-SERIAL CH340 (COM9)" / "USB 串行通信端口 (COM3)"
        if (string.IsNullOrEmpty(s)) return null;
        // LastIndexOf takes the last "(COM" group. For "USB-SERIAL CH340 (COM9)", lp points at
        // "(", rp points at ")", and inner is "COM9".
        int lp = s.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase);
        if (lp < 0) return null;
        int rp = s.IndexOf(')', lp);
        if (rp < 0) return null;
        string inner = s.Substring(lp + 1, rp - lp - 1);
        // This rejects text such as "(COM port)", where the brackets hold more than a port name.
        if (!IsComName(inner)) return null;
        return inner;
    }

    /// <summary>口名是否为 COMn（大小写不敏感）。</summary>
    static bool IsComName(string s)
    {
        // "COM" alone is rejected by the length check, and any non-digit after the prefix, such as
        // "COM1a", fails the loop.
        if (string.IsNullOrEmpty(s) || s.Length < 4) return false;
        if (!s.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) return false;
        for (int i = 3; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return false;
        return true;
    }

    static int ComNumber(string s)
    {
        if (!IsComName(s)) return -1;
        // The TryParse result is ignored; digits-only input normally parses, for example "COM12"
        // gives 12, and a value too large for int leaves n at 0.
        int.TryParse(s.AsSpan(3), out int n);
        return n;
    }

    /// <summary>友好描述是否像 USB 串口/开发板串口（CH3xx/CH9xx/CP210x/FTDI/PL2303/SiLabs/ESP32/通用 USB 串）</summary>
    public static bool IsUsbSerialFriendly(string? friendly)
    {
        if (string.IsNullOrEmpty(friendly)) return false;
        // Matching is a case-insensitive substring test, so "USB-SERIAL CH340" matches both
        // "usb-serial" and "ch340".
        string f = friendly.ToLowerInvariant();
        for (int i = 0; i < UsbHints.Length; i++)
            if (f.Contains(UsbHints[i])) return true;
        return false;
    }

    /// <summary>该口是否被标为 USB 转串口开发板芯片。</summary>
    public static bool LooksLikeBoard(string? port)
    {
        if (string.IsNullOrEmpty(port)) return false;
        // A port that is absent from the registry map is never treated as a board.
        return Map().TryGetValue(port!, out var f) && IsUsbSerialFriendly(f);
    }

    /// <summary>该口的设备描述（用于日志/状态栏；无则 null）。</summary>
    /// <param name="port">COM 口名</param>
    public static string? Describe(string? port)
    {
        // Whitespace-only descriptions are treated as having no description.
        if (!string.IsNullOrEmpty(port) && Map().TryGetValue(port!, out var f) && !string.IsNullOrWhiteSpace(f)) return f;
        return null;
    }

    /// <summary>
    /// 在「当前存在的 COM 口」集合里，挑描述像开发板的口中编号最大的一个（编号大通常是越新插的 USB 接口）；
    /// 未命中返回 null 交由调用方回退。
    /// </summary>
    /// <param name="presentPorts">当前实际存在的 COM 口集合</param>
    public static string? BestBoardPort(IEnumerable<string>? presentPorts)
    {
        if (presentPorts == null) return null;
        var map = Map();
        string? best = null; int bestNum = -1;
        foreach (var p in presentPorts)
        {
            // Names that are not COMn, and ports missing from the map, are skipped.
            if (IsComName(p) && map.TryGetValue(p, out var f) && IsUsbSerialFriendly(f))
            {
                int n = ComNumber(p);
                // The comparison is numeric, so between COM3 and COM12 the result is COM12; on
                // equal numbers the first port seen is kept.
                if (n > bestNum) { bestNum = n; best = p; }
            }
        }
        return best;
    }

    /// <summary>当前实际存在的 COM 口清单及描述（用于日志）。</summary>
    public static string ListForLog(IEnumerable<string>? presentPorts)
    {
        if (presentPorts == null) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var p in presentPorts)
        {
            // Entries are separated by a full-width semicolon, and each port is followed by its
            // description in full-width brackets.
            if (sb.Length > 0) sb.Append("；");
            string? d = Describe(p);
            sb.Append(p).Append(d == null ? "（无描述）" : "（" + d + "）");
        }
        return sb.ToString();
    }

    /// <summary>USB 转串口芯片/描述关键词（小写子串匹配）</summary>
    static readonly string[] UsbHints = new[]{
        "usb-serial", "usb serial", "usb 串行", "usb 串口",
        "ch340", "ch341", "ch343", "ch9101", "ch9102", "ch9340",
        "cp210", "silicon labs", "ftdi", "ft232", "ft231", "ft2232",
        "pl2303", "prolific", "esp32", "espressif", "jtag"
    };
}
