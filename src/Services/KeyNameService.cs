/*
 * Turns virtual-key codes, plus this program's mouse-wheel codes, into UI labels: a compact label,
 * a Chinese display label, and a caption for a component on the canvas. DisplayName checks its own
 * table and falls back to ShortName. ShortName tries the wheel ranges, then its table, then
 * computed names for digits, letters, numpad and function keys, and finally a hex form. Code 0
 * reads as unbound in both.
 */
using System;
using System.Collections.Generic;
using KeyMouseMapper.Models;

namespace KeyMouseMapper.Services;

public static class KeyNameService
{
    /// <summary>
    /// Holds only codes whose display label differs from the short label; any code missing here
    /// falls through to ShortName.
    /// </summary>
    private static readonly Dictionary<int, string> ChineseNames = new()
    {
        [0x01] = "鼠标左键",
        [0x02] = "鼠标右键",
        [0x04] = "鼠标中键",
        [0x05] = "鼠标侧键1",
        [0x06] = "鼠标侧键2",
        [0x08] = "退格",
        [0x09] = "Tab",
        [0x0D] = "回车",
        [0x10] = "Shift",
        [0x11] = "Ctrl",
        [0x12] = "Alt",
        [0x13] = "暂停",
        [0x14] = "大写锁定",
        [0x1B] = "Esc",
        [0x20] = "空格",
        [0x21] = "上一页",
        [0x22] = "下一页",
        [0x23] = "End",
        [0x24] = "Home",
        [0x25] = "左方向",
        [0x26] = "上方向",
        [0x27] = "右方向",
        [0x28] = "下方向",
        [0x2C] = "打印屏幕",
        [0x2D] = "插入",
        [0x2E] = "Delete",
        [0x5B] = "Win",
        [0x5C] = "Win",
        [0xA0] = "左Shift",
        [0xA1] = "右Shift",
        [0xA2] = "左Ctrl",
        [0xA3] = "右Ctrl",
        [0xA4] = "左Alt",
        [0xA5] = "右Alt"
    };

    /// <summary>
    /// Checked before the computed ranges, so an entry here overrides them; it mainly covers
    /// punctuation, modifiers and navigation keys that those ranges don't reach.
    /// </summary>
    private static readonly Dictionary<int, string> ShortNames = new()
    {
        [0x01] = "L-CLICK",
        [0x02] = "R-CLICK",
        [0x04] = "M-CLICK",
        [0x05] = "X1",
        [0x06] = "X2",
        [0x08] = "BACKSPACE",
        [0x09] = "TAB",
        [0x0D] = "ENTER",
        [0x10] = "SHIFT",
        [0x11] = "CTRL",
        [0x12] = "ALT",
        [0x13] = "PAUSE",
        [0x14] = "CAPS",
        [0x1B] = "ESC",
        [0x20] = "SPACE",
        [0x21] = "PGUP",
        [0x22] = "PGDN",
        [0x23] = "END",
        [0x24] = "HOME",
        [0x25] = "←",
        [0x26] = "↑",
        [0x27] = "→",
        [0x28] = "↓",
        [0x2C] = "PRTSC",
        [0x2D] = "INS",
        [0x2E] = "DEL",
        [0x5B] = "WIN",
        [0x5C] = "RWIN",
        [0x6A] = "NUM*",
        [0x6B] = "NUM+",
        [0x6D] = "NUM-",
        [0x6E] = "NUM.",
        [0x6F] = "NUM/",
        [0xA0] = "LSHIFT",
        [0xA1] = "RSHIFT",
        [0xA2] = "LCTRL",
        [0xA3] = "RCTRL",
        [0xA4] = "LALT",
        [0xA5] = "RALT",
        [0xBA] = ";",
        [0xBB] = "=",
        [0xBC] = ",",
        [0xBD] = "-",
        [0xBE] = ".",
        [0xBF] = "/",
        [0xC0] = "`",
        [0xDB] = "[",
        [0xDC] = "\\",
        [0xDD] = "]",
        [0xDE] = "'"
    };

