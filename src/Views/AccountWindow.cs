/*
 * Shows the signed-in account's details from AccountSession in a WPF window, and lets the user
 * save a nickname and birth text or redeem a card code through AccountApi. Loading or
 * re-activating the window asks the session to refresh, and a failed refresh closes the window.
 * The _busy flag is shared by refresh, profile save and redeem, so the window starts no second
 * request while one is awaited. Each successful call ends by repainting the panel through
 * FillFromSession. Session change notifications are marshalled onto the dispatcher, and the
 * handler is unsubscribed when the window closes.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Input;
using KeyMouseMapper.Services;

namespace KeyMouseMapper.Views;

public partial class AccountWindow : Window
{
    /// <summary>
    /// True while an account request is awaited. While it is set, RefreshAsync only repaints from
    /// the cached session, and DoProfileAsync and DoRedeemAsync return at once, so repeated clicks,
    /// Enter presses or activations don't overlap requests.
    /// </summary>
    private bool _busy;

    public AccountWindow()
    {
        InitializeComponent();

        // Loaded covers the first showing of the window.
        Loaded += async (_, _) => await RefreshAsync();
        // Activated fires every time the window regains focus, so the data is re-fetched whenever
        // the user returns to it.
        Activated += async (_, _) => await RefreshAsync();

        // The static event keeps a reference to this window until the handler is removed in the
        // line below.
        AccountSession.Changed += OnSessionChanged;

        // Unsubscribing on Closed stops a closed window from being kept alive and updated by later
        // session changes.
        Closed += (_, _) => AccountSession.Changed -= OnSessionChanged;
    }

    // ── 窗口生命周期 ───────────────────────────────────────────────────

    private void OnSessionChanged()
    {
        // Changed may be raised off the UI thread, where setting TxtSeal would throw. BeginInvoke
        // queues the update without blocking whoever raised the event.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(UpdateSealRow));
            return;
        }
        UpdateSealRow();
    }

    private void UpdateSealRow()
    {
        if (TxtSeal is null)
            return;

        TxtSeal.Text = AccountSession.SealStateText;
        TxtSeal.Foreground = (System.Windows.Media.Brush)FindResource(
            AccountSession.SealReady ? "BrushSuccess" : "BrushTextSub");
    }

    // ── 入口 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 若当前已登录则弹出账号窗口；未登录则返回 null（调用方自行跳登录页）。
    /// </summary>
    public static AccountWindow? OpenIfLoggedOn(Window owner)
    {
        // Returns null when the user is not logged on, and the caller must handle that.
        if (!AccountSession.LoggedOn)
            return null;

        var win = new AccountWindow { Owner = owner };
        win.Show();
        return win;
    }

    // ── 刷新 ──────────────────────────────────────────────────────────

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        // No request is sent in this case, but the panel is still repainted, which shows the "not
        // logged in" placeholders when there is no account.
        if (_busy || !AccountSession.LoggedOn)
        {
            FillFromSession();
            return;
        }

        _busy = true;
        try
        {
            SetStatus("正在刷新账号信息…", Level.Neutral);
            bool ok = await AccountSession.RefreshAsync();
            if (!ok)
            {
                // A false result from the session refresh is treated as an expired login. The
                // status is set just before the window closes.
                SetStatus("登录已过期，请重新登录。", Level.Warn);
                Close();
                return;
            }
            FillFromSession();
            SetStatus("账号信息已是最新。", Level.Ok);
        }
        finally { _busy = false; }
    }

    /// <summary>把当前会话摘要填进右侧信息栏（不依赖 profile/redeems 接口）。</summary>
    private void FillFromSession()
    {
        // If reading the device id throws, a dash is shown so the rest of the panel still fills.
        try { TxtDevice.Text = KeyMouseMapper.Services.DeviceId.Value; }
        catch { TxtDevice.Text = "—"; }

        var acct = AccountSession.Current;
        if (acct is null)
        {
            TxtUsername.Text = "未登录";
            TxtNickname.Text = TxtBirth.Text = "—";
            TxtExpiry.Text   = "—";
            TxtRedeems.Text  = "未登录";
            UpdateSealRow();
            return;
        }

        TxtUsername.Text = string.IsNullOrWhiteSpace(acct.Username) ? "—" : acct.Username;
        TxtNickname.Text = string.IsNullOrWhiteSpace(acct.Nickname) ? "（未设置）" : acct.Nickname;
        TxtBirth.Text    = string.IsNullOrWhiteSpace(acct.Birth)    ? "（未设置）" : acct.Birth;

        TxtExpiry.Text = AccountSession.ExpiryText;
        // 窗口是默认浅色底：非永久时用窗口自己的（深色）文字色。
        TxtExpiry.Foreground = AccountSession.IsPermanent ? (System.Windows.Media.Brush)FindResource("BrushSuccess") : Foreground;

        UpdateSealRow();

        var list = acct.Redeems;
        if (list is null || list.Count == 0)
        {
            TxtRedeems.Text = "暂无核销记录";
            return;
        }

        var sb = new StringBuilder();
        foreach (var r in list)
        {
            // 显示脱敏的卡号（前 2 位 + **** + 末 2 位）+ 续时天数 + 时间。
            int days = (int)Math.Round(r.AddedSecs / 86400.0);
            // AddedSecs is rounded to whole days with Math.Round's default to-even rule: 259200
            // becomes 3, 129600 (1.5) becomes 2, and 216000 (2.5) also becomes 2.
            sb.Append("· ").Append(MaskCardNo(r.CardNo)).Append("　+").Append(days).Append(" 天　")
              .AppendLine(AccountSession.FormatTime(r.RedeemedAt));
        }
        // TrimEnd drops the line break left by the last AppendLine.
        TxtRedeems.Text = sb.ToString().TrimEnd();
    }

    // ── 保存资料 ───────────────────────────────────────────────────────

    private async void BtnProfile_Click(object sender, RoutedEventArgs e)
        => await DoProfileAsync();

    private async System.Threading.Tasks.Task DoProfileAsync()
    {
        if (_busy || !AccountSession.LoggedOn) return;

        // Both fields are trimmed, and empty values are still sent. An empty birth skips
        // validation.
        string nick  = (TxtNick.Text      ?? "").Trim();
        string birth = (TxtBirthEdit.Text ?? "").Trim();
        if (birth.Length > 0)
        {
            // Birth may be at most 16 characters and may contain only ASCII digits and - / . so
            // "1990-05" passes and "1990年5月" is rejected.
            if (birth.Length > 16)
            {
                SetStatus("出生年月最多 16 个字符。", Level.Warn);
                return;
            }
            foreach (char c in birth)
            {
                if (!(char.IsAsciiDigit(c) || c == '-' || c == '/' || c == '.'))
                {
                    SetStatus("出生年月只能包含数字和 - / .", Level.Warn);
                    return;
                }
            }
        }

        _busy = true;
        // The button is disabled for the call and re-enabled in finally, even on an early return
        // or an exception.
        BtnProfile.IsEnabled = false;
        try
        {
            SetStatus("正在保存资料…", Level.Neutral);
            // A null data value means the request itself failed, and err carries the message.
            // Otherwise data.Ok separates success from a server rejection.
            var (data, err) = await AccountApi.ProfileAsync(AccountSession.Token, nick, birth);
            if (data is null)
            {
                SetStatus(err, Level.Err);
                return;
            }
            if (!data.Ok)
            {
                SetStatus(AccountApi.ErrText(data.Code, data.Msg, "保存失败，请稍后重试。"), Level.Err);
                return;
            }

            // The response's Token is set to the current session token before the response is
            // applied to the session.
            data.Token = AccountSession.Token;
            AccountSession.ApplyProfile(data);
            FillFromSession();
            SetStatus("资料已保存。", Level.Ok);
        }
        catch (Exception ex)
        {
            SetStatus("保存出错：" + ex.Message, Level.Err);
        }
        finally
        {
            _busy = false;
            BtnProfile.IsEnabled = true;
        }
    }

    // ── 卡密核销 ──────────────────────────────────────────────────────

    private async void BtnRedeem_Click(object sender, RoutedEventArgs e)
        => await DoRedeemAsync();

    private void TxtRedeem_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter)
        {
            // Marking the key handled stops it from being processed further.
            e.Handled = true;
            // The task is discarded, and DoRedeemAsync reports its own errors through SetStatus.
            _ = DoRedeemAsync();
        }
    }

    private async System.Threading.Tasks.Task DoRedeemAsync()
    {
        if (_busy || !AccountSession.LoggedOn) return;

        // Line breaks are removed so a code pasted across lines is joined: "AB12\r\nCD34 " becomes
        // "AB12CD34".
        string raw = (TxtRedeem.Text ?? "").Replace("\r", "").Replace("\n", "").Trim();
        if (raw.Length == 0)
        {
            SetStatus("请先粘贴卡密。", Level.Warn);
            TxtRedeem.Focus();
            return;
        }

        _busy = true;
        BtnRedeem.IsEnabled = false;
        try
        {
            SetStatus("正在核销卡密…", Level.Neutral);
            var (data, err) = await AccountApi.RedeemAsync(AccountSession.Token, raw);
            if (data is null)
            {
                SetStatus(err, Level.Err);
                return;
            }
            if (!data.Ok)
            {
                SetStatus(AccountApi.ErrText(data.Code, data.Msg, "续时失败，请确认卡密。"), Level.Err);
                return;
            }

            AccountSession.ApplyRedeem(data);
            TxtRedeem.Clear();
            FillFromSession();
            // A permanent result names the card, otherwise the message shows the added days and
            // the new expiry.
            SetStatus(data.Permanent
                ? $"续时成功：卡 {data.CardNo} · 账号已永久"
                : $"续时成功：+{data.AddedDays} 天，到期 {AccountSession.FormatTime(data.ExpiresAt)}", Level.Ok);
        }
        catch (Exception ex)
        {
            SetStatus("续时出错：" + ex.Message, Level.Err);
        }
        finally
        {
            _busy = false;
            BtnRedeem.IsEnabled = true;
        }
    }

    // ── 退出 / 关闭 ────────────────────────────────────────────────────

    private void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        // The session is signed out before the window closes.
        AccountSession.SignOut();
        Close();
    }

    // ── 状态文字 ──────────────────────────────────────────────────────

    private enum Level { Neutral, Ok, Warn, Err }

    private void SetStatus(string text, Level level)
    {
        // Blank text, such as an empty error from the API, is shown as a dash.
        TxtStatus.Text = string.IsNullOrWhiteSpace(text) ? "—" : text;
        // Neutral and any other value fall through to BrushBorderLight.
        DotStatus.Fill = (System.Windows.Media.Brush)FindResource(level switch
        {
            Level.Ok => "BrushSuccess",
            Level.Warn => "BrushWarn",
            Level.Err => "BrushError",
            _ => "BrushBorderLight"
        });
    }

    // 卡号脱敏展示：前 2 位 + **** + 末 2 位；4 位及以下原样显示
    private static string MaskCardNo(string? no)
    {
        if (string.IsNullOrEmpty(no)) return "(未命名)";
        // "ABCDEFGH" becomes "AB****GH". A five-character "ABCDE" becomes "AB****DE", so the
        // masked form can be longer than the input.
        return no.Length <= 4 ? no : no[..2] + "****" + no[^2..];
    }

    // ── 窗口样式 ──────────────────────────────────────────────────────

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is pressed, hence the check.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
        => Close();
}
