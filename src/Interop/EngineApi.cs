/*
 * Declares the native engine's P/Invoke surface, plus two managed helpers around its single
 * dispatch entry, Wm_Entry. All imports share one library name and the cdecl convention. The
 * structs use sequential layout, so their field order is the binary contract with the engine. Most
 * calls return an int status that EngineService compares with WmErrorCode.OK. Calls that fill
 * buffers take a caller-owned array and its capacity. Entry_SealOk and Entry_SealActivate build
 * the in/out structs for Wm_Entry and pin managed memory only for the length of the call.
 */
using System;
using System.Runtime.InteropServices;

namespace KeyMouseMapper.Interop
{
    /// <summary>引擎核心 P/Invoke（wm_api.h）。库名只写 "wm_engine"，由 <see cref="NativeEngineLoader"/> 解析到 .blob / .dll。</summary>
    public static class EngineApi
    {
        /// <summary>
        /// Every import names this same library, so changing it redirects all of them at once.
        /// </summary>
        private const string DllName = "wm_engine";
        /// <summary>
        /// All imports share this convention, and it must match the one the engine exports with.
        /// Otherwise arguments and return values are read from the wrong places.
        /// </summary>
        private const CallingConvention CC = CallingConvention.Cdecl;

        /// <summary>Wm_Entry 的封缄选择子；与引擎侧分派值一致。</summary>
        public const uint OP_SEAL_OK = 2953178371u;
        public const uint OP_SEAL_ACTIVATE = 3472046915u;

        /// <summary>
        /// Sequential layout keeps fields in declaration order, which is the order the engine reads
        /// them in. Adding, removing or reordering a field shifts every offset after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WmEntryIn
        {
            /// <summary>
            /// Address of caller memory that only has to stay valid while Wm_Entry runs;
            /// Entry_SealActivate pins a byte array to supply it.
            /// </summary>
            public IntPtr Buf;
            /// <summary>
            /// Byte count at Buf. It is zero, with Buf null, when the op takes no buffer, as in
            /// Entry_SealOk.
            /// </summary>
            public int N;
            /// <summary>
            /// Marshalled as a NUL-terminated ANSI string that exists only for the duration of the
            /// call.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)] public string S1;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WmEntryOut
        {
            public int V;
        }

        // ---- 生命周期 ----
        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Init(WmEventCallback onEvent, WmLogCallback onLog, IntPtr user);

        [DllImport(DllName, CallingConvention = CC)]
        public static extern void Wm_Shutdown();

        /// <summary>版本串（引擎持有的静态 char*）。</summary>
        [DllImport(DllName, CallingConvention = CC)]
        public static extern IntPtr Wm_Version();

        /// <summary>
        /// Returns a pointer into the engine; EngineService reads it with PtrToStringAnsi and never
        /// frees it.
        /// </summary>
        [DllImport(DllName, CallingConvention = CC)]
        public static extern IntPtr Wm_ErrorText(int code);

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_LastError();

        // ---- 运行 ----
        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Run_Start();

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Run_Stop();

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Run_IsRunning();

        /// <summary>
        /// EngineService presets the reserved array before calling, so a failed call still leaves a
        /// usable struct.
        /// </summary>
        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Stats_Get(out WmStats stats);

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Input_SetPassthrough(int mouse, int keyboard);

        // ---- 方案 / 宏 ----
        /// <summary>s.items 指向 s.count 个 WmComponent；引擎复制一份。</summary>
        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Scheme_Set(ref WmScheme scheme);

        /// <summary>填表头；把至多 s.capacity 个组件复制进 s.items，s.count 回写引擎里的组件总数。</summary>
        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Scheme_Get(ref WmScheme scheme);

        /// <summary>
        /// acts is copied to native memory only for the call. count must not exceed acts.Length;
        /// SetMacro passes acts.Length itself.
        /// </summary>
        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Macro_Set(int index, [In] WmMacroAct[] acts, int count, int loops, int stopVk, int triggerMode);

        // ---- 串口 ----
        /// <summary>可用串口名，以 '\n' 分隔、NUL 结尾；返回个数。</summary>
        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Serial_List([Out] byte[] buf, int cap);

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Serial_Open([MarshalAs(UnmanagedType.LPStr)] string port);

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Serial_Close();

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Serial_GetInfo(out WmDeviceInfo info);

        // ---- 指针 / 调试 ----
        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Pointer_GetMode();

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Pointer_GetPos(out double x, out double y, out int screenW, out int screenH);

        /// <summary>
        /// Fills up to cap entries and returns a count. GetDebugContacts treats zero or negative as
        /// none and clamps larger values to the array length.
        /// </summary>
        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Debug_GetContacts([Out] WmDebugContact[] buf, int cap);

        // ---- 手柄 ----
        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Gamepad_SetEnabled(int on);

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Gamepad_GetEnabled();

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Gamepad_Status();

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Gamepad_SetInvertLY(int invert);

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Gamepad_GetInvertLY();

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Gamepad_SetKeyMap(int buttonId, int vk);

        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Gamepad_GetKeyMap(int buttonId);

        // ---- 统一入口 / 封缄 ----
        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Entry(uint op, ref WmEntryIn input, ref WmEntryOut output);

        /// <summary>会话公钥（base64，NUL 结尾）。</summary>
        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Seal_Begin([Out] byte[] buf, int cap);

        /// <summary>封缄状态文字（UTF-8，至多 256 字节）。</summary>
        [DllImport(DllName, CallingConvention = CC)]
        public static extern int Wm_Seal_State([Out] byte[] buf, int cap);

        /// <summary>rc 0 = 调用成功；ok == 1 表示已封缄。</summary>
        public static int Entry_SealOk(out int ok)
        {
            // A zeroed input (null Buf, N 0, null S1) is passed as is.
            WmEntryIn input = default;
            WmEntryOut output = default;
            int rc = Wm_Entry(OP_SEAL_OK, ref input, ref output);
            // ok is copied even when rc is non-zero, so callers must check the return code before
            // trusting it.
            ok = output.V;
            return rc;
        }

        /// <summary>把服务端签发的票据与 vault 交给引擎；0 = 接受。</summary>
        public static int Entry_SealActivate(string ticket, byte[] vault)
        {
            // Rejected before any native call, so the engine never sees a null or empty vault.
            if (vault == null || vault.Length == 0) return -6;
            // Pinning keeps the array at a fixed address while the engine reads it through Buf.
            // The handle is freed in finally even if the call throws.
            var h = GCHandle.Alloc(vault, GCHandleType.Pinned);
            try
            {
                // A null ticket is sent as an empty string.
                WmEntryIn input = new WmEntryIn { Buf = h.AddrOfPinnedObject(), N = vault.Length, S1 = ticket ?? "" };
                WmEntryOut output = default;
                return Wm_Entry(OP_SEAL_ACTIVATE, ref input, ref output);
            }
            finally { h.Free(); }
        }
    }
}
