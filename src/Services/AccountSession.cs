/*
 * Keeps the signed-in account in static state and derives from it whether cloud features may be
 * used, the status texts the UI shows and the session expiry. SignIn, RestoreAsync and
 * RefreshAsync set Current and raise Changed, then start a background seal attempt without
 * awaiting it. That attempt gets a public key from the native engine, exchanges it with the server
 * through AccountApi for a ticket and vault, and hands both back to the engine. While mapping
 * runs, a timer touches the session every TouchInterval. An UNAUTHORIZED reply during mapping is
 * only recorded and acted on when mapping stops; outside mapping it signs the account out at once.
 */
using System;
using System.Windows;
using KeyMouseMapper.Views;

namespace KeyMouseMapper.Services
{
    static class AccountSession
    {
        /// <summary>
        /// Keeps TrySealAsync from overlapping itself: set before its first await and cleared in
        /// its finally block, so a caller arriving mid-attempt gets the current SealReady instead
        /// of starting a second exchange.
        /// </summary>
        static bool _sealInFlight;
        public static AccountApi.AccountData Current { get; private set; }
        public static bool LoggedOn => Current != null;
        public static string Token => Current?.Token ?? "";
        /// <summary>
        /// Raised synchronously on the calling thread after Current or the seal state changes.
        /// </summary>
        public static event Action? Changed;

        public enum CloudGate { Ok, NotLoggedOn, NoPermission, Expired }
        /// <summary>
        /// Checks run in order: no account gives NotLoggedOn, then the Permanent flag or the
        /// sentinel expiry 4102444800 gives Ok before any time check, then a non-positive expiry
        /// gives NoPermission. Only after that is ExpiresAt compared with the server-reported time
        /// rather than the local clock; for example expiry 1000 with server time 900 is Ok, and
        /// with server time 1000 it is Expired.
        /// </summary>
        public static CloudGate Gate
        {
            get
            {
                // Reads Current once so every check below sees the same object even if another
                // thread replaces it.
                AccountApi.AccountData a = Current;
                if (a == null) return CloudGate.NotLoggedOn;
                if (a.Permanent || a.ExpiresAt == 4102444800L) return CloudGate.Ok;
                if (a.ExpiresAt <= 0) return CloudGate.NoPermission;
                // A missing or negative server time becomes 0, so any positive ExpiresAt then
                // counts as not yet expired.
                long server = a.ServerTime > 0 ? a.ServerTime : 0L;
                if (a.ExpiresAt > server) return CloudGate.Ok;
                return CloudGate.Expired;
            }
        }
        public static bool CanUseCloud() => Gate == CloudGate.Ok;
        public static bool HasValidSession() => CanUseCloud();
        /// <summary>
        /// Needs only a token, so this stays true when Gate is Expired or NoPermission.
        /// </summary>
        public static bool CanSignRequest() => LoggedOn;

        public static bool SealReady { get; private set; }
        public static string SealStateText { get; private set; } = "未封缄";

        /// <summary>
        /// Blank text falls back to the default label for the given state.
        /// </summary>
        static void SetSealState(bool ready, string text)
        {
            SealReady = ready;
            SealStateText = string.IsNullOrWhiteSpace(text) ? (ready ? "已封缄" : "未封缄") : text;
            Changed?.Invoke();
        }

        /// <summary>
        /// Readiness comes only from Entry_SealOk reporting 1; Wm_Seal_State supplies a more
        /// detailed text, and any failure there keeps the default label. Errors from the outer
        /// engine call map to separate not-sealed texts for a missing entry point, a missing DLL
        /// and anything else.
        /// </summary>
        static void RefreshSealStateFromEngine()
        {
            try
            {
                Interop.EngineApi.Entry_SealOk(out int ok);
                bool ready = ok == 1;
                string txt = ready ? "已封缄" : "未封缄";
                try
                {
                    // The engine writes a zero-terminated UTF-8 string of at most 256 bytes, which
                    // Utf8Z cuts at the first zero.
                    var buf = new byte[256];
                    int rc = Interop.EngineApi.Wm_Seal_State(buf, buf.Length);
                    if (rc == 0)
                    {
                        string s = Utf8Z(buf);
                        if (!string.IsNullOrWhiteSpace(s)) txt = s;
                    }
                }
                catch { }
                SetSealState(ready, txt);
            }
            catch (EntryPointNotFoundException)
            {
                SetSealState(false, "未封缄（引擎不支持加密通道）");
            }
            catch (DllNotFoundException)
            {
                SetSealState(false, "未封缄（引擎未加载）");
            }
            catch
            {
                SetSealState(false, "未封缄（引擎调用失败）");
            }
        }

