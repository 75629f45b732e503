/*
 * Backs the settings page by copying saved settings and engine state into its controls, then
 * writing each user change straight back to the matching service and reporting the result in a
 * status text. On load, saved values fill the controls while _suppress is set. The serial ports
 * are listed only once, and the connection and lease lines are shown. From then on, engine serial
 * events and lease change notifications keep those lines current. Rotation is not kept here: it is
 * read from, and saved into, the mapping view's current scheme.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using KeyMouseMapper.Interop;
using KeyMouseMapper.Services;

namespace KeyMouseMapper.Views;

/// <summary>
/// 「设置」页：串口连接、坐标方向、手机指针、运行时保险、新版授权入口、手柄模式与皮肤。
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Port is the name handed to SerialOpen and compared when choosing the selection; Label is
    /// only the display text built in RefreshPorts.
    /// </summary>
    private sealed record PortItem(string Port, string Label);

    /// <summary>
    /// One editable row of the gamepad key map; Vk keeps whatever the user typed (decimal or
    /// 0x-prefixed hex) and is parsed only when the map is applied.
    /// </summary>
    private sealed class KeyMapRow
    {
        public string Name { get; init; } = "";
        public string Vk { get; set; } = "0";
    }

    /// <summary>
    /// Set while code itself changes CmbRotation, so CmbRotation_SelectionChanged does not save a
    /// selection the user never made.
    /// </summary>
    private bool _suppress;
    /// <summary>上次刷新串口时没有可连的原因（找到串口时为空），未连接时跟在「未连接」后面。</summary>
    private string _noPortReason = "";

    public SettingsView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Rotation is re-read each time the page becomes visible, because the current scheme can
        // change on the mapping page while this one is hidden.
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) ShowRotation(); };
        EngineService.Instance.EngineEvent += (evt, _, _) =>
        {
            // Only connection-related events refresh the status line; every other engine event is
            // ignored here.
            if (evt is WmEvent.SERIAL_CONNECTED or WmEvent.SERIAL_DISCONNECTED or WmEvent.DEVICE_INFO or WmEvent.SERIAL_RECONNECTED)
                UpdateConnState();
        };
        // BeginInvoke puts UpdateV2 on this view's dispatcher thread whichever thread raises
        // Changed, since it writes to controls.
        RunLeaseV2.Changed += () => Dispatcher.BeginInvoke(new Action(UpdateV2));
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Raised while saved values are copied into the controls and cleared before ShowRotation,
        // which raises and clears it on its own.
        _suppress = true;
        var shield = RunShieldSettings.Load();
        ChkShield.IsChecked = shield.Enabled;
        ChkShieldHint.IsChecked = shield.ShowHint;
        ChkV2.IsChecked = RunLeaseV2.Enabled;
        ChkGamepad.IsChecked = GamepadMode.GetEnabledFromEngine();
        ChkInvertLY.IsChecked = GamepadMode.ReadInvertLYSaved() != 0;
        var map = GamepadMode.ReadKeyMapSaved();
        KeyMapList.ItemsSource = GamepadMode.ButtonNames
            .Select((n, i) => new KeyMapRow { Name = n, Vk = map[i].ToString() }).ToList();
        _suppress = false;
        ShowRotation();
        // Ports are listed only when the combo is still empty, so a later Loaded keeps the user's
        // list and selection.
        if (CmbPorts.Items.Count == 0) RefreshPorts();
        UpdateConnState();
        UpdateV2();
    }

    // ---------------- 连接 ----------------

    private void BtnRefreshPorts_Click(object sender, RoutedEventArgs e) => RefreshPorts();

    private void RefreshPorts()
    {
        var ports = EngineService.Instance.SerialList();
        CmbPorts.ItemsSource = ports.Select(p => new PortItem(p,
            p + (SerialPortHints.Describe(p) is { } d ? "　" + d : "") + (SerialPortHints.LooksLikeBoard(p) ? "　（像盒子）" : ""))).ToList();
        // Prefers the port SerialPortHints picks as the board, else the first listed one; with no
        // ports, best is null.
        var best = SerialPortHints.BestBoardPort(ports) ?? ports.FirstOrDefault();
        // ItemsSource was just set to a List<PortItem>; when best is null no item matches and the
        // selection is cleared.
        CmbPorts.SelectedItem = ((List<PortItem>)CmbPorts.ItemsSource).FirstOrDefault(i => i.Port == best);
        // No ports with the engine loaded gives guidance text, no ports with the engine unloaded
        // gives its LoadError, and any port found gives an empty reason, so UpdateConnState then
        // shows a bare not-connected text.
        _noPortReason = ports.Length > 0 ? ""
            : EngineService.Instance.IsAvailable ? "没有找到串口（换一根能传数据的线，确认盒子上电后重新刷新）"
            : EngineService.Instance.LoadError;
        UpdateConnState();
    }

    private void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        var svc = EngineService.Instance;
        // The button toggles: a connected port is closed, otherwise the selected port is opened.
        if (svc.SerialGetInfo(out var info) && info.connected != 0)
        {
            svc.SerialClose();
            UpdateConnState();
            return;
        }
        if (CmbPorts.SelectedItem is not PortItem p) { TxtConnState.Text = "未连接：先点「刷新串口」并选一个串口。"; return; }
        int rc = svc.SerialOpen(p.Port);
        UpdateConnState();
        // UpdateConnState runs first, and on failure its generic text is replaced by one naming
        // the port and the engine's error text.
        if (rc != WmErrorCode.OK) TxtConnState.Text = $"未连接：{p.Port} 连接失败（{svc.ErrorText(rc)}）";
    }

    private void UpdateConnState()
    {
        var svc = EngineService.Instance;
        // Connected only when SerialGetInfo succeeds and reports connected; a connected but not
        // online device gets an extra not-responding note.
        bool connected = svc.SerialGetInfo(out var info) && info.connected != 0;
        BtnConnect.Content = connected ? "断开" : "连接";
        TxtConnState.Text = connected
            ? $"已连接 {info.port} · 固件 {info.fwName} · 协议 {info.protoMajor}.{info.protoMinor}" + (info.online != 0 ? "" : " · 设备未响应")
            : "未连接" + (_noPortReason.Length > 0 ? "：" + _noPortReason : "");
    }

    // ---------------- 坐标方向 ----------------

    private void ShowRotation()
    {
        _suppress = true;
        // 90 maps to index 1, 270 to index 2, and anything else (0, 180, or no scheme at all) to
        // index 0.
        int rot = MappingView.Instance?.CurrentScheme?.Rotation ?? 0;
        CmbRotation.SelectedIndex = rot == 90 ? 1 : rot == 270 ? 2 : 0;
        _suppress = false;
    }

    private void CmbRotation_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Each ComboBoxItem's Tag holds the rotation in degrees as text; items without a string
        // Tag are ignored.
        if (_suppress || CmbRotation.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        var view = MappingView.Instance;
        // Without a current scheme the pick is not stored, and the combo keeps it until
        // ShowRotation runs again.
        if (view?.CurrentScheme == null) return;
        view.CurrentScheme.Rotation = int.Parse(tag, CultureInfo.InvariantCulture);
        view.SaveCurrent();
    }

    // ---------------- 手机指针 ----------------

    private void BtnOverlay_Click(object sender, RoutedEventArgs e) => new PointerOverlayWindow().Show();

    // ---------------- 运行时保险 / 授权入口 ----------------

    private void ChkShield_Click(object sender, RoutedEventArgs e)
    {
        // The saved settings are loaded first and only the two flags are overwritten, so any other
        // saved fields keep their values.
        var d = RunShieldSettings.Load();
        d.Enabled = ChkShield.IsChecked == true;
        d.ShowHint = ChkShieldHint.IsChecked == true;
        RunShieldSettings.Save(d);
        (Window.GetWindow(this) as MainWindow)?.PrimeShieldPassthrough();
    }

    private void ChkV2_Click(object sender, RoutedEventArgs e)
    {
        bool on = ChkV2.IsChecked == true;
        RunLeaseV2.SetEnabled(on);
        // The lease loop is started only when switching on; switching off just records the
        // setting.
        if (on) RunLeaseV2.StartLoop(AccountSession.Token);
        UpdateV2();
    }

    private void UpdateV2()
    {
        // The checkbox is re-read from RunLeaseV2.Enabled rather than left as clicked, so it
        // always shows the service's state.
        ChkV2.IsChecked = RunLeaseV2.Enabled;
        TxtV2Status.Text = RunLeaseV2.StatusLine();
    }

    // ---------------- 手柄模式 ----------------

    private void ChkGamepad_Click(object sender, RoutedEventArgs e)
    {
        // False means the engine could not apply the mode, which the message reports separately
        // from the on/off result.
        bool ok = GamepadMode.SetAndSave(ChkGamepad.IsChecked == true);
        TxtGamepad.Text = ok ? (ChkGamepad.IsChecked == true ? "手柄模式已开启" : "手柄模式已关闭") : "引擎不支持手柄模式（设置已保存，换新版引擎后生效）";
    }

    private void ChkInvertLY_Click(object sender, RoutedEventArgs e)
    {
        bool ok = GamepadMode.SetInvertLYAndSave(ChkInvertLY.IsChecked == true ? 1 : 0);
        TxtGamepad.Text = ok ? "Y 反向已更新" : "引擎不支持 Y 反向（设置已保存）";
    }

    private void BtnApplyKeyMap_Click(object sender, RoutedEventArgs e)
    {
        // Every row is parsed before anything is sent; the first bad row stops the apply and
        // leaves the engine untouched.
        var rows = (List<KeyMapRow>)KeyMapList.ItemsSource;
        var map = new int[rows.Count];
        for (int i = 0; i < rows.Count; i++)
        {
            var t = rows[i].Vk.Trim();
            // Examples: "0x41" parses 41 as hex to 65, "65" gives 65, a bare "0x" fails, and "-1"
            // parses but then fails the range check below.
            bool ok = t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.TryParse(t[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out map[i])
                : int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out map[i]);
            // Only 0 to 0xFFFF is accepted, so 0x10000 is rejected even though it parses.
            if (!ok || map[i] < 0 || map[i] > 0xFFFF)
            {
                TxtGamepad.Text = $"「{rows[i].Name}」的 VK 填得不对：{t}";
                return;
            }
        }
        // The map holds one entry per row, in button order.
        TxtGamepad.Text = GamepadMode.SetKeyMapAndSave(map) ? "按键映射已应用" : "引擎不支持按键映射（设置已保存）";
    }
}
