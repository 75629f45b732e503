/*
 * Switches a gamepad mode on the engine and keeps that choice, an InvertLY setting and a
 * per-button key map in the current user's registry. Each setter calls the engine inside a try,
 * records in a support flag whether the call threw, and returns that flag. The *AndSave variants
 * write the registry whatever the engine did. ApplySaved and ApplyGamepadPrefs read the stored
 * values and push them to the engine, so they belong after the engine can accept calls. Registry
 * errors are swallowed and fall back to defaults.
 */
using System;
using KeyMouseMapper.Interop;
using Microsoft.Win32;

namespace KeyMouseMapper.Services;

public static class GamepadMode
{
    /// <summary>
    /// RegPath is a full path for Registry.GetValue/SetValue, while RegKeyMapSub is relative to
    /// HKEY_CURRENT_USER for OpenSubKey/CreateSubKey; both name the same key, and the key map sits
    /// in its GamepadKeyMap subkey.
    /// </summary>
    private const string RegPath = @"HKEY_CURRENT_USER\Software\可玩映射";
    private const string RegValue = "GamepadMode";
    private const string RegInvertLY = "GamepadInvertLY";
    private const string RegKeyMapSub = @"Software\可玩映射\GamepadKeyMap";

    /// <summary>
    /// Set by every SetEnabled call and false until the first one.
    /// </summary>
    public static bool EngineSupported { get; private set; }

    /// <summary>
    /// Passes 1 or 0 to the engine; any exception, including a missing entry point, becomes "not
    /// supported" instead of propagating. The return value is that support flag, not the mode now
    /// in effect.
    /// </summary>
    public static bool SetEnabled(bool on)
    {
        try
        {
            EngineApi.Wm_Gamepad_SetEnabled(on ? 1 : 0);
            EngineSupported = true;
        }
        catch (EntryPointNotFoundException)
        {
            EngineSupported = false;
        }
        catch
        {
            EngineSupported = false;
        }
        return EngineSupported;
    }

    /// <summary>
    /// False both when the engine reports anything other than 1 and when the call throws, so
    /// callers can't tell "off" from "unavailable".
    /// </summary>
    public static bool GetEnabledFromEngine()
    {
        try { return EngineApi.Wm_Gamepad_GetEnabled() == 1; }
        catch { return false; }
    }

    /// <summary>
    /// -1 means the engine call threw; any other value passes through unchanged.
    /// </summary>
    public static int Status()
    {
        try { return EngineApi.Wm_Gamepad_Status(); }
        catch { return -1; }
    }

    /// <summary>
    /// A missing value, a non-DWORD value (not boxed as int) or a read error all give 0, which
    /// ApplySaved treats as off.
    /// </summary>
    private static int ReadSaved()
    {
        try
        {
            var v = Registry.GetValue(RegPath, RegValue, 0);
            return v is int i ? i : 0;
        }
        catch { return 0; }
    }