        /// <summary>
        /// With networking off it only reports the current state. Otherwise it runs engine key,
        /// optional text CRC, server exchange, vault decode, engine activation, then rereads the
        /// engine. Every failure sets SealReady to false with a reason text and returns false.
        /// </summary>
        static async System.Threading.Tasks.Task<bool> TrySealAsync()
        {
            if (!AccountApi.EnableNetwork) return SealReady;
            if (!LoggedOn) return false;
            if (SealReady) return true;
            // Does not wait for the running attempt, so this may return false even though that
            // attempt later succeeds.
            if (_sealInFlight) return SealReady;
            _sealInFlight = true;
            try
            {
                string pub;
                try
                {
                    var buf = new byte[256];
                    int rc = Interop.EngineApi.Wm_Seal_Begin(buf, buf.Length);
                    if (rc != 0) { SetSealState(false, "未封缄（引擎未就绪）"); return false; }
                    pub = Utf8Z(buf);
                    if (string.IsNullOrEmpty(pub)) { SetSealState(false, "未封缄（引擎未返回公钥）"); return false; }
                }
                catch (EntryPointNotFoundException) { SetSealState(false, "未封缄（引擎不支持加密通道）"); return false; }
                catch (DllNotFoundException) { SetSealState(false, "未封缄（引擎未加载）"); return false; }
                catch { SetSealState(false, "未封缄（引擎调用失败）"); return false; }

                string tc = null;
                try
                {
                    // A CRC of 0 is sent as null; any other value becomes eight lowercase hex
                    // digits, e.g. 0x1A2B gives "00001a2b".
                    uint crc = Interop.EngineApiLease.Wm_Seal_TextCrc();
                    if (crc != 0) tc = crc.ToString("x8");
                }
                catch { }

                var (r, err) = await AccountApi.SealSessionAsync(Token, pub, tc);
                // A null result means the request itself failed, and err becomes the shown reason.
                if (r == null) { SetSealState(false, "未封缄（" + err + "）"); return false; }
                if (!r.Ok)
                {
                    string msg = AccountApi.ErrText(r.Code, r.Msg, "服务端拒绝");
                    SetSealState(false, "未封缄（" + msg + "）");
                    return false;
                }

                byte[] vault;
                // A null Vault becomes an empty string, which decodes to zero bytes and is
                // rejected on the next line.
                try { vault = System.Convert.FromBase64String(r.Vault ?? ""); }
                catch { SetSealState(false, "未封缄（vault 不是合法 base64）"); return false; }
                if (vault.Length == 0) { SetSealState(false, "未封缄（vault 为空）"); return false; }

                try
                {
                    // Any non-zero return code counts as rejection and is shown in the status
                    // text.
                    int arc = Interop.EngineApi.Entry_SealActivate(r.Ticket ?? "", vault);
                    if (arc != 0)
                    {
                        SetSealState(false, "未封缄（激活被拒，码 " + arc + "）");
                        return false;
                    }
                }
                catch (EntryPointNotFoundException) { SetSealState(false, "未封缄（引擎不支持加密通道）"); return false; }
                catch (DllNotFoundException) { SetSealState(false, "未封缄（引擎未加载）"); return false; }
                catch { SetSealState(false, "未封缄（激活异常）"); return false; }

                // SealReady is taken from the engine's own report, not from activation having
                // returned 0.
                RefreshSealStateFromEngine();
                return SealReady;
            }
            catch
            {
                SetSealState(false, "未封缄");
                return false;
            }
            finally
            {
                // Runs on every early return and exception, so a later call can retry.
                _sealInFlight = false;
            }
        }