    public static string ShortName(int vk)
    {
        // The wheel ranges are tested before any table because codes from 0x1000 up are not real
        // keys: 0x1005 gives wheel up and 0x1150 gives wheel down.
        if (vk == 0) return "未绑定";
        if (vk >= WHEEL_UP_MIN && vk < WHEEL_DOWN_MIN) return "滚轮↑";
        if (vk >= WHEEL_DOWN_MIN && vk < WHEEL_END) return "滚轮↓";
        if (ShortNames.TryGetValue(vk, out var s)) return s;
        // Digit and letter key codes equal their ASCII characters, so 0x41 prints as "A".
        if (vk >= '0' && vk <= '9') return ((char)vk).ToString();
        if (vk >= 'A' && vk <= 'Z') return ((char)vk).ToString();
        // Numpad 0–9 occupy 0x60–0x69: 0x63 gives "NUM3".
        if (vk >= 0x60 && vk <= 0x69) return "NUM" + (vk - 0x60);
        // 0x70 is F1, so 0x7B gives "F12", and the range stops at 0x87, "F24".
        if (vk >= 0x70 && vk <= 0x87) return "F" + (vk - 0x70 + 1);
        // Hex without padding: 0xE5 gives "VK 0xE5".
        return "VK 0x" + vk.ToString("X");
    }

    public static string DisplayName(int vk)
    {
        if (vk == 0) return "未绑定";
        if (vk >= WHEEL_UP_MIN && vk < WHEEL_DOWN_MIN) return "滚轮上";
        if (vk >= WHEEL_DOWN_MIN && vk < WHEEL_END) return "滚轮下";
        if (ChineseNames.TryGetValue(vk, out var cn)) return cn;
        return ShortName(vk);
    }

    public static bool IsMouseVk(int vk)
    {
        // Counts codes 0x01–0x06 inclusive, including 0x03, which no table names, plus the whole
        // wheel span 0x1000–0x11FF.
        return (vk >= MOUSE_MIN && vk <= MOUSE_MAX) || (vk >= WHEEL_UP_MIN && vk < WHEEL_END);
    }

    /// <summary>
    /// Joystick ignores KeyVk and adds KeyVk2 only when it is nonzero; View shows no key at all;
    /// types not listed show just the key.
    /// </summary>
    public static string CanvasLabel(ComponentModel c)
    {
        var sb = new System.Text.StringBuilder();
        switch (c.Type)
        {
            case ComponentType.Joystick:
                sb.Append("WASD");
                if (c.KeyVk2 != 0) sb.Append(" · 疾跑 ").Append(ShortName(c.KeyVk2));
                break;
            case ComponentType.View:
                sb.Append("鼠标移动 · 视角");
                break;
            case ComponentType.Fire:
                sb.Append(ShortName(c.KeyVk)).Append(" 开火");
                break;
            case ComponentType.Aim:
                sb.Append(ShortName(c.KeyVk)).Append(" 瞄准");
                break;
            case ComponentType.Skill:
                sb.Append(ShortName(c.KeyVk)).Append(" 技能");
                break;
            case ComponentType.ModeSwitch:
                sb.Append(ShortName(c.KeyVk));
                // Mode 1 and 2 each get their own suffix; any other value gets the generic switch
                // suffix.
                sb.Append(c.Mode == 1 ? " 切指针" : c.Mode == 2 ? " 切视角" : " 切换");
                break;
            case ComponentType.Macro:
                sb.Append(ShortName(c.KeyVk)).Append(" 宏");
                break;
            default:
                sb.Append(ShortName(c.KeyVk));
                break;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Each wheel direction owns a 0x100 block: up is 0x1000–0x10FF, down is 0x1100–0x11FF, and
    /// WHEEL_END is exclusive.
    /// </summary>
    private const int WHEEL_UP_MIN = 0x1000;
    private const int WHEEL_DOWN_MIN = 0x1100;
    private const int WHEEL_END = 0x1200;
    private const int MOUSE_MIN = 0x01;
    private const int MOUSE_MAX = 0x06;
}
