/*
 * Keeps the engine's run lease supplied. AcquireOnceAsync does one round: it sets the device id in
 * the engine, gets a 128-character request string, reads the build id and engine hash, posts to
 * RunLeaseApi.LeaseAsync, and feeds the returned lease to the engine. Start launches a background
 * loop that repeats this round. The loop spaces rounds by the server's renew_after or the engine's
 * expiry, backs off after failures, and ends after three consecutive 401s. RefreshFromEngine
 * copies the engine's lease state into static properties and raises Changed, and almost every path
 * ends by calling it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using KeyMouseMapper.Interop;

namespace KeyMouseMapper.Services
{
    internal static class RunLeaseClient
    {
        /// <summary>
        /// Only _cts and _loop are guarded. The public properties are written without a lock, both
        /// from the loop and from direct callers.
        /// </summary>
        private static readonly object _gate = new();
        private static CancellationTokenSource? _cts;
        private static Task? _loop;
        /// <summary>
        /// Holds renew_after from the last reply that reached the feed step. It is 0 until the
        /// first such reply and keeps its value across later failures.
        /// </summary>
        private static int _lastServerRenewAfter;
        public static bool RunOk { get; private set; }
        public static long ExpiresAt { get; private set; }
        public static string StateText { get; private set; } = "未取租约";
        public static string LastError { get; private set; } = "";
        /// <summary>
        /// The engine's return from the last lease feed; 0 means it accepted the lease.
        /// </summary>
        public static int LastFeedCode { get; private set; } = 0;
        /// <summary>测试：后台续租循环是否仍在跑（已登录必须为 true）。</summary>
        internal static bool LoopRunningForTest
        {
            get { lock (_gate) return _loop != null && !_loop.IsCompleted; }
        }

        /// <summary>
        /// Raised on whichever thread called RefreshFromEngine, which includes the background
        /// loop's thread.
        /// </summary>
        public static event Action? Changed;

        private static DateTime _lastAttemptUtc = DateTime.MinValue;

        /// <summary>
        /// Does nothing while a loop is still running, so a new token does not replace it. The loop
        /// reads AccountSession.Token every round and uses this token only as a fallback.
        /// </summary>
        public static void Start(string? token)
        {
            lock (_gate)
            {
                if (_loop != null && !_loop.IsCompleted) return;
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                var localTok = token;
                _loop = Task.Run(() => LoopAsync(localTok, ct), ct);
            }
        }

        /// <summary>
        /// Cancels the loop and drops the references without waiting. The loop exits at its next
        /// wait or cancellation check.
        /// </summary>
        public static void Stop()
        {
            lock (_gate)
            {
                try { _cts?.Cancel(); } catch { }
                _cts = null; _loop = null;
            }
        }

        public static void RefreshFromEngine()
        {
            try
            {
                var stateBuf = new byte[256];
                // The state text is replaced only on success with non-blank text; otherwise the
                // previous text stays.
                if (EngineApiLease.Wm_Lease_State(stateBuf, stateBuf.Length) == 0)
                {
                    string state = EngineApiLease.Utf8Z(stateBuf);
                    if (!string.IsNullOrWhiteSpace(state)) StateText = state;
                }
                // RunOk is true only when the engine returns exactly 1.
                RunOk = EngineApiLease.Wm_Lease_RunOk() == 1;
                ExpiresAt = (long)EngineApiLease.Wm_Lease_ExpiresAt();
            }
            catch (EntryPointNotFoundException)
            {
                RunOk = false; ExpiresAt = 0;
                StateText = "引擎不支持运行租约（旧版 dll）";
            }
            catch (DllNotFoundException)
            {
                RunOk = false; ExpiresAt = 0;
                StateText = "引擎未加载";
            }
            catch (Exception e)
            {
                // Unlike the other failure branches, this one leaves ExpiresAt unchanged.
                RunOk = false;
                StateText = "租约状态读取失败：" + e.Message;
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// 单次取租约：引擎生成 req → 服务端签发 → feed 给引擎。成功填 LastFeedCode。
        /// </summary>
        public static async Task<int> AcquireOnceAsync(string? token)
        {
            _lastAttemptUtc = DateTime.UtcNow;
            // Clearing LastError first means a fully successful round leaves it empty, and
            // Translate relies on that to choose the seal hint.
            LastError = "";
            if (!AccountApi.EnableNetwork)
            {
                LastError = "测试模式（已禁网）：未取运行租约";
                RefreshFromEngine();
                // Codes -100 to -106 are chosen in this method. Nonzero engine codes are returned
                // unchanged, and an auth failure returns 401.
                return -100;
            }
            if (string.IsNullOrEmpty(token))
            {
                LastError = "未登录：无 token";
                RefreshFromEngine();
                return -101;
            }
            string id = DeviceId.Value;
            int rc = EngineApiLease.Wm_Lease_SetDeviceId(id);
            if (rc != 0) { LastError = "设备指纹非法（引擎返回 " + rc + "）"; RefreshFromEngine(); return rc; }
            var reqBuf = new byte[256];
            rc = EngineApiLease.Entry_LeaseBegin(reqBuf, reqBuf.Length);
            if (rc != 0) { LastError = "取请求串失败（引擎返回 " + rc + "）"; RefreshFromEngine(); return rc; }
            string req = EngineApiLease.Utf8Z(reqBuf);
            // Exactly 128 characters are required; anything else is refused before any network
            // call.
            if (req.Length != 128)
            {
                LastError = "请求串长度异常（" + req.Length + "）";
                RefreshFromEngine();
                return -102;
            }
            string buildId = "", engineSha = "";
            var idBuf = new byte[256];
            if (EngineApiLease.Wm_Lease_Identity(idBuf, idBuf.Length) == 0)
            {
                string idStr = EngineApiLease.Utf8Z(idBuf);
                // The identity is parsed as key=value pairs joined by '&'. For example,
                // "build_id=7&engine_sha256=…" sets buildId to "7". Parts with no '=' or starting
                // with '=' are skipped, and later duplicates overwrite earlier ones.
                foreach (var part in idStr.Split('&'))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = part.Substring(0, eq), v = part.Substring(eq + 1);
                    if (k == "build_id") buildId = v;
                    else if (k == "engine_sha256") engineSha = v;
                }
            }
            // 未填入哈希直接拒绝发出——否则服务端 sha256 校验形同虚设。
            if (engineSha.Length != 64)
            {
                LastError = "本机引擎哈希不可读（fail-closed）";
                RefreshFromEngine();
                return -103;
            }

            var (data, err, http) = await RunLeaseApi.LeaseAsync(
                token!, req, id, buildId, engineSha);
            if (data == null)
            {
                LastError = err;
                RefreshFromEngine();
                return -104;
            }
            // This is checked before Ok, so an UNAUTHORIZED code or HTTP 401 counts as 401
            // whatever Ok says.
            if (http == 401 || string.Equals(data.Code, "UNAUTHORIZED", StringComparison.OrdinalIgnoreCase))
            {
                LastError = RunLeaseApi.ErrText("UNAUTHORIZED", data.Msg);
                RefreshFromEngine();
                return 401;
            }
            if (!data.Ok)
            {
                LastError = RunLeaseApi.ErrText(data.Code, data.Msg);
                RefreshFromEngine();
                return -105;
            }
            if (string.IsNullOrWhiteSpace(data.Lease))
            {
                LastError = "服务端返回的租约为空";
                RefreshFromEngine();
                return -106;
            }
            // RenewAfter is stored before the feed, so it is kept even if the engine then rejects
            // the lease.
            _lastServerRenewAfter = data.RenewAfter;
            LastFeedCode = EngineApiLease.Entry_LeaseFeed(data.Lease!);
            if (LastFeedCode != 0)
                LastError = "引擎拒收租约（返回 " + LastFeedCode + "）";
            RefreshFromEngine();
            return LastFeedCode;
        }

        private static async Task LoopAsync(string? initialToken, CancellationToken ct)
        {
            // After each failure the delay steps 10 → 30 → 90 → 210 seconds and then stays at 210
            // until a success resets it.
            int backoffSec = 10;
            int consecutive401 = 0;
            bool usedInitial = false;
            while (!ct.IsCancellationRequested)
            {
                // 每圈都读当前 token
                var tok = AccountSession.Token;
                // The initial token is used at most once, and only while the session has no token.
                if (string.IsNullOrEmpty(tok) && !usedInitial && !string.IsNullOrEmpty(initialToken))
                {
                    tok = initialToken;
                    usedInitial = true;
                }
                if (string.IsNullOrEmpty(tok))
                {
                    LastError = "未登录：无 token";
                    RefreshFromEngine();
                    try { EngineService.UiEvent("run/lease：无 token（未登录），暂停续租请求，等待重新登录"); } catch { }
                    if (await WaitSec(backoffSec, ct)) break;
                    backoffSec = backoffSec == 10 ? 30 : backoffSec == 30 ? 90 : 210;
                    continue;
                }
                int rc;
                // AcquireOnceAsync is not given ct, so cancellation is normally seen in WaitSec or
                // at the loop condition.
                try { rc = await AcquireOnceAsync(tok); }
                catch (OperationCanceledException) { break; }
                catch (Exception e) { LastError = "续租异常：" + e.Message; RefreshFromEngine(); rc = -1; }

                if (rc == 0)
                {
                    consecutive401 = 0;
                    backoffSec = 10;
                    // The server's renew_after is raised to at least 60; without it, the engine's
                    // expiry sets the delay. The result is capped at 210. For example, 300 becomes
                    // 210, 20 becomes 60, and 0 with 400 s left gives 210.
                    int wait = _lastServerRenewAfter > 0
                        ? Math.Max(60, _lastServerRenewAfter)
                        : Math.Max(60, NextRenewAfter());
                    if (wait > 210) wait = 210;
                    if (await WaitSec(wait, ct)) break;
                    continue;
                }
                // 401s are retried every 10 s. Only a success resets the counter, so other
                // failures in between do not clear it.
                if (rc == 401)
                {
                    consecutive401++;
                    try { EngineService.UiEvent("run/lease 401（连续第 " + consecutive401 + " 次）：" + LastError); } catch { }
                    if (consecutive401 >= 3)
                    {
                        LastError = "登录已过期，请重新登录";
                        RefreshFromEngine();
                        try { EngineService.UiEvent("run/lease 连续 3 次 401 → 停止续租循环，走会话失效机制（重新登录后自动重启）"); } catch { }
                        // After three 401s the loop ends, LoopRunningForTest becomes false, and
                        // renewal stops until Start is called again.
                        AccountSession.NotifySessionExpired("run/lease 401×3");
                        break;
                    }
                    if (await WaitSec(10, ct)) break;
                    continue;
                }
                // 其它失败：退避
                if (await WaitSec(backoffSec, ct)) break;
                backoffSec = backoffSec == 10 ? 30 : backoffSec == 30 ? 90 : 210;
            }
        }

        /// <summary>
        /// Returns true only when the wait was cancelled, which callers treat as a signal to leave
        /// the loop.
        /// </summary>
        private static async Task<bool> WaitSec(int seconds, CancellationToken ct)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(seconds), ct);
                return false;
            }
            catch (OperationCanceledException)
            {
                return true;
            }
        }

        /// <summary>距过期 90s，最晚 210s 后续租；租约到期前够不着则 30s 重取。</summary>
        private static int NextRenewAfter()
        {
            // The delay is the time left minus 90, moved to max(10, left/2) when that is under 30,
            // and clamped to 10..210. For example, 300 s left gives 210, 100 s left gives 50, and
            // 15 s left gives 10. A lease that has expired, or a read error, gives 30.
            try
            {
                long exp = (long)EngineApiLease.Wm_Lease_ExpiresAt();
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (exp > now)
                {
                    long left = exp - now;
                    long wait = left - 90;
                    if (wait < 30) wait = Math.Max(10, left / 2);
                    if (wait < 10) wait = 10;
                    if (wait > 210) wait = 210;
                    return (int)wait;
                }
            }
            catch { }
            return 30;
        }
    }
}