        /// <summary>
        /// Does not check LoggedOn itself; TrySealAsync returns false when nobody is signed in.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> EnsureSealedAsync()
        {
            if (!AccountApi.EnableNetwork) return SealReady;
            if (SealReady) return true;
            return await TrySealAsync();
        }

        /// <summary>
        /// Example: bytes 'a','b',0,'x' give "ab"; with no zero byte the whole buffer is decoded.
        /// </summary>
        static string Utf8Z(byte[] buf)
        {
            int n = Array.IndexOf(buf, (byte)0);
            if (n < 0) n = buf.Length;
            return System.Text.Encoding.UTF8.GetString(buf, 0, n);
        }

        /// <summary>
        /// With networking off this always returns true. If the gate is already Ok, the account is
        /// refreshed in the background and the call returns at once. Otherwise it awaits a refresh
        /// that may bring a renewed expiry. Only if the gate is still not Ok does it show the
        /// activation dialog modally, returning true only when that dialog returns true.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> EnsureUsableAsync(Window owner)
        {
            try { RunLeaseClient.RefreshFromEngine(); } catch { }

            if (!AccountApi.EnableNetwork) return true;

            if (Gate == CloudGate.Ok) { _ = RefreshAsync(); return true; }

            await RefreshAsync();
            if (Gate == CloudGate.Ok) return true;

            var w = new ActivationWindow(false);
            // If the owner cannot be set, the dialog still opens without one.
            try { if (owner != null) w.Owner = owner; } catch { }
            return w.ShowDialog() == true;
        }

        public static string GateText
        {
            get
            {
                switch (Gate)
                {
                    case CloudGate.Ok:           return LoggedOn ? (IsPermanent ? "永久有效" : "到期 " + FormatTime(Current.ExpiresAt)) : "";
                    case CloudGate.NotLoggedOn:  return "先登录账号";
                    case CloudGate.NoPermission: return "账号无权限，点此续时";
                    case CloudGate.Expired:      return "账号已到期，点此续时";
                    default:                     return "";
                }
            }
        }
        /// <summary>
        /// Uses the same sentinel as Gate, so both agree on which accounts never expire.
        /// </summary>
        public static bool IsPermanent => Current != null && (Current.Permanent || Current.ExpiresAt == 4102444800L);
        /// <summary>
        /// Follows the same decision order as Gate but yields display text; an expired account
        /// shows its date with a suffix.
        /// </summary>
        public static string ExpiryText
        {
            get
            {
                AccountApi.AccountData a = Current;
                if (a == null) return "未登录";
                if (a.Permanent || a.ExpiresAt == 4102444800L) return "永久";
                if (a.ExpiresAt <= 0) return "无权限";
                long server = a.ServerTime > 0 ? a.ServerTime : 0L;
                if (a.ExpiresAt > server) return FormatTime(a.ExpiresAt);
                return FormatTime(a.ExpiresAt) + "（已过期）";
            }
        }

