/*
 * Keeps a UI-side mirror of the engine's v2 run-lease state, and fetches or renews signed tickets
 * from the server for the engine to install. Arm registers the device id and the UI hash with the
 * engine and turns enforcement on. EnsureAsync runs a two-step start/complete exchange in which
 * the engine signs the server nonce, while RenewAsync reuses the cached ticket. StartLoop runs
 * LoopAsync in the background, which polls engine status and calls RenewAsync or EnsureAsync with
 * backoff. Shared static fields are guarded by Gate, and both network paths end by refreshing the
 * mirror and raising Changed.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using KeyMouseMapper.Interop;

namespace KeyMouseMapper.Services
{
    /// <summary>
    /// 运行身份（run lease）的 v2 客户端 R57-P3。
    ///
    /// 说明：
    /// - v2 启用的**真正门控在引擎**（WM_LEASE_V2_TICKET 验签 + wm_lease_v2_required）。
    /// - 本类只做两件事：①UI 侧展示/自检的状态镜像；②向引擎索取票据 / 续租并交给引擎。
    /// - 引擎不可用时（DLL 缺失、旧版引擎不支持 v2）描述为“不可用”，**绝不**回退到旧的 Client 自判。
    /// - 引擎拒绝 v2（缺失/过期/错误）时，X100 路径**失败关闭**。
    /// </summary>
    public static class RunLeaseV2
    {
        /// <summary>
        /// Return codes from the engine's v2 calls; V2CodeText maps each one to a message, and
        /// Install reports a nonzero code through it.
        /// </summary>
        public const int OK = 0;
        public const int ERR_BAD_PARAM = -1;
        public const int ERR_NOT_INIT = -2;
        public const int ERR_SIG = -3;
        public const int ERR_BIND = -4;
        public const int ERR_EXPIRED = -5;
        public const int ERR_ACCOUNT = -6;
        public const int ERR_KEY = -7;

        // ===== 镜像状态 =====
        public static bool Enabled { get; private set; } = true;      // 临时开关
        /// <summary>
        /// Mirrors of engine state written by RefreshFromEngine; StateText keeps its last value
        /// when reading the engine text throws or returns nonzero.
        /// </summary>
        public static string StateText { get; private set; } = "未取 v2 票据";
        public static long ExpiresAt { get; private set; }
        public static int RemainSec { get; private set; }
        public static bool TicketValid { get; private set; }
        /// <summary>
        /// Reports whether Arm or SetEnabled(false) left engine enforcement on; it reads _everArmed
        /// under Gate, while LooksRunnable and StatusLine read the field directly.
        /// </summary>
        public static bool Required { get { lock (Gate) return _everArmed; } }
        public static bool EngineSupportsV2 { get { lock (Gate) return _engineHasV2; } }
        public static string LastError { get; private set; } = "";
        /// <summary>
        /// Reset to false at the start of EnsureAsync and RenewAsync, and set only on a 401 status
        /// or an UNAUTHORIZED code; LoopAsync uses it to count consecutive auth failures.
        /// </summary>
        public static bool LastFailureWasAuth { get; private set; }   // 最近一次失败是否 401
        /// <summary>
        /// Raised from the finally blocks of EnsureAsync and RenewAsync, after the mirror has been
        /// refreshed.
        /// </summary>
        public static event Action Changed;

        private static readonly object Gate = new object();
        private static string _ticket = "";
        /// <summary>
        /// Seconds before expiry at which renewal is due, as last given by the server; Install
        /// substitutes 300 for a zero or negative value, and only RenewHint reads it.
        /// </summary>
        private static int _renewAfter = 300;
        private static bool _everArmed;
        private static bool _engineHasV2;

        /// <summary>
        /// Subscriber exceptions are swallowed so that a failing handler cannot throw out of the
        /// finally blocks that call this.
        /// </summary>
        private static void Raise() { try { Changed?.Invoke(); } catch { } }

        // ===== 启用 / 停用 v2 强制 =====
        /// <summary>后台续租循环是否仍在运行。</summary>
        internal static bool LoopRunningForTest { get { lock (Gate) return _loop != null && !_loop.IsCompleted; } }

        /// <summary>向引擎登记设备指纹 / UI 哈希并开启 v2 强制。成功返回 true。</summary>
        public static bool Arm()
        {
            lock (Gate)
            {
                try
                {
                    // The device id is registered first; a nonzero result means the engine has the
                    // v2 API but refused the id, so the engine is marked v2-capable and the armed
                    // flag is left as it was.
                    int rcDev = EngineApiLease.Wm_LeaseV2_SetDeviceId(DeviceId.Value);
                    if (rcDev != 0)
                    {
                        LastError = "设备指纹非法（引擎返回 " + rcDev + "）";
                        _engineHasV2 = true;
                        return false;
                    }
                    string ui = UiIdentity.UiSha256;
                    // The UI hash is passed to the engine only when it is exactly 64 characters
                    // long.
                    if (ui.Length == 64) EngineApiLease.Wm_LeaseV2_SetUiSha(ui);
                    int rc = EngineApiLease.Wm_LeaseV2_Require(1);
                    _engineHasV2 = true;
                    // Enforcement counts as on only when Require(1) returns 0; a later success
                    // clears an earlier refusal message but keeps any other error text.
                    _everArmed = rc == 0;
                    if (!_everArmed) LastError = "引擎拒绝启用 v2（返回 " + rc + "）";
                    else if (LastError.StartsWith("引擎拒绝启用")) LastError = "";
                }
                catch (EntryPointNotFoundException)
                {
                    // A missing entry point is treated as an engine without v2, so nothing counts
                    // as armed and LooksRunnable falls through to its compatibility branch.
                    _engineHasV2 = false;     // 旧版引擎：完全没有 v2 接口
                    _everArmed = false;
                    LastError = "";            // 状态栏显示“旧引擎不支持 v2”
                }
                catch (DllNotFoundException)
                {
                    _engineHasV2 = false;
                    _everArmed = false;
                }
                catch (Exception ex)
                {
                    // Any other failure returns false without changing the capability flags, and
                    // it skips the status refresh below.
                    LastError = "启用 v2 失败：" + ex.Message;
                    return false;
                }
            }
            // The refresh runs outside Gate, and the returned flag is read after it without the
            // lock.
            RefreshFromEngine();
            return _everArmed;
        }

        /// <summary>清掉引擎票据并关闭强制（仅测试 / 引擎重启场景）。</summary>
        public static void Disarm()
        {
            // The renewal loop is cancelled first, and then the engine ticket and enforcement are
            // cleared.
            StopLoop();
            lock (Gate)
            {
                // Engine errors are ignored so that the local flags below are reset even when the
                // engine is missing.
                try { EngineApiLease.Wm_LeaseV2_Clear(); EngineApiLease.Wm_LeaseV2_Require(0); } catch { }
                _everArmed = false;
                _ticket = "";
            }
            RefreshFromEngine();
        }

        /// <summary>临时关闭 / 打开 v2 入口。关闭后既不取票据也不续租，方便排障。</summary>
        public static void SetEnabled(bool on)
        {
            // Switching off keeps engine enforcement on and drops the ticket, so LooksRunnable
            // returns false; switching on clears the error and re-runs Arm.
            lock (Gate) Enabled = on;
            if (!on)
            {
                // R57-P3 验收修复：临时关闭 v2 时，**仍保留引擎 v2 强制**（清票据、不关强制），
                // 否则会绕过 lease v2 直接启动 X100 run worker。
                // 这里停掉 Client 续租循环，把入口锁成“策略关闭状态”，**绝不触碰旧路径**。
                try
                {
                    // Enforcement is re-asserted only when the engine is known to support v2 or
                    // was armed; Clear followed by Require(1) leaves the engine enforcing with no
                    // ticket.
                    if (_engineHasV2 || _everArmed)
                    {
                        EngineApiLease.Wm_LeaseV2_Clear();     // 清掉引擎票据（不发任何网络请求）
                        EngineApiLease.Wm_LeaseV2_Require(1);  // 显式保持引擎 v2 强制 ON
                        _everArmed = true;
                    }
                }
                catch { } // 引擎不可用：仅停续租；不回退旧自判
                // The loop is stopped and the cached ticket dropped even when the engine calls
                // above threw.
                StopLoop();
                lock (Gate) _ticket = "";
                LastError = "新版授权入口已被临时关闭（不会回退旧的自判路径）";
            }
            else
            {
                LastError = "";
                // Arm refreshes the mirror itself, so on this path the refresh below runs a second
                // time.
                Arm();
            }
            RefreshFromEngine();
        }

        // ===== 状态读取 =====
        public static void RefreshFromEngine()
        {
            // Validity, expiry and remaining seconds come from one engine call; if it throws, the
            // mirror is reset to invalid with zero times and the state text is not read.
            int valid = 0; long exp = 0; int rem = 0;
            try { EngineApiLease.Wm_LeaseV2_Status(out valid, out exp, out rem); }
            catch { TicketValid = false; ExpiresAt = 0; RemainSec = 0; return; }
            TicketValid = valid != 0;
            ExpiresAt = exp; RemainSec = rem;
            try
            {
                // The engine writes a zero-terminated UTF-8 string into a 512-byte buffer, and
                // StateText is replaced only when the call returns 0.
                var b = new byte[512];
                if (EngineApiLease.Wm_LeaseV2_State(b, b.Length) == 0)
                    StateText = EngineApiLease.Utf8Z(b);
            }
            catch { }
        }

        /// <summary>是否该在后台续租了（剩余 ≤ renew_after_sec）。</summary>
        public static bool NeedRenew()
        {
            // Any engine failure counts as not needing renewal.
            try { return EngineApiLease.Wm_LeaseV2_NeedRenew() != 0; }
            catch { return false; }
        }

        /// <summary>引擎是否已具备可启动 X100 的 v2 条件。
        /// 引擎不支持 v2 或强制未开 → 沿旧链路（兼容未升级的引擎）；
        /// 强制已开 → 必须票据有效才放行，否则严格失败关闭。</summary>
        public static bool LooksRunnable()
        {
            // The enabled check comes first, so a disabled entry blocks the run even when
            // enforcement was never armed; when armed, the result is the mirrored TicketValid,
            // which is only as fresh as the last RefreshFromEngine.
            if (!Enabled) return false;                 // 工程开关关 → 失败关闭（不回退旧自判）
            if (!_everArmed) return true;               // 强制未开：兼容未升级的引擎
            return TicketValid;
        }

        public static string StatusLine()
        {
            if (!Enabled) return "新版授权：已临时关闭（不会回退旧的自判路径）";
            if (!_everArmed) return "新版授权：未启用（旧客户端路径）";
            // Remaining time is split into whole minutes and seconds; for example, RemainSec 125
            // gives 2 分 5 秒.
            if (TicketValid)
                return "新版授权：票据有效 · 剩余 " + (RemainSec / 60) + " 分 " + (RemainSec % 60) + " 秒"
                     + "（" + RenewHint() + "）";
            return "新版授权：无有效票据" + (string.IsNullOrEmpty(LastError) ? "" : " · " + LastError);
        }

        private static string RenewHint()
        {
            int ra; lock (Gate) ra = _renewAfter;
            // Shows the auto-renew hint while more than the renew threshold remains and the
            // renewing hint at or below it; with the default 300, 301 seconds left shows the
            // former.
            return RemainSec > ra ? "到期前自动续租" : "续租中";
        }

        // ===== 网络 =====
        public static async Task<bool> EnsureAsync(string token, bool force = false)
        {
            // Unless forced, a valid ticket that does not yet need renewal returns true with no
            // network call; the checks after that fail before any request and leave a LastError
            // message.
            LastFailureWasAuth = false;
            RefreshFromEngine();
            if (!force && TicketValid && !NeedRenew()) { LastError = ""; return true; }
            if (!Enabled) { LastError = "新版授权入口已被临时关闭"; return false; }
            if (!AccountApi.EnableNetwork) { LastError = "测试模式（已禁网）：无法取得 v2 票据"; return false; }
            if (string.IsNullOrEmpty(token)) { LastError = "未登录：无 token"; return false; }
            if (!AccountApi.EnableNetwork) return false;
            try
            {
                // All three identity values are sent to the server and bound into the signed
                // message, so no request is made when any of them is missing.
                if (!UiIdentity.Complete)
                {
                    LastError = "本机身份不完整（build_id / engine_sha / ui_sha 缺失），无法取得 v2 票据";
                    return false;
                }
                string dev = DeviceId.Value;
                string build = UiIdentity.BuildId, eh = UiIdentity.EngineSha256, uh = UiIdentity.UiSha256;
                string client = ClientVersion();
                // The start step yields a session id and a nonce; a null result carries the
                // transport error text in err.
                var (start, err, code) = await RunLeaseApi.V2StartAsync(
                    token, dev, AccountSession.Current?.Username ?? "", build, eh, uh, client).ConfigureAwait(false);
                if (start == null) { LastError = err; return false; }
                // A 401 status or an UNAUTHORIZED code is flagged as an auth failure, so that the
                // loop counts it separately from other errors.
                if (code == (int)System.Net.HttpStatusCode.Unauthorized
                    || string.Equals(start.Code, "UNAUTHORIZED", StringComparison.OrdinalIgnoreCase))
                { LastFailureWasAuth = true; LastError = RunLeaseApi.ErrText("UNAUTHORIZED", start.Msg); return false; }
                if (string.IsNullOrEmpty(start.SessionId) || string.IsNullOrEmpty(start.Nonce))
                { LastError = RunLeaseApi.ErrText(start.Code, start.Msg); return false; }

                long now = NowUnix();
                // The engine signs nonce, device id, engine hash, UI hash, build id and the
                // current time joined by '|', for example n|d|e|u|b|12345, with the time in
                // invariant culture; the complete call sends the same now value.
                string msg = string.Join("|", new[] { start.Nonce, dev, eh, uh, build,
                                                      now.ToString(CultureInfo.InvariantCulture) });
                // A null signature means the engine call failed or produced the wrong length, and
                // the engine state text is added to the error.
                string sig = SignWithEngine(msg);
                if (sig == null)
                { LastError = "引擎签名失败（" + StateText + "）"; return false; }

                var (tk, err2, code2) = await RunLeaseApi.V2CompleteAsync(
                    token, dev, start.SessionId, start.Nonce, build, eh, uh, now, sig).ConfigureAwait(false);
                if (tk == null) { LastError = err2; return false; }
                if (code2 == (int)System.Net.HttpStatusCode.Unauthorized
                    || string.Equals(tk.Code, "UNAUTHORIZED", StringComparison.OrdinalIgnoreCase))
                { LastFailureWasAuth = true; LastError = RunLeaseApi.ErrText("UNAUTHORIZED", tk.Msg); return false; }
                if (string.IsNullOrEmpty(tk.Ticket))
                { LastError = RunLeaseApi.ErrText(tk.Code, tk.Msg); return false; }
                // The ticket is cached only after the engine accepts it; if the engine rejects it,
                // Install has already set LastError.
                if (!Install(tk.Ticket, tk.RenewAfter)) return false;
                LastError = "";
                return true;
            }
            catch (Exception ex) { LastError = "取 v2 票据异常：" + ex.Message; return false; }
            finally { RefreshFromEngine(); Raise(); }
        }

        /// <summary>后台续租：复用票据续租而非重发启动挑战；无票据时改走 EnsureAsync。</summary>
        public static async Task<bool> RenewAsync(string token)
        {
            // With no cached ticket, the full start/complete exchange runs through a forced
            // EnsureAsync before any of the checks below.
            LastFailureWasAuth = false;
            string ticket; lock (Gate) ticket = _ticket;
            if (string.IsNullOrEmpty(ticket)) return await EnsureAsync(token, true).ConfigureAwait(false);
            if (!Enabled) { LastError = "新版授权入口已被临时关闭"; return false; }
            if (!AccountApi.EnableNetwork) { LastError = "测试模式（已禁网）：无法续租"; return false; }
            if (string.IsNullOrEmpty(token)) { LastError = "未登录：无 token"; return false; }
            try
            {
                var (rs, err, code) = await RunLeaseApi.V2RenewAsync(
                    token, DeviceId.Value, ticket,
                    UiIdentity.BuildId, UiIdentity.EngineSha256, UiIdentity.UiSha256, NowUnix()).ConfigureAwait(false);
                if (rs == null) { LastError = err; return false; }
                if (code == (int)System.Net.HttpStatusCode.Unauthorized
                    || string.Equals(rs.Code, "UNAUTHORIZED", StringComparison.OrdinalIgnoreCase))
                {
                    // An auth failure drops the cached ticket, so the next attempt goes through
                    // the full EnsureAsync exchange instead of renewing.
                    lock (Gate) _ticket = "";
                    LastFailureWasAuth = true; LastError = RunLeaseApi.ErrText("UNAUTHORIZED", rs.Msg);
                    return false;
                }
                if (string.IsNullOrEmpty(rs.Ticket))
                { LastError = RunLeaseApi.ErrText(rs.Code, rs.Msg); return false; }
                if (!Install(rs.Ticket, rs.RenewAfter)) return false;
                LastError = "";
                return true;
            }
            catch (Exception ex) { LastError = "续租异常：" + ex.Message; return false; }
            finally { RefreshFromEngine(); Raise(); }
        }

        private static bool Install(string ticket, int renewAfter)
        {
            // The engine verifies the ticket first; only a return of 0 updates the cached ticket
            // and the renew interval, so a rejected ticket never replaces the held one.
            int rc = EngineApiLease.Wm_LeaseV2_Install(ticket);
            if (rc != 0) { LastError = "引擎拒收 v2 票据：" + V2CodeText(rc); return false; }
            lock (Gate) { _ticket = ticket; _renewAfter = renewAfter > 0 ? renewAfter : 300; }
            return true;
        }

        /// <summary>让引擎签名；签名失败或长度不对 → null。</summary>
        private static string SignWithEngine(string message)
        {
            var sb = new byte[256];
            // The engine writes a zero-terminated string into a 256-byte buffer; a nonzero return,
            // or a result that is not exactly 88 characters long, yields null.
            if (EngineApiLease.Wm_LeaseV2_Sign(message, sb, sb.Length) != 0) return null;
            string sig = EngineApiLease.Utf8Z(sb);
            return sig.Length == 88 ? sig : null;
        }

        /// <summary>
        /// Unknown codes keep their number in the text; for example, -9 gives 未知错误 -9.
        /// </summary>
        public static string V2CodeText(int rc) => rc switch
        {
            OK => "成功",
            ERR_BAD_PARAM => "参数非法",
            ERR_NOT_INIT => "引擎身份未就绪",
            ERR_SIG => "票据验签失败（可能被篡改或不是本服务签发）",
            ERR_BIND => "票据绑定的设备 / 引擎 / 界面与当前不一致",
            ERR_EXPIRED => "票据已过期",
            ERR_ACCOUNT => "票据账号不匹配",
            ERR_KEY => "设备签名密钥不可用",
            _ => "未知错误 " + rc,
        };

        private static long NowUnix()
        {
            // Time comes from the engine, falling back to system UTC seconds when the engine call
            // throws.
            try { return EngineApiLease.Wm_LeaseV2_Now(); }
            catch { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        }

        private static string ClientVersion()
        {
            try
            {
                var v = typeof(RunLeaseV2).Assembly.GetName().Version;
                return v == null ? "R57" : "R57." + v.Major + "." + v.Minor + "." + v.Build;
            }
            catch { return "R57"; }
        }

        // ===== 续租循环 =====
        private static CancellationTokenSource _cts;
        /// <summary>
        /// _cts and _loop are set and cleared only under Gate; StopLoop cancels and then drops both
        /// references.
        /// </summary>
        private static Task _loop;

        /// <summary>启动后台续租循环（已在运行则忽略）。</summary>
        public static void StartLoop(string token)
        {
            // A disabled entry never starts the loop, and a loop that is still running is left
            // alone, so the token passed by a second call is ignored.
            if (!Enabled) return;
            lock (Gate)
            {
                if (_loop != null && !_loop.IsCompleted) return;
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                // The token cancels the delay inside LoopAsync, and it also keeps Task.Run from
                // starting the loop if it is already cancelled.
                _loop = Task.Run(() => LoopAsync(token, ct), ct);
            }
        }

        public static void StopLoop()
        {
            lock (Gate)
            {
                try { _cts?.Cancel(); } catch { }
                _cts = null;
                _loop = null;
            }
        }

        /// <summary>
        /// Each pass waits, refreshes the mirror and acts only when the ticket is invalid or due
        /// for renewal; success resets the wait to 15 seconds and the backoff to 10.
        /// </summary>
        private static async Task LoopAsync(string initialToken, CancellationToken ct)
        {
            // Network and missing-token failures step the backoff through 10, 30, 90, then 210
            // seconds, where it stays; the first failure waits 10 and moves the next wait to 30.
            int wait = 15, backoffNet = 10;
            int consecutive401 = 0;          // 连续 401 计数；≥3 即停
            // 每次尝试都优先读 AccountSession.Token；会话里没值时才退到启动 token，且只用一次。
            bool usedInitial = false;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The delay comes before the first check, so the first attempt happens 15
                    // seconds after start; cancelling during the delay ends the loop through
                    // OperationCanceledException.
                    await Task.Delay(TimeSpan.FromSeconds(wait), ct).ConfigureAwait(false);
                    RefreshFromEngine();
                    if (!TicketValid || NeedRenew())
                    {
                        // 每次尝试之前都从 AccountSession.Token 取（运行中那里是最新 access）
                        string tk = AccountSession.Token;
                        // The session token is preferred on every pass; the start token is used at
                        // most once, and only while the session has none.
                        if (string.IsNullOrEmpty(tk) && !usedInitial && !string.IsNullOrEmpty(initialToken))
                        {
                            // 会话里没值时退到启动 token，但只用一次
                            tk = initialToken;
                            usedInitial = true;
                        }
                        if (string.IsNullOrEmpty(tk))
                        {
                            LastError = "未登录：无 token";
                            EngineService.UiEvent("v2 租约：无 token（未登录），暂停续租请求，等待重新登录");
                            wait = backoffNet;
                            backoffNet = backoffNet == 10 ? 30 : (backoffNet == 30 ? 90 : 210);
                            continue;
                        }
                        // The engine's validity decides the path: RenewAsync while the ticket is
                        // valid, EnsureAsync when it is not.
                        bool ok = TicketValid ? await RenewAsync(tk).ConfigureAwait(false)
                                              : await EnsureAsync(tk).ConfigureAwait(false);
                        if (ok)
                        {
                            consecutive401 = 0;          // 恢复
                            backoffNet = 10;
                            wait = 15;
                            continue;
                        }
                        if (LastFailureWasAuth)
                        {
                            consecutive401++;
                            EngineService.UiEvent("v2 租约 401（连续第 " + consecutive401 + " 次）：" + LastError);
                            // Three auth failures in a row end the loop and signal session expiry;
                            // a success in between resets the count, while non-auth failures leave
                            // it unchanged.
                            if (consecutive401 >= 3)
                            {
                                // R57-P3.1 修复：连续 401 ≥3 次 → 停续租，走会话失效机制。
                                LastError = "登录已过期，请重新登录";
                                EngineService.UiEvent("v2 租约连续 3 次 401 → 停止续租循环，走会话失效机制（重新登录后自动重启）");
                                AccountSession.NotifySessionExpired("run/lease v2 401×3");
                                break;            // 退出后台循环
                            }
                            // 401 时 10s 后重试
                            wait = 10;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(LastError))
                                EngineService.UiEvent("v2 续租失败：" + LastError);
                            wait = backoffNet;
                            backoffNet = backoffNet == 10 ? 30 : (backoffNet == 30 ? 90 : 210);
                        }
                    }
                    else
                    {
                        // Nothing is due, so the loop polls again in 15 seconds without touching
                        // the backoff.
                        wait = 15;
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Unexpected errors are logged and back off like network failures instead of
                    // ending the loop.
                    EngineService.UiEvent("v2 续租异常：" + ex.Message);
                    wait = backoffNet;
                    backoffNet = backoffNet == 10 ? 30 : (backoffNet == 30 ? 90 : 210);
                }
            }
        }
    }
}
