/*
 * Keeps the user in this window until an account with an Ok cloud gate is signed in. On load it
 * restores a saved token through AccountSession. Without a token, or when the restore fails, it
 * shows a login or registration form whose requests go to AccountApi. A shared _busy flag, changed
 * only through SetBusy, locks every input while a request runs and makes clicks and Enter presses
 * return early. Registration also needs an emailed code, with a resend countdown driven by a
 * one-second timer. Closing is routed through Finish, which sets DialogResult; until then
 * OnClosing cancels every close and hands it to the exit button logic.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using KeyMouseMapper.Services;

namespace KeyMouseMapper.Views
{
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// When true, leaving the window through exit or close still reports success
        /// (Finish(true)).
        /// </summary>
        private readonly bool _forceShow;
        private bool _busy;
        /// <summary>
        /// Toggled only by TxtSwitch; decides which panels ShowAuth shows, which validation
        /// DoAuthAsync runs, and whether the send-code button may be enabled.
        /// </summary>
        private bool _registerMode;
        /// <summary>
        /// UTC end of the resend countdown; DateTime.MinValue is the starting value and the value
        /// restored when leaving register mode.
        /// </summary>
        private DateTime _emailCooldownUntil = DateTime.MinValue;
        /// <summary>
        /// Created on the first successful code send and reused for every later countdown.
        /// </summary>
        private DispatcherTimer? _emailCdTimer;
        /// <summary>
        /// Started by SetBusy(true) and stopped by SetBusy(false), so it fires only when a single
        /// busy period lasts 8 seconds.
        /// </summary>
        private readonly DispatcherTimer _slowHint;
        /// <summary>
        /// Set only by Finish; OnClosing lets the window close only after this is true.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Stops OnClosing from queuing a second exit while one is already pending.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Each level picks a brush resource for the status dot in SetStatus.
        /// </summary>
        private enum Level { Neutral, Ok, Warn, Err }

        /// <summary>
        /// Each rule returns null when the value is acceptable, otherwise the message to show;
        /// DoAuthAsync applies them only in register mode.
        /// </summary>
        public static class StoreRules
        {
            /// <summary>
            /// Length is checked before characters, so "a-" reports the length error; "abc-d" has a
            /// valid length and fails on the hyphen, since only ASCII letters, digits and
            /// underscore pass.
            /// </summary>
            public static string? Username(string name) =>
                name.Length is < 3 or > 24 ? "用户名需 3~24 个字符" :
                name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') ? null : "用户名只能包含字母、数字、下划线";

            /// <summary>
            /// Bounds are inclusive: 6 and 64 characters pass, 5 and 65 fail.
            /// </summary>
            public static string? Password(string pw) =>
                pw.Length is >= 6 and <= 64 ? null : "密码需 6~64 个字符";
        }

        public ActivationWindow(bool forceShow)
        {
            _forceShow = forceShow;
            InitializeComponent();
            _slowHint = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            // Stopping inside the tick shows the hint at most once per busy period, and only if
            // the request is still running.
            _slowHint.Tick += (_, _) =>
            {
                _slowHint.Stop();
                if (_busy) SetFooter("网络较慢（跨洋链路常见），仍在等待服务端…");
            };
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Ends in one of four states: form shown (no network or no token), gate passed and window
        /// finished, gate failed with the form shown, or session kept despite a network problem.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!AccountApi.EnableNetwork)
            {
                ShowAuth();
                SetStatus("测试模式（已禁网）", Level.Neutral);
                return;
            }

            var (tok, acctname, _) = AccountApi.LoadToken();
            if (string.IsNullOrEmpty(tok))
            {
                ShowAuth();
                SetStatus("请先登录账号 —— 未登录无法使用可玩映射。", Level.Neutral);
                return;
            }

            SetBusy(true, $"正在恢复 {acctname} 的登录态…");
            try
            {
                // hasSnapshot means the account state was obtained and the gate decides. Without a
                // snapshot, ok means the saved login is kept even though the server could not be
                // reached.
                var (hasSnapshot, ok) = await AccountSession.RestoreAsync();
                if (hasSnapshot)
                {
                    if (AccountSession.Gate == AccountSession.CloudGate.Ok)
                    {
                        SetStatus($"欢迎回来，{AccountSession.Current!.Username}", Level.Ok);
                        RunLeaseClient.Start(tok!);
                        // The second lease loop starts only when Arm returns true; the first
                        // client always starts with the saved token.
                        if (RunLeaseV2.Arm()) RunLeaseV2.StartLoop(tok!);
                        Finish(true);
                        return;
                    }
                    ShowAuth();
                    SetStatus(AccountSession.Gate == AccountSession.CloudGate.NoPermission
                        ? "账号无权限 —— 请核销卡密续时后再使用。"
                        : "账号已到期 —— 请核销卡密续时后再使用。", Level.Warn);
                    return;
                }
                // Starts the lease clients and returns without calling Finish or ShowAuth, so the
                // window stays open showing only the warning.
                if (ok)
                {
                    SetStatus("网络异常 —— 已进入主界面，但需要连上服务端取得运行许可后才能开始映射；正在自动重试…", Level.Warn);
                    RunLeaseClient.Start(tok!);
                    if (RunLeaseV2.Arm()) RunLeaseV2.StartLoop(tok!);
                    return;
                }
                ShowAuth();
                SetStatus("登录已过期，请重新登录", Level.Warn);
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// DoAuthAsync does its own _busy check and catches its own exceptions.
        /// </summary>
        private async void BtnGo_Click(object sender, RoutedEventArgs e) => await DoAuthAsync();

        private void TxtSwitch_Click(object sender, MouseButtonEventArgs e)
        {
            if (_busy) return;
            // Ignored while busy, so the form cannot change mode under a running request.
            _registerMode = !_registerMode;
            ShowAuth();
            // Clearing the end time makes the next timer tick end the countdown and reset the
            // button text.
            if (!_registerMode) _emailCooldownUntil = DateTime.MinValue;
        }

        /// <summary>
        /// The whole body is inside try so an exception cannot escape this async void handler; the
        /// finally also runs on the early returns.
        /// </summary>
        private async void BtnSendCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_busy || !_registerMode) return;
                var email = (TxtEmail.Text ?? "").Trim();
                if (email.Length == 0) { SetStatus("请先填写邮箱。", Level.Warn); TxtEmail.Focus(); return; }
                if (CheckEmailFormat(email) != null) { SetStatus("邮箱格式不正确。", Level.Warn); TxtEmail.Focus(); return; }
                SetBusy(true, "正在发送验证码…");
                var (data, err) = await AccountApi.RegisterEmailCodeAsync(email);
                // A null data means the request itself failed and err holds the text; a non-null
                // reply with Ok false is a server refusal turned into text by ErrText.
                if (data == null) { SetStatus(err, Level.Err); return; }
                if (!data.Ok) { SetStatus(AccountApi.ErrText(data.Code, data.Msg, "验证码发送失败，请稍后重试。"), Level.Err); return; }
                // Waits 60 seconds when the server gives no positive ResendAfter.
                _emailCooldownUntil = DateTime.UtcNow.AddSeconds(data.ResendAfter > 0 ? data.ResendAfter : 60);
                StartEmailCooldown();
                // ExpiresIn is in seconds and divided down to whole minutes, at least 1: 300 gives
                // 5 and 30 gives 1.
                SetStatus($"验证码已发送到 {email}，约 {Math.Max(1, data.ExpiresIn / 60)} 分钟内有效 —— 请查收（收不到翻一下垃圾邮件）。", Level.Ok);
                TxtEmailCode.Focus();
            }
            catch (Exception ex)
            {
                // Falls back to "-" so the log line keeps the same shape when there is no inner
                // exception.
                var inner = ex.InnerException != null ? ex.InnerException.GetType().FullName + ": " + ex.InnerException.Message : "-";
                EngineService.UiEvent($"[EMAILCODE] 发送验证码异常 type={ex.GetType().FullName} msg={ex.Message} inner={inner}\r\n{ex.StackTrace}");
                SetStatus("发送失败，请稍后重试。", Level.Err);
            }
            finally { SetBusy(false); }
        }

        private static string? CheckEmailFormat(string email)
        {
            if (email.Length < 6 || email.Length > 254) return "长度";
            var at = email.IndexOf('@');
            if (at < 0) return "缺@";
            if (email.IndexOf('@', at + 1) >= 0) return "多@";
            var local = email[..at];
            var domain = email[(at + 1)..];
            if (local.Length == 0 || domain.Length == 0) return "空段";
            if (local.Contains(' ') || domain.Contains(' ')) return "含空格";
            var dot = domain.IndexOf('.');
            // Only the first dot is checked: "user@.com" fails with dot 0 and "user@com." fails
            // with a dot in the last position.
            if (dot <= 0 || dot == domain.Length - 1) return "域名无点";
            if (domain.Contains("..")) return "连续点";
            return null;
        }

        private void StartEmailCooldown()
        {
            if (_emailCdTimer == null)
            {
                _emailCdTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _emailCdTimer.Tick += (_, __) => UpdateEmailCooldown();
            }
            _emailCdTimer.Start();
            // Called at once so the button changes now, not one second later.
            UpdateEmailCooldown();
        }

        private void UpdateEmailCooldown()
        {
            if (BtnSendCode == null) return;
            // Ceiling keeps a partial second visible: 0.2 s left shows "1s" instead of ending the
            // countdown early.
            var remain = (int)Math.Ceiling((_emailCooldownUntil - DateTime.UtcNow).TotalSeconds);
            if (remain <= 0)
            {
                _emailCdTimer?.Stop();
                // After the countdown the button comes back only when idle and in register mode.
                BtnSendCode.IsEnabled = !_busy && _registerMode;
                BtnSendCode.Content = "发送验证码";
                return;
            }
            BtnSendCode.IsEnabled = false;
            BtnSendCode.Content = $"重新发送({remain}s)";
        }

        private void TxtInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marks Enter as handled before starting the submit; the returned task is
                // discarded because DoAuthAsync catches its own exceptions.
                e.Handled = true;
                _ = DoAuthAsync();
            }
        }

        /// <summary>
        /// Validates in a fixed order: empty user, empty password, then in register mode the
        /// StoreRules, password match, email and code presence. It sends login or registration,
        /// then finishes only if the new session's gate is Ok.
        /// </summary>
        private async System.Threading.Tasks.Task DoAuthAsync()
        {
            if (_busy) return;
            var user = (TxtUser.Text ?? "").Trim();
            var pass = TxtPass.Password ?? "";

            if (user.Length == 0) { SetStatus("请输入用户名。", Level.Warn); TxtUser.Focus(); return; }
            if (pass.Length == 0) { SetStatus("请输入密码。", Level.Warn); TxtPass.Focus(); return; }

            if (_registerMode)
            {
                var uerr = StoreRules.Username(user);
                if (uerr != null) { SetStatus(uerr, Level.Warn); return; }
                var perr = StoreRules.Password(pass);
                if (perr != null) { SetStatus(perr, Level.Warn); return; }
                if (pass != (TxtPass2.Password ?? "")) { SetStatus("两次输入的密码不一致。", Level.Warn); TxtPass2.Focus(); return; }
            }

            var email = "";
            var code = "";
            if (_registerMode)
            {
                email = (TxtEmail.Text ?? "").Trim();
                // Only presence is checked here; the email format check runs in BtnSendCode_Click.
                if (email.Length == 0) { SetStatus("请填写邮箱（用于接收注册验证码）。", Level.Warn); TxtEmail.Focus(); return; }
                code = (TxtEmailCode.Text ?? "").Trim();
                if (code.Length == 0) { SetStatus("请先点「发送验证码」，再填邮件里收到的验证码。", Level.Warn); TxtEmailCode.Focus(); return; }
            }

            SetBusy(true, _registerMode ? "正在注册…" : "正在登录…");
            try
            {
                AccountApi.AccountData? data;
                string err;
                if (_registerMode)
                {
                    (data, err) = await AccountApi.RegisterAsync(user, pass, null, null, email, code);
                }
                else
                {
                    (data, err) = await AccountApi.LoginAsync(user, pass);
                }

                if (data == null) { SetStatus(err, Level.Err); return; }
                if (!data.Ok)
                {
                    SetStatus(AccountApi.ErrText(data.Code, data.Msg, _registerMode ? "注册失败，请稍后重试。" : "登录失败，请稍后重试。"), Level.Err);
                    return;
                }

                // Sign-in is recorded even when the gate is not Ok, which keeps the user logged on
                // for card redemption while the window stays open.
                AccountSession.SignIn(data);
                if (AccountSession.Gate != AccountSession.CloudGate.Ok)
                {
                    SetStatus("登录成功，但账号无权限 —— 请点下方「已购卡密？点这里续时」核销卡密。", Level.Warn);
                    return;
                }

                SetStatus(_registerMode
                    ? $"注册成功，已送 3 天试用 · 欢迎，{data.Username}"
                    : $"欢迎，{data.Username}", Level.Ok);
                Finish(true);
            }
            catch (Exception ex)
            {
                SetStatus($"操作出错：{ex.Message}", Level.Err);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Needs a logged-on session because redemption sends AccountSession.Token.
        /// </summary>
        private async void TxtRedeemLink_Click(object sender, MouseButtonEventArgs e)
        {
            if (_busy) return;
            if (!AccountSession.LoggedOn) { SetStatus("请先登录账号，再使用卡密续时。", Level.Warn); TxtUser.Focus(); return; }

            var code = InputDialog.Ask(this, "卡密续时", "粘贴卡密原文（自动去除换行与空格）：", "");
            if (string.IsNullOrWhiteSpace(code)) return;
            // Removes line breaks anywhere but whitespace only at the ends.
            code = code.Replace("\r", "").Replace("\n", "").Trim();
            if (code.Length == 0) { SetStatus("卡密为空。", Level.Warn); return; }

            SetBusy(true, "正在核销卡密…");
            try
            {
                var (res, err) = await AccountApi.RedeemAsync(AccountSession.Token!, code);
                if (res == null) { SetStatus(err, Level.Err); return; }
                if (!res.Ok) { SetStatus(AccountApi.ErrText(res.Code, res.Msg, "续时失败，请确认卡密。"), Level.Err); return; }

                // The session is updated first so the gate check below sees the new time; if it is
                // still not Ok the window stays open.
                AccountSession.ApplyRedeem(res);
                SetStatus(res.Permanent
                    ? $"续时成功：卡 {res.CardNo} · 账号已永久"
                    : $"续时成功：+{res.AddedDays} 天，到期 {AccountSession.FormatTime(res.ExpiresAt)}", Level.Ok);

                if (AccountSession.Gate == AccountSession.CloudGate.Ok)
                    Finish(true);
            }
            catch (Exception ex)
            {
                SetStatus($"续时出错：{ex.Message}", Level.Err);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SetStatus(string text, Level level)
        {
            // Blank text becomes a dash so the status line never looks empty.
            TxtStatus.Text = string.IsNullOrWhiteSpace(text) ? "—" : text;
            // FindResource throws if a brush key is missing from the resources.
            DotStatus.Fill = (Brush)FindResource(level switch
            {
                Level.Ok => "BrushSuccess",
                Level.Warn => "BrushWarn",
                Level.Err => "BrushError",
                _ => "BrushBorderLight",
            });
        }

        private void SetFooter(string text) => TxtFooter.Text = text;

        /// <summary>
        /// Every input is enabled or disabled together; when going idle, UpdateEmailCooldown then
        /// overrides the send-code button so a running countdown or login mode keeps it disabled.
        /// </summary>
        private void SetBusy(bool busy, string? statusWhenBusy = null)
        {
            _busy = busy;
            TxtUser.IsEnabled = !busy;
            TxtPass.IsEnabled = !busy;
            TxtPass2.IsEnabled = !busy;
            TxtEmail.IsEnabled = !busy;
            TxtEmailCode.IsEnabled = !busy;
            BtnSendCode.IsEnabled = !busy;
            BtnGo.IsEnabled = !busy;
            TxtSwitch.IsEnabled = !busy;
            TxtRedeemLink.IsEnabled = !busy;
            BtnGo.Content = busy ? "请稍候…" : (_registerMode ? "注册并进入" : "登录并进入");

            if (!busy) UpdateEmailCooldown();
            if (busy)
            {
                if (statusWhenBusy is not null) SetStatus(statusWhenBusy, Level.Neutral);
                _slowHint.Start();
            }
            else
            {
                _slowHint.Stop();
            }
        }

        /// <summary>
        /// Refreshes every mode-dependent label and panel; called on load paths that need the form
        /// and on each mode switch.
        /// </summary>
        private void ShowAuth()
        {
            PrefillRememberedUser();
            PnlPass2.Visibility = _registerMode ? Visibility.Visible : Visibility.Collapsed;
            PnlEmailCode.Visibility = _registerMode ? Visibility.Visible : Visibility.Collapsed;
            TxtModeBadge.Text = _registerMode ? "注册账号" : "账号登录";
            TxtHeadline.Text = _registerMode ? "注册可玩映射账号" : "登录后才能使用";
            TxtSubline.Text = _registerMode
                ? "注册自动送 3 天试用；已购卡密可在登录后续时。"
                : "没有账号？30 秒完成注册（自动送 3 天试用）。";
            BtnGo.Content = _registerMode ? "注册并进入" : "登录并进入";
            TxtSwitch.Inlines.Clear();
            TxtSwitch.Inlines.Add(new System.Windows.Documents.Run(_registerMode ? "已有账号？返回登录" : "没有账号？注册新账号"));

            // In login mode with a username already filled in, for example a remembered one, focus
            // goes straight to the password.
            if (!_registerMode && !string.IsNullOrWhiteSpace(TxtUser.Text)) TxtPass.Focus();
            else TxtUser.Focus();
        }

        /// <summary>
        /// Fills the username only when the box is empty, so typed text is never overwritten; any
        /// error from LoadToken is ignored.
        /// </summary>
        private void PrefillRememberedUser()
        {
            if (string.IsNullOrWhiteSpace(TxtUser.Text))
            {
                try
                {
                    var (_, savedName, _) = AccountApi.LoadToken();
                    if (!string.IsNullOrWhiteSpace(savedName)) TxtUser.Text = savedName;
                }
                catch { }
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// With _forceShow the exit still passes the gate; otherwise it reports failure.
        /// </summary>
        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            if (_forceShow)
            {
                Finish(true);
                return;
            }
            Finish(false);
        }

        /// <summary>
        /// Any close before Finish is cancelled and replaced by the exit logic, queued on the
        /// dispatcher. When Finish later sets DialogResult the window closes again with _finished
        /// true and reaches the base handler. Null arguments are passed because BtnExit_Click does
        /// not use them.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_finished)
            {
                e.Cancel = true;
                if (!_closing)
                {
                    _closing = true;
                    Dispatcher.BeginInvoke(new Action(() => BtnExit_Click(null!, null!)));
                }
                return;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Runs at most once. Setting DialogResult closes a window opened with ShowDialog; WPF
        /// throws if the window was not opened that way, and the catch then falls back to Close.
        /// </summary>
        private void Finish(bool passed)
        {
            if (_finished) return;
            _finished = true;
            _closing = true;
            try
            {
                _emailCdTimer?.Stop();
                DialogResult = passed;
            }
            catch
            {
                try { if (IsVisible) Close(); }
                catch { }
            }
        }
    }
}