        /// <summary>
        /// Converts Unix seconds to local time at minute precision; values outside the range
        /// DateTimeOffset supports throw ArgumentOutOfRangeException.
        /// </summary>
        public static string FormatTime(long epoch)
        {
            var t = System.DateTimeOffset.FromUnixTimeSeconds(epoch);
            t = t.ToLocalTime();
            return t.ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>
        /// Expiry of the login session, separate from the account's subscription expiry in
        /// Current.ExpiresAt; 0 means unknown.
        /// </summary>
        public static long SessionExpiresAt { get; private set; }
        internal static TimeSpan TouchInterval = TimeSpan.FromMinutes(5);
        static readonly object TouchGate = new object();
        static System.Threading.Timer _touchTimer;
        /// <summary>
        /// Volatile so reads outside TouchGate, such as MappingActive and the checks in
        /// TouchOnceAsync, see the latest write.
        /// </summary>
        static volatile bool _mappingActive;
        /// <summary>
        /// Set by a 401 while mapping and consumed by NotifyMappingStopped, which raises
        /// ForcedSignOutRequired when it was set.
        /// </summary>
        static bool _pending401;
        static int _touchFailStreak;
        static bool _touchFailAnnounced;
        public static bool MappingActive => _mappingActive;
        public static bool Pending401 => _pending401;

        public static event Action ForcedSignOutRequired;

        /// <summary>
        /// 28800 seconds; SignIn estimates the session expiry as server time plus this until a
        /// touch reports the real value.
        /// </summary>
        internal const long SessionTtlSec = 28800L;
        /// <summary>
        /// Server clock and local UTC ticks recorded at the same moment, used by ServerNowEstimate.
        /// </summary>
        static long _syncServerTime, _syncLocalTicks;

        /// <summary>
        /// A non-positive expiry is stored as 0. Only a positive server time resyncs the clock
        /// pair. The token is saved again with the new expiry when logged on, ignoring save errors.
        /// </summary>
        static void SetSessionExpiry(long exp, long serverTime)
        {
            SessionExpiresAt = exp > 0 ? exp : 0L;
            if (serverTime > 0) { _syncServerTime = serverTime; _syncLocalTicks = System.DateTime.UtcNow.Ticks; }
            try { if (LoggedOn) AccountApi.SaveToken(Token, Current?.Username ?? "", SessionExpiresAt); } catch { }
        }
        public static long ServerNowEstimate()
        {
            if (_syncServerTime <= 0) return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Example: synced server time 1000 and 90 seconds of local time since then give 1090;
            // dividing ticks by TicksPerSecond truncates to whole seconds.
            return _syncServerTime + (System.DateTime.UtcNow.Ticks - _syncLocalTicks) / TimeSpan.TicksPerSecond;
        }
        /// <summary>
        /// An unknown expiry of 0 never counts as expired.
        /// </summary>
        public static bool SessionExpiredLocally()
            => LoggedOn && SessionExpiresAt > 0 && ServerNowEstimate() >= SessionExpiresAt;

        /// <summary>
        /// Disposing stops further callbacks; a callback already running can still finish.
        /// </summary>
        static void KillTouchTimer()
        {
            try { _touchTimer?.Dispose(); } catch { }
            _touchTimer = null;
        }

        /// <summary>等 touch 任务完成，但最多等 <paramref name="timeoutMs"/>，确保映射停止/开始的瞬间不被网络慢卡住。</summary>
        static async void AwaitQuietly(System.Threading.Tasks.Task t, int timeoutMs)
        {
            // Errors and the timeout are swallowed. WaitAsync only stops waiting; the touch itself
            // keeps running.
            try { await t.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs)); } catch { }
        }

        /// <summary>
        /// A second call while mapping is active returns early. It clears the pending 401 and
        /// failure counters, replaces the timer with one that first fires after one interval, then
        /// touches immediately so the session is extended as mapping begins.
        /// </summary>
        public static void NotifyMappingStarted()
        {
            lock (TouchGate)
            {
                if (_mappingActive) return;
                _mappingActive = true;
                _pending401 = false;
                _touchFailStreak = 0;
                _touchFailAnnounced = false;
                KillTouchTimer();
                var iv = TouchInterval;
                _touchTimer = new System.Threading.Timer(_ => { AwaitQuietly(TouchOnceAsync("定时"), 1000); }, null, iv, iv);
            }
            EngineService.UiEvent("SessionTouch 生命周期开始（立即 touch + 每 " + (int)TouchInterval.TotalSeconds + "s 续期）");
            AwaitQuietly(TouchOnceAsync("映射开始"), 1000);
        }

        /// <summary>
        /// Does nothing unless mapping is active. It stops the timer and clears the pending flag
        /// under the lock, sends one last touch, and only then raises ForcedSignOutRequired if a
        /// 401 arrived during mapping.
        /// </summary>
        public static void NotifyMappingStopped()
        {
            bool wasPending;
            lock (TouchGate)
            {
                if (!_mappingActive) return;
                _mappingActive = false;
                KillTouchTimer();
                wasPending = _pending401;
                _pending401 = false;
            }
            EngineService.UiEvent("SessionTouch 生命周期结束（退出映射，最后 touch 一次 → 到期=退出+8h）");
            AwaitQuietly(TouchOnceAsync("映射退出"), 1000);
            if (wasPending)
            {
                EngineService.UiEvent("SessionTouch pending 401 → 退出映射，强制重新登录");
                try { ForcedSignOutRequired?.Invoke(); } catch { }
            }
        }

