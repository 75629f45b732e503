/*
 * Declares the P/Invoke surface of the native `wm_engine` library for the lease domain. Every
 * binding uses the cdecl convention. Most output-producing calls take a caller-allocated byte
 * array plus its capacity, and the native side fills it; `Utf8Z` turns such a zero-terminated
 * result into a string. The `Entry_` wrappers reach the begin, feed and ok operations through the
 * single `EngineApi.Wm_Entry` dispatcher instead. Each wrapper packs its arguments into
 * `WmEntryIn`, passes one of the `OP_LEASE_*` opcodes, and reads any result back from
 * `WmEntryOut`.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace KeyMouseMapper.Interop
{
    /// <summary>授权租约领域 EngineApi（§5.6）。与 EngineApi.cs / EngineApiRunCsv.cs 分离：新领域不改旧入口。</summary>
    public static class EngineApiLease
    {
        /// <summary>
        /// Every binding in this class resolves from this one library name, so changing it
        /// redirects all of them at once.
        /// </summary>
        private const string DllName = "wm_engine";
        private const CallingConvention CC = CallingConvention.Cdecl;

        /// <summary>
        /// Opcodes passed as the first argument of `EngineApi.Wm_Entry`; each `Entry_` wrapper
        /// below uses exactly one of them.
        /// </summary>
        public const uint OP_LEASE_BEGIN = 1545480823u;
        public const uint OP_LEASE_FEED = 2637476102u;
        public const uint OP_LEASE_OK = 1106297832u;

        /// <summary>
        /// The caller owns `outReqB64` and passes its size as `cap`; `[Out]` copies what native
        /// code wrote back into the managed array.
        /// </summary>
        [DllImport(DllName, EntryPoint = "Wm_Lease_Begin", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_Lease_Begin([Out] byte[] outReqB64, int cap);

        [DllImport(DllName, EntryPoint = "Wm_Lease_Feed", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_Lease_Feed([MarshalAs(UnmanagedType.LPStr)] string lease);

        /// <summary>设置稳定机器指纹（硬件/用户派生，禁止 MachineName 兜底）。</summary>
        [DllImport(DllName, EntryPoint = "Wm_Lease_SetDeviceId", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_Lease_SetDeviceId([MarshalAs(UnmanagedType.LPStr)] string deviceId);

        [DllImport(DllName, EntryPoint = "Wm_Lease_RunOk", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_Lease_RunOk();

        [DllImport(DllName, EntryPoint = "Wm_Lease_State", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_Lease_State([Out] byte[] outBuf, int cap);

        [DllImport(DllName, EntryPoint = "Wm_Lease_ExpiresAt", ExactSpelling = true, CallingConvention = CC)]
        public static extern ulong Wm_Lease_ExpiresAt();

        [DllImport(DllName, EntryPoint = "Wm_Lease_Identity", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_Lease_Identity([Out] byte[] outBuf, int cap);

        [DllImport(DllName, EntryPoint = "Wm_Lease_PeekNonceHex", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_Lease_PeekNonceHex([Out] byte[] outBuf, int cap);

        [DllImport(DllName, EntryPoint = "Wm_R56_Arc_Protect", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_R56_Arc_Protect([In] byte[] plain, int plainLen, [Out] byte[] outBuf, int outCap);

        [DllImport(DllName, EntryPoint = "Wm_R56_Arc_Unprotect", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_R56_Arc_Unprotect([In] byte[] blob, int blobLen, [Out] byte[] outBuf, int outCap);

        /// <summary>
        /// These two bindings omit `ExactSpelling`, so with the default ANSI character set the
        /// runtime may also try an 'A'-suffixed export name while resolving them.
        /// </summary>
        [DllImport(DllName, EntryPoint = "Wm_Seal_TextCrc", CallingConvention = CC)]
        public static extern uint Wm_Seal_TextCrc();

        [DllImport(DllName, EntryPoint = "Wm_Seal_Ok", CallingConvention = CC)]
        public static extern int Wm_Seal_Ok();

        // ======== 授权门 v2.0（§5.6 EngineApiLease 扩展） ========
        // Wm_LeaseV2_* 以显式 EntryPoint 直绑

        [DllImport(DllName, EntryPoint = "Wm_LeaseV2_Require", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_LeaseV2_Require(int on);

        [DllImport(DllName, EntryPoint = "Wm_LeaseV2_SetDeviceId", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_LeaseV2_SetDeviceId([MarshalAs(UnmanagedType.LPStr)] string deviceId);

        [DllImport(DllName, EntryPoint = "Wm_LeaseV2_Now", ExactSpelling = true, CallingConvention = CC)]
        public static extern long Wm_LeaseV2_Now();

        [DllImport(DllName, EntryPoint = "Wm_LeaseV2_SetUiSha", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_LeaseV2_SetUiSha([MarshalAs(UnmanagedType.LPStr)] string uiSha256);

        [DllImport(DllName, EntryPoint = "Wm_LeaseV2_Sign", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_LeaseV2_Sign([MarshalAs(UnmanagedType.LPStr)] string message, [Out] byte[] outB64, int cap);

        [DllImport(DllName, EntryPoint = "Wm_LeaseV2_Install", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_LeaseV2_Install([MarshalAs(UnmanagedType.LPStr)] string ticket);

        /// <summary>
        /// Validity, expiry and remaining seconds come back through the three `out` parameters,
        /// separately from the returned code.
        /// </summary>
        [DllImport(DllName, EntryPoint = "Wm_LeaseV2_Status", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_LeaseV2_Status(out int valid, out long expiresAt, out int remainSec);

        [DllImport(DllName, EntryPoint = "Wm_LeaseV2_NeedRenew", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_LeaseV2_NeedRenew();

        [DllImport(DllName, EntryPoint = "Wm_LeaseV2_Clear", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_LeaseV2_Clear();

        [DllImport(DllName, EntryPoint = "Wm_LeaseV2_State", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_LeaseV2_State([Out] byte[] outBuf, int cap);

        // -------- Entry 风格便捷封装 --------

        public static int Entry_LeaseBegin(byte[] outReqB64, int cap)
        {
            // Rejects a null buffer or a non-positive capacity with -6 before pinning or calling
            // native code.
            if (outReqB64 == null || cap <= 0) return -6;
            // Pinning keeps the garbage collector from moving the array while native code writes
            // through the raw address in `Buf`. The `finally` releases the pin even if `Wm_Entry`
            // throws.
            var h = GCHandle.Alloc(outReqB64, GCHandleType.Pinned);
            try
            {
                // `N` carries `cap` as the writable size behind `Buf`.
                EngineApi.WmEntryIn input = new EngineApi.WmEntryIn
                {
                    Buf = h.AddrOfPinnedObject(),
                    N = cap
                };
                EngineApi.WmEntryOut output = default;
                return EngineApi.Wm_Entry(OP_LEASE_BEGIN, ref input, ref output);
            }
            finally { h.Free(); }
        }

        public static int Entry_LeaseFeed(string lease)
        {
            // A null lease is sent as an empty string, so `S1` is never null when it reaches the
            // native dispatcher.
            EngineApi.WmEntryIn input = new EngineApi.WmEntryIn { S1 = lease ?? "" };
            EngineApi.WmEntryOut output = default;
            return EngineApi.Wm_Entry(OP_LEASE_FEED, ref input, ref output);
        }

        public static int Entry_LeaseOk(out int value)
        {
            EngineApi.WmEntryIn input = default;
            EngineApi.WmEntryOut output = default;
            // `value` is copied from `output.V` whatever `rc` is, so callers must check `rc`
            // before trusting `value`.
            int rc = EngineApi.Wm_Entry(OP_LEASE_OK, ref input, ref output);
            value = output.V;
            return rc;
        }

        /// <summary>
        /// Decodes bytes up to the first zero. For example, {0x41, 0x42, 0x00, 0x43} gives "AB".
        /// With no zero byte the whole buffer is decoded, and a null buffer gives "".
        /// </summary>
        public static string Utf8Z(byte[] buf)
        {
            if (buf == null) return "";
            int n = Array.IndexOf(buf, (byte)0);
            if (n < 0) n = buf.Length;
            return Encoding.UTF8.GetString(buf, 0, n);
        }
    }
}
