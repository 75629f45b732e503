/*
 * Binds the repack-confirmation functions of `wm_engine`: one switches the requirement on or off,
 * one records a verdict with a detail string, and one reports status. `Status()` wraps the status
 * read and degrades every failure to an empty string.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace KeyMouseMapper.Interop
{
    /// <summary>打包确认领域 EngineApi（Repack）：独立成文件——新领域不改旧入口。
    /// Wm_Repack_Require 开关打包确认；Wm_Repack_SetVerdict 写入结论；
    /// Wm_Repack_Status 输出 UTF-8 零结尾状态串。</summary>
    public static class EngineApiRepack
    {
        private const string DllName = "wm_engine";
        private const CallingConvention CC = CallingConvention.Cdecl;

        [DllImport(DllName, EntryPoint = "Wm_Repack_Require", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_Repack_Require(int on);

        [DllImport(DllName, EntryPoint = "Wm_Repack_SetVerdict", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_Repack_SetVerdict(int ok, [MarshalAs(UnmanagedType.LPStr)] string detail);

        [DllImport(DllName, EntryPoint = "Wm_Repack_Status", ExactSpelling = true, CallingConvention = CC)]
        public static extern int Wm_Repack_Status([Out] byte[] outBuf, int cap);

        /// <summary>打包状态串（宿主展示用）。
        /// 失败/空时返回空串，不抛异常。</summary>
        public static string Status()
        {
            try
            {
                // A fixed 512-byte buffer is used. Any non-zero return code yields "" rather than
                // whatever partial bytes were written.
                byte[] buf = new byte[512];
                if (Wm_Repack_Status(buf, buf.Length) != 0) return "";
                // Same zero-terminator scan as `EngineApiLease.Utf8Z`: text stops at the first
                // zero byte, or runs to the end of the buffer if none exists.
                int n = Array.IndexOf(buf, (byte)0);
                if (n < 0) n = buf.Length;
                return Encoding.UTF8.GetString(buf, 0, n);
            }
            catch { return ""; }
        }
    }
}