        /// <summary>
        /// Ignored when signed out, and repeat notices are dropped while the flag is set. During
        /// mapping it only sets the flag; otherwise it signs out and raises ForcedSignOutRequired
        /// at once.
        /// </summary>
        public static void NotifySessionExpired(string source)
        {
            if (!LoggedOn) return;
            lock (TouchGate)
            {
                if (_pending401)
                {
                    EngineService.UiEvent("会话失效通知（" + source + "）：已有 pending401，忽略重复通知");
                    return;
                }
                _pending401 = true;
            }
            EngineService.UiEvent("会话失效（" + source + "）→ 标记 pending401" + (_mappingActive ? "，退出映射后强制重新登录" : "，立即登出要求重登"));
            if (!_mappingActive)
            {
                SignOut();
                try { ForcedSignOutRequired?.Invoke(); } catch { }
            }
        }

        /// <summary>
        /// Ok stores the new expiry and resets the failure counters. UNAUTHORIZED sets the pending
        /// flag and signs out only when not mapping. RATE_LIMITED is not counted. Any other reply
        /// or exception adds to the failure streak and never signs out.
        /// </summary>
        static async System.Threading.Tasks.Task TouchOnceAsync(string source)
        {
            if (!LoggedOn) return;
            if (!AccountApi.EnableNetwork) return;
            try
            {
                var (r, err) = await AccountApi.SessionTouchAsync(Token);
                if (r != null && r.Ok)
                {
                    var prev = SessionExpiresAt;
                    SetSessionExpiry(r.ExpiresAt, r.ServerTime);
                    _touchFailStreak = 0;
                    _touchFailAnnounced = false;
                    EngineService.UiEvent("SessionTouch ok 来源=" + source + " 旧到期=" + (prev > 0 ? FormatTime(prev) : "未知") + " 新到期=" + FormatTime(r.ExpiresAt) + " 服务器时间=" + r.ServerTime);
                }
                else if (r != null && r.Code == "UNAUTHORIZED")
                {
                    lock (TouchGate) _pending401 = true;
                    EngineService.UiEvent("SessionTouch 401 来源=" + source + "（会话失效：可能被顶号/改密/注销）→ 标记 pending，退出映射后强制登录");
                    if (!_mappingActive)
                    {
                        SignOut();
                        try { ForcedSignOutRequired?.Invoke(); } catch { }
                    }
                }
                else if (r != null && r.Code == "RATE_LIMITED")
                {
                    EngineService.UiEvent("SessionTouch 429 限速 来源=" + source + "（跳过本轮，下轮再续）");
                }
                else
                {
                    _touchFailStreak++;
                    EngineService.UiEvent("SessionTouch 失败 来源=" + source + " 错误码=" + (r?.Code ?? "-") + " 连续第 " + _touchFailStreak + " 次");
                    AnnounceStreakIfNeeded();
                }
            }
            catch
            {
                _touchFailStreak++;
                EngineService.UiEvent("SessionTouch 网络失败 来源=" + source + " 连续第 " + _touchFailStreak + " 次（不退出，下轮重试）");
                AnnounceStreakIfNeeded();
            }
        }

        /// <summary>
        /// Announces once per streak, on the third consecutive failure; a successful touch or a new
        /// mapping start allows it again.
        /// </summary>
        static void AnnounceStreakIfNeeded()
        {
            if (_touchFailStreak >= 3 && !_touchFailAnnounced)
            {
                _touchFailAnnounced = true;
                EngineService.UiEvent("SessionTouch 连续失败提示：会话续期异常，请检查网络（映射继续，不退出）");
            }
        }

        /// <summary>
        /// Sets the value directly, without resyncing the clock or saving the token.
        /// </summary>
        internal static void TestForceSessionExpiry(long exp) => SessionExpiresAt = exp;

