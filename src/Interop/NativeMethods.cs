/*
 * Holds Win32 bindings for window appearance and IME association, wrapping the DWM dark-title-bar
 * call so that failure is silent.
 */
using System;
using System.Runtime.InteropServices;

namespace KeyMouseMapper.Interop
{
    public static class NativeMethods
    {
        /// <summary>
        /// Attribute id handed to `DwmSetWindowAttribute`; the value 1 sent with it turns dark mode
        /// on.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        [DllImport("dwmapi.dll", SetLastError = false)]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>将窗口与 IME 输入上下文解绑/重绑。
        /// ImmAssociateContext(hWnd, NULL) 解绑后输入仅走顶层键盘钩子。</summary>
        [DllImport("imm32.dll", SetLastError = false)]
        public static extern IntPtr ImmAssociateContext(IntPtr hWnd, IntPtr hIMC);

        /// <summary>将标题栏切换为系统暗色模式（Win10 1903+/Win11有效，旧版无副作用）</summary>
        public static void EnableDarkTitleBar(IntPtr hwnd)
        {
            try
            {
                int v = 1;
                // The HRESULT is ignored. The empty `catch` also swallows load failures such as
                // `DllNotFoundException`, so calling this can never break window setup.
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref v, sizeof(int));
            }
            catch { }
        }
    }
}
