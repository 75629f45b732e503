/*
 * Decides whether mapping may start, then starts it. If the caller allows it and networking and
 * login are both on, it refreshes the engine's lease state and makes one lease attempt when the
 * engine does not report run permission. It then requires the v2 ticket path to be enabled and,
 * when v2 is required, a ticket to be obtained. A client file check comes next, and only when that
 * passes is the engine's RunStart called. Translate maps the engine's integer code to an Outcome
 * with a user-facing message, and ShowFailure turns a failed Result into a message box.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using KeyMouseMapper.Interop;

namespace KeyMouseMapper.Services
{
    /// <summary>
    /// 基础映射的大门：先取运行许可与客户端文件校验，再交给引擎开始映射，
    /// 并把引擎返回码翻译成给用户看的话。
    /// </summary>
    internal static class RunGateNative
    {
        /// <summary>
        /// Callers branch on this value. The -9 and -11 kinds can come either from the checks done
        /// here before the engine is called or from the engine's own return code.
        /// </summary>
        public enum Outcome
        {
            /// <summary>已开始映射。</summary>
            Started,
            /// <summary>未获得运行许可（-9）。</summary>
            DeniedNoLease,
            /// <summary>已经在运行（-7）。</summary>
            AlreadyRunning,
            /// <summary>引擎没响应 / 其它错误。</summary>
            EngineError,
            /// <summary>客户端文件校验未通过（-11）。</summary>
            DeniedRepack,
        }

        /// <summary>
        /// Code holds either the engine's return code or a code chosen here (-1, -2, -9, -11) for
        /// failures that never reached the engine. Message is empty only for Started.
        /// </summary>
        public struct Result
        {
            public int Code;
            public Outcome Kind;
            public string Message;
        }

        /// <summary>
        /// 申请一次"开始映射"：先取云端运行租约 / v2 票据，再做客户端文件校验，
        /// 都通过后才调用引擎开始映射。
        /// </summary>
        public static async Task<Result> RequestStartAsync(bool tryAcquireLeaseFirst = true)
        {
            // ----- 云端运行租约 -----
            if (tryAcquireLeaseFirst && AccountApi.EnableNetwork && AccountSession.LoggedOn)
            {
                RunLeaseClient.RefreshFromEngine();
                if (!RunLeaseClient.RunOk)
                {
                    // A failed attempt is ignored here. Its reason stays in
                    // RunLeaseClient.LastError and appears in the -9 message if the engine later
                    // refuses.
                    try { await RunLeaseClient.AcquireOnceAsync(AccountSession.Token); } catch { }
                }
            }
            // This runs even when tryAcquireLeaseFirst is false, so a disabled v2 switch blocks
            // every start.
            if (!RunLeaseV2.Enabled)
            {
                // v2 被临时关闭时不回退到旧路径，直接给出明确的理由，而不是静默失败。
                return new Result { Code = -9, Kind = Outcome.DeniedNoLease,
                    Message = "无法开始映射：新版授权入口已被临时关闭。\n" +
                              "该状态下不会回退到旧的自判路径，请在设置页重新打开后再试。" };
            }
            // When tryAcquireLeaseFirst is false, the ticket step is skipped and only the engine's
            // return code decides.
            if (RunLeaseV2.Required && tryAcquireLeaseFirst)
            {
                bool leased;
                // ConfigureAwait(true) resumes on the captured context. Any exception from
                // EnsureAsync counts as not leased.
                try { leased = await RunLeaseV2.EnsureAsync(AccountSession.Token).ConfigureAwait(true); }
                catch (Exception) { leased = false; RunLeaseV2.RefreshFromEngine(); }
                if (!leased)
                {
                    // Re-reading the v2 state here makes LastError and StateText in the message
                    // reflect this attempt.
                    RunLeaseV2.RefreshFromEngine();
                    return new Result { Code = -9, Kind = Outcome.DeniedNoLease,
                        Message = "无法开始映射：没有取得云端运行票据（v2）。\n原因：" +
                                  (string.IsNullOrEmpty(RunLeaseV2.LastError) ? "未知（服务端未签发）" : RunLeaseV2.LastError) +
                                  "\nv2 状态：" + RunLeaseV2.StateText +
                                  "\n请确认网络正常、账号未到期；若刚续时，请重新登录后再试。" };
                }
            }

            // 客户端文件校验
            var rep = RepackGuard.EnsureEvaluated(false);
            // A null report, or a check that is switched off, lets the start proceed. Only an
            // enabled check that failed blocks it.
            if (rep != null && rep.Enabled && !rep.Ok)
            {
                return new Result { Code = -11, Kind = Outcome.DeniedRepack,
                    Message = "无法开始映射：客户端文件异常，请重新下载完整安装包。\n检测结果：\n" + rep.ToDisplay() };
            }

            // ----- 引擎开始映射 -----
            int code;
            // Only a missing DLL or a missing entry point is caught here; any other exception from
            // RunStart reaches the caller.
            try { code = EngineService.Instance.RunStart(); }
            catch (DllNotFoundException)
            {
                return new Result { Code = -2, Kind = Outcome.EngineError,
                    Message = "引擎未加载（wm_engine.dll 缺失或被系统拦截）" };
            }
            catch (EntryPointNotFoundException)
            {
                return new Result { Code = -1, Kind = Outcome.EngineError,
                    Message = "引擎版本过旧（缺少统一入口），请重新下载安装" };
            }

            // The refresh happens after RunStart so that a -9 message shows the engine's current
            // lease state.
            RunLeaseClient.RefreshFromEngine();
            return Translate(code);
        }

        private static Result Translate(int code)
        {
            switch (code)
            {
                case 0:   return new Result { Code = code, Kind = Outcome.Started,       Message = "" };
                case -7:  return new Result { Code = code, Kind = Outcome.AlreadyRunning,
                              Message = "映射已经在运行。" };
                // The last line chosen: with no recorded lease error, SealReady picks between an
                // account hint and a seal hint that relies on the fingerprint printed above.
                // Otherwise the last lease error is shown.
                case -9:
                    return new Result
                    {
                        Code = code, Kind = Outcome.DeniedNoLease,
                        Message = "无法开始映射：运行许可不可用。\n" +
                                  "引擎状态：" + RunLeaseClient.StateText + "\n" +
                                  "封缄状态：" + (AccountSession.SealStateText ?? "未知") + "\n" +
                                  "引擎指纹：" + EngineFingerprint() + "\n" +
                                  "v2 票据：" + RunLeaseV2.StateText + "\n" +
                                  (string.IsNullOrEmpty(RunLeaseClient.LastError)
                                      ? (AccountSession.SealReady
                                          ? "请确认账号已登录且未到期；若刚续时，请重新登录后再试。"
                                          : "租约本身没问题，但**封缄（第二因子）**没有建立。\n" +
                                            "最常见原因：服务端白名单里没有上面这个引擎指纹——\n" +
                                            "需要服务端把它登记进封缄白名单；\n" +
                                            "也可以先退出登录再登录一次，让客户端重取一次封缄会话。")
                                      : "上次取租约：" + RunLeaseClient.LastError)
                    };
                case -5:  return new Result { Code = code, Kind = Outcome.EngineError,
                              Message = "当前没有任何方案组件。请先导入或新建方案。" };
                // This uses the cached report instead of re-evaluating, and falls back to a
                // generic line when there is none.
                case -11:
                {
                    var rep = RepackGuard.Report;
                    return new Result
                    {
                        Code = code, Kind = Outcome.DeniedRepack,
                        Message = "无法开始映射：客户端文件异常，请重新下载完整安装包。\n"
                                  + (rep != null ? rep.ToDisplay() : "引擎：客户端文件校验未通过。")
                                  + "\n引擎状态：" + EngineApiRepack.Status()
                    };
                }
                // For example, code -3 produces "错误码 -3：" followed by the engine's own text, or
                // 未知错误.
                default:  return new Result { Code = code, Kind = Outcome.EngineError,
                              Message = "引擎未能开始映射（错误码 " + code + "：" + EngineText(code) + "）" };
            }
        }
        /// <summary>
        /// The value is formatted as eight lowercase hex digits, so 0x1A2B becomes "00001a2b". Any
        /// failure yields a placeholder, because the value only feeds a message.
        /// </summary>
        private static string EngineFingerprint()
        {
            try
            {
                uint crc = EngineApiLease.Wm_Seal_TextCrc();
                return crc.ToString("x8");
            }
            catch { return "(读不到)"; }
        }

        private static string EngineText(int code)
        {
            try
            {
                var p = EngineApi.Wm_ErrorText(code);
                // A null pointer or any exception gives the same fallback text.
                return p != IntPtr.Zero ? (Marshal.PtrToStringAnsi(p) ?? "未知错误") : "未知错误";
            }
            catch { return "未知错误"; }
        }

        /// <summary>
        /// 把一次"开始映射"的失败结果以对话框形式告诉用户。
        /// </summary>
        public static void ShowFailure(Window owner, Result r)
        {
            try
            {
                // A Started result shows nothing, since its message is empty and it is neither
                // denial kind. AlreadyRunning still gets a dialog.
                if (r.Kind == Outcome.DeniedRepack)
                {
                    System.Windows.MessageBox.Show(owner, r.Message + "\n\n日志：" + RepackLog.FilePath,
                        "客户端文件异常", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (r.Kind == Outcome.DeniedNoLease)
                {
                    System.Windows.MessageBox.Show(owner, r.Message,
                        "运行许可不可用", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (!string.IsNullOrEmpty(r.Message))
                {
                    System.Windows.MessageBox.Show(owner, r.Message,
                        "无法开始映射", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch { /* UI 已死就静默,绝不把异常往上抛导致进程死 */ }
        }
    }
}