        public static bool NonMappingWatchShouldForceSignOut()
            => LoggedOn && SessionExpiredLocally();

        /// <summary>
        /// A null d leaves Current null and the expiry 0. The seal attempt is not awaited. The
        /// second lease loop starts only when RunLeaseV2.Arm returns true.
        /// </summary>
        public static void SignIn(AccountApi.AccountData d)
        {
            Current = d;
            SetSessionExpiry(d?.ServerTime > 0 ? d.ServerTime + SessionTtlSec : 0L, d?.ServerTime ?? 0L);
            _pending401 = false;
            AccountApi.SaveToken(d?.Token ?? "", d?.Username ?? "", -1);
            Changed?.Invoke();
            _ = TrySealAsync();
            RunLeaseClient.Start(d?.Token ?? "");
            if (RunLeaseV2.Arm()) RunLeaseV2.StartLoop(d?.Token ?? "");
        }

        /// <summary>
        /// The username is read before Current is cleared, falling back to the saved record, so the
        /// stored record keeps the name with an empty token.
        /// </summary>
        public static void SignOut()
        {
            string u = Current?.Username ?? "";
            if (string.IsNullOrWhiteSpace(u))
                u = AccountApi.LoadToken().Item2;

            Current = null;
            SealReady = false;
            SealStateText = "未封缄";
            KillTouchTimer();
            _mappingActive = false;
            _pending401 = false;
            SessionExpiresAt = 0L;
            RunLeaseClient.Stop();
            RunLeaseV2.Disarm();
            AccountApi.SaveToken("", u, -1);
            Changed?.Invoke();
        }

        /// <summary>
        /// An empty saved token returns (false, false) without a request. The saved expiry is
        /// applied before the server is asked. On success the stored token and, if missing, the
        /// stored username are put on the reply. UNAUTHORIZED clears the saved token. Any other
        /// failure returns NetworkFailed true and leaves the saved token in place.
        /// </summary>
        public static async System.Threading.Tasks.Task<(bool Restored, bool NetworkFailed)> RestoreAsync()
        {
            var (token, user, exp) = AccountApi.LoadToken();
            if (string.IsNullOrEmpty(token)) return (false, false);
            SessionExpiresAt = exp;
            var (d, err) = await AccountApi.MeAsync(token);
            if (d != null && d.Ok)
            {
                d.Token = token;
                if (d.Username == null) d.Username = user;
                Current = d;
                Changed?.Invoke();
                _ = TrySealAsync();
                return (true, false);
            }
            if (d != null && d.Code == "UNAUTHORIZED")
            {
                AccountApi.ClearToken();
                Current = null;
                return (false, false);
            }
            return (false, true);
        }

        /// <summary>
        /// Returns false only when signed out or when the server answers UNAUTHORIZED, which signs
        /// out. A failed request returns true and keeps the current data.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> RefreshAsync()
        {
            if (!LoggedOn) return false;
            var (d, _) = await AccountApi.MeAsync(Token);
            if (d != null && d.Ok)
            {
                d.Token = Token;
                Current = d;
                Changed?.Invoke();
                _ = TrySealAsync();
                if (AccountApi.EnableNetwork && !string.IsNullOrEmpty(Token))
                    _ = RunLeaseClient.AcquireOnceAsync(Token);
                return true;
            }
            if (d != null && d.Code == "UNAUTHORIZED")
            {
                SignOut();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Updates Current in place; the server time is taken only when positive.
        /// </summary>
        public static void ApplyRedeem(AccountApi.RedeemResult r)
        {
            if (Current == null || r == null || !r.Ok) return;
            Current.ExpiresAt = r.ExpiresAt;
            Current.Permanent = r.Permanent;
            if (r.ServerTime > 0) Current.ServerTime = r.ServerTime;
            Changed?.Invoke();
        }

        /// <summary>
        /// Carries over the existing token because the profile object replaces Current entirely.
        /// </summary>
        public static void ApplyProfile(AccountApi.AccountData d)
        {
            if (d == null || !d.Ok || Current == null) return;
            d.Token = Current.Token;
            Current = d;
            Changed?.Invoke();
        }
    }
}
