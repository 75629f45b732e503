/*
 * Detaches the input method context from one WPF window while a key is being captured and
 * reattaches it afterwards. Suspend and Restore must be paired; the two static fields carry the
 * window handle and the saved context from one call to the other.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using KeyMouseMapper.Interop;

namespace KeyMouseMapper.Services;

internal static class ImeCaptureGuard
{
    public const int VK_PROCESSKEY = 0xE5;
    public const int VK_PACKET = 0xE7;
    public const int VK_NONAME = 0xFC;


    public const string ImeHint = "请切换到英文输入法，或关闭中文输入法后再绑定";

    private static IntPtr _hwnd;
    private static IntPtr _savedHimc;

    /// <summary>
    /// These three codes are treated as input-method placeholders rather than the key the user
    /// actually pressed.
    /// </summary>
    public static bool IsImePlaceholderVk(int vk)
    {
        return vk == VK_PROCESSKEY || vk == VK_PACKET || vk == VK_NONAME;
    }

    public static void Suspend(Window wnd)
    {
        // A second Suspend before Restore is ignored, so the context saved by the first is the one
        // put back.
        if (wnd == null || _hwnd != IntPtr.Zero) return;
        try
        {
            var hwnd = new WindowInteropHelper(wnd).Handle;
            if (hwnd == IntPtr.Zero) return;
            // Associating a zero context returns the previous one, kept here for Restore.
            _savedHimc = NativeMethods.ImmAssociateContext(hwnd, IntPtr.Zero);
            _hwnd = hwnd;
        }
        catch
        {
            _hwnd = IntPtr.Zero;
            _savedHimc = IntPtr.Zero;
        }
    }

    public static void Restore()
    {
        if (_hwnd == IntPtr.Zero) return;
        try { NativeMethods.ImmAssociateContext(_hwnd, _savedHimc); }
        catch { }
        finally
        {
            _hwnd = IntPtr.Zero;
            _savedHimc = IntPtr.Zero;
        }
    }
}