    private static void WriteSaved(bool on)
    {
        try
        {
            Registry.SetValue(RegPath, RegValue, on ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
    }

    /// <summary>
    /// With nothing stored this turns the mode off.
    /// </summary>
    public static void ApplySaved()
    {
        SetEnabled(ReadSaved() != 0);
    }

    /// <summary>
    /// The registry is written even when the engine call failed, so the choice is still applied by
    /// the next ApplySaved.
    /// </summary>
    public static bool SetAndSave(bool on)
    {
        bool r = SetEnabled(on);
        WriteSaved(on);
        return r;
    }

    public static bool YInvertSupported { get; private set; }

    public static bool KeyMapSupported { get; private set; }

    /// <summary>
    /// An entry's index is the button id sent to the engine and the value name under the key map
    /// subkey, and the length (16) bounds every key-map loop; reordering entries changes which
    /// stored key belongs to which button.
    /// </summary>
    public static readonly string[] ButtonNames =
    {
        "DPadUp 十字上", "DPadDown 十字下", "DPadLeft 十字左", "DPadRight 十字右",
        "Start", "Back", "L3 左摇杆按下", "R3 右摇杆按下",
        "LB 左肩键", "RB 右肩键", "A", "B", "X", "Y",
        "LT 左扳机", "RT 右扳机"
    };


    /// <summary>
    /// Runs the engine call, reports success through the supported callback, and returns the same
    /// bool; any exception counts as failure.
    /// </summary>
    private static bool Api(Action call, Action<bool> supported)
    {
        try { call(); supported(true); return true; }
        catch (EntryPointNotFoundException) { supported(false); return false; }
        catch { supported(false); return false; }
    }

    public static bool SetInvertLY(int invert)
    {
        return Api(() => EngineApi.Wm_Gamepad_SetInvertLY(invert), v => YInvertSupported = v);
    }

    public static int GetInvertLYFromEngine()
    {
        try { return EngineApi.Wm_Gamepad_GetInvertLY(); }
        catch { return -1; }
    }

    /// <summary>
    /// buttonId and vk go to the engine unchecked; vk 0 is what ReadKeyMapSaved yields for a button
    /// with nothing stored.
    /// </summary>
    public static bool SetKeyMap(int buttonId, int vk)
    {
        return Api(() => EngineApi.Wm_Gamepad_SetKeyMap(buttonId, vk), v => KeyMapSupported = v);
    }

    public static int GetKeyMapFromEngine(int buttonId)
    {
        try { return EngineApi.Wm_Gamepad_GetKeyMap(buttonId); }
        catch { return -1; }
    }

    /// <summary>
    /// Unlike the mode flag, a missing or unreadable value defaults to 1.
    /// </summary>
    public static int ReadInvertLYSaved()
    {
        try
        {
            var v = Registry.GetValue(RegPath, RegInvertLY, null);
            return v is int i ? i : 1;
        }
        catch { return 1; }
    }

    public static void WriteInvertLYSaved(int invert)
    {
        try { Registry.SetValue(RegPath, RegInvertLY, invert, RegistryValueKind.DWord); }
        catch { }
    }

    /// <summary>
    /// Always returns ButtonNames.Length entries. Values are named "0".."15" by index, and a slot
    /// keeps 0 when its value is absent or not a DWORD, when the subkey is missing, or when a read
    /// throws.
    /// </summary>
    public static int[] ReadKeyMapSaved()
    {
        var map = new int[ButtonNames.Length];
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegKeyMapSub);
            if (key != null)
            {
                for (int i = 0; i < map.Length; i++)
                {
                    if (key.GetValue(i.ToString()) is int v) map[i] = v;
                }
            }
        }
        catch { }
        return map;
    }

    public static void WriteKeyMapSaved(int[] map)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegKeyMapSub);
            // Writes min(map length, 16) values; a null map writes none, but the subkey is still
            // created. Entries past index 15 are ignored.
            for (int i = 0; i < (map?.Length ?? 0) && i < ButtonNames.Length; i++)
                key.SetValue(i.ToString(), map[i], RegistryValueKind.DWord);
        }
        catch { }
    }

    public static void ApplyGamepadPrefs()
    {
        // Writing the value back after applying it stores the default 1 explicitly the first time
        // nothing was saved.
        int inv = ReadInvertLYSaved();
        SetInvertLY(inv);
        WriteInvertLYSaved(inv);

        int[] map = ReadKeyMapSaved();
        // All 16 slots are sent, including zeros for unset buttons; KeyMapSupported ends up
        // reflecting the last call.
        for (int i = 0; i < ButtonNames.Length; i++) SetKeyMap(i, map[i]);
    }

    public static bool SetInvertLYAndSave(int invert)
    {
        bool r = SetInvertLY(invert);
        WriteInvertLYSaved(invert);
        return r;
    }

    public static bool SetKeyMapAndSave(int[] map)
    {
        bool ok = true;
        for (int i = 0; i < ButtonNames.Length && i < (map?.Length ?? 0); i++)
            ok &= SetKeyMap(i, map[i]);
        // The map is saved even if some engine calls failed.
        WriteKeyMapSaved(map);
        return ok;
    }
}
