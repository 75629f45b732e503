/*
 * Code-behind for a two-tab WPF page that manages mapping schemes in a local library and in an
 * online catalogue. On the local side, `SchemeStore` supplies the names in the list, and selecting
 * one loads it into `_current`. Every local action (apply, rename, delete, share code, export,
 * upload) first passes through `RequireScheme`. Share-code, file and cloud imports all end in
 * `DoImport`, which resolves name clashes, saves, refreshes the list and reselects. A cloud
 * download then continues into `ApplyScheme`. Cloud access follows `AccountSession`: the lock
 * overlay and upload tooltip are recomputed after account changes, tab switches and login dialogs,
 * and `_cloudBusy` stops list fetches from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using KeyMouseMapper.Models;
using KeyMouseMapper.Services;

namespace KeyMouseMapper.Views;

/// <summary>
/// 「方案市场」页 —— 本地方案库：按名字列出已保存的映射方案，一键应用到当前引擎，
/// 并支持导出/导入 .kwmap.json 分享码（复制到剪贴板 / 导出为文件；粘贴分享码 / 从文件导入）。
/// 「云端方案」页签：登录且未到期后可在线浏览、下载、上传、评分、举报（见 SchemeCloudClient）。
/// </summary>
public partial class SchemeMarketView : UserControl
{
    /// <summary>
    /// Only the selection handler sets this, by loading from disk, and several paths clear it.
    /// Handlers use `_current!` only after `RequireScheme` has confirmed it is set, and rename
    /// changes its `Name` in place.
    /// </summary>
    private SchemeModel? _current;            // 左侧列表当前选中的方案
    private List<CloudRow> _cloudRows = new();// 云端列表行（带详情载荷）
    /// <summary>
    /// The `Scheme` of the selected cloud row, or null with no selection. Apply, rate and report
    /// refuse to run while it is null.
    /// </summary>
    private SchemeCloudClient.CloudScheme? _cloudCurrent; // 云端当前选中
    /// <summary>
    /// Re-entrancy flag for `RefreshCloudAsync`. A call made while a fetch is still awaiting
    /// returns at once and is not queued, so switching tabs during a load starts no second request.
    /// </summary>
    private bool _cloudBusy;

    public SchemeMarketView() => InitializeComponent();

    /// <summary>
    /// Host window, used as the owner of every dialog. It is null while the control is not inside a
    /// window.
    /// </summary>
    private Window? Owner => Window.GetWindow(this);

    /// <summary>
    /// Each Loaded subscribes to `AccountSession.Changed` and each Unloaded removes it, so repeated
    /// load/unload cycles stay balanced.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RefreshList();
        // 登录/续时/退出后同步“云端上传”按钮与云端页锁遮罩。
        AccountSession.Changed += OnAccountChanged;
        UpdateCloudGate();
        UpdateUploadEnabled();
        // 进页即拉一次云端列表。
        _ = RefreshCloudAsync();
    }

    private void OnAccountChanged()
    {
        // `Changed` may be raised from any thread, so the UI update is marshalled onto the
        // dispatcher. Any exception from the invoke is swallowed so it cannot reach whoever raised
        // the event.
        try { Dispatcher.Invoke(() => { UpdateCloudGate(); UpdateUploadEnabled(); }); }
        catch { }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        AccountSession.Changed -= OnAccountChanged;
    }

    // ------------------------------------------------------------------ 共同

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshList();
        // Lists the library a second time only to get the count for the message.
        SetStatus($"已刷新方案库，共 {SchemeStore.ListSchemes().Count} 个方案。");
    }

    /// <summary>重建左侧列表，刷新计数、选中与详情；尽量保留刷新前选中的项。</summary>
    private void RefreshList()
    {
        // Capture the selected name before rebuilding, because replacing `ItemsSource` can clear
        // the selection and, through the selection handler, `_current`. Example: after renaming
        // A→B, `keep` is "B", the new list contains "B", and B is reselected.
        var keep = _current?.Name;
        var names = SchemeStore.ListSchemes();
        LstSchemes.ItemsSource = names;
        TxtCount.Text = $"方案库 {names.Count} 个";

        // `Contains` is case-sensitive here, while `SelectName` matches ignoring case. Setting
        // `SelectedIndex` raises SelectionChanged, which reloads the scheme from disk into
        // `_current`; if the index is unchanged, no event fires and `_current` stays as it was.
        if (keep != null && names.Contains(keep))
        {
            SelectName(keep);        // 同步重载详情
        }
        else
        {
            _current = null;
            TxtSummary.Text = "未选择方案";
            TxtShareCode.Text = "";
            TxtCodeLen.Text = "分享码长度：—";
        }
    }

    /// <summary>左侧选择变化：载入方案并刷新详情 / 分享码。</summary>
    private void LstSchemes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var name = LstSchemes.SelectedItem as string;
        if (string.IsNullOrEmpty(name))
        {
            _current = null;
            TxtSummary.Text = "未选择方案";
            TxtShareCode.Text = "";
            TxtCodeLen.Text = "分享码长度：—";
            return;
        }

        // A null result is handled as a failed read: the details are cleared and `_current` is
        // left null, so later actions stop at `RequireScheme`.
        var m = SchemeStore.Load(name);
        if (m == null)
        {
            _current = null;
            TxtSummary.Text = $"{name}（读取失败）";
            TxtShareCode.Text = "";
            TxtCodeLen.Text = "分享码长度：—";
            SetStatus($"读取方案「{name}」失败：文件可能已损坏或被删除。");
            return;
        }

        _current = m;
        // 换方案时清掉旧分享码，避免拿一份别人的码当自己的
        TxtSummary.Text = $"{name} · {SchemeShare.Describe(m)}";
        // Every selection change empties the share code, so the box never shows a code for a
        // scheme other than the selected one.
        TxtShareCode.Text = "";
        TxtCodeLen.Text = "分享码长度：—";
        SetStatus($"已选中方案「{name}」，可生成分享码或应用为当前方案。");
    }

    private void SelectName(string name)
    {
        for (var i = 0; i < LstSchemes.Items.Count; i++)
        {
            // The first case-insensitive match wins; if nothing matches, the selection is left as
            // it is.
            if (string.Equals(LstSchemes.Items[i] as string, name, StringComparison.OrdinalIgnoreCase))
            {
                LstSchemes.SelectedIndex = i;
                return;
            }
        }
    }

    // ------------------------------------------------------------------ 本地库操作

    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireScheme()) return;
        // Only an explicit Yes continues; any other result counts as a cancel.
        if (UiBox.Show(Owner, $"把「{_current!.Name}」应用为当前方案？\n\n将写入引擎（引擎已加载时）并保存到本地方案库。",
                "应用为当前方案", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
        {
            SetStatus("已取消应用。");
            return;
        }
        ApplyScheme(_current!);
    }

    /// <summary>本地库方案 → 写库 → 记为当前方案 → 引擎已加载则立即推送。</summary>
    private bool ApplyScheme(SchemeModel m)
    {
        // Saving comes first; if it throws, the method returns before the engine's current-scheme
        // globals are touched.
        try { SchemeStore.Save(m); }
        catch (Exception ex) { SetStatus("保存到方案库失败：" + ex.Message); return false; }

        // The current scheme is recorded even when the engine is not loaded, so it can take effect
        // later.
        EngineService.CurrentSchemeName = m.Name;
        EngineService.CurrentScheme = m;

        var svc = EngineService.Instance;
        // Returns false here even though the save succeeded. `BtnCloudApply_Click` reads false as
        // "stored but not applied to the engine".
        if (!svc.IsAvailable)
        {
            SetStatus($"「{m.Name}」已存入方案库；引擎未加载，打开映射编辑页后自动生效。");
            return false;
        }
        bool pushed = svc.PushScheme(m);
        SetStatus(pushed
            ? $"已应用「{m.Name}」：引擎已加载该方案（{m.Components.Count} 个组件）。"
            : $"「{m.Name}」已存入方案库，但推送引擎失败，请在映射编辑页重新加载一次。");
        return pushed;
    }

    private void BtnRename_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireScheme()) return;
        var old = _current!.Name;

        var ask = InputDialog.Ask(Owner, "重命名方案", "新方案名", old);
        // `Ask` returns null for Cancel; an OK with blank or whitespace text is also treated as a
        // cancel after trimming.
        if (ask == null) { SetStatus("已取消重命名。"); return; }   // 点「取消」
        var newName = (ask ?? "").Trim();                            // 点「确定」
        if (string.IsNullOrWhiteSpace(newName)) { SetStatus("已取消重命名。"); return; }

        // `CheckName` returns an empty string for a valid name and an error message otherwise.
        var nameErr = SchemeShare.CheckName(newName);
        if (nameErr != "")
        {
            UiBox.Show(Owner, nameErr, "重命名方案", MessageBoxButton.OK, MessageBoxImage.Warning);
            SetStatus("重命名失败：" + nameErr);
            return;
        }
        if (SchemeStore.Exists(newName))
        {
            SetStatus($"重命名失败：方案「{newName}」已存在。");
            UiBox.Show(Owner, $"方案「{newName}」已存在，请换一个名字。", "重命名方案", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The name is changed in place before saving so the file is written under the new
            // name. Every failure path below decides whether to restore the old name.
            _current.Name = newName;
            // Save under the new name before deleting the old file, so a failed save still leaves
            // the old file on disk and the scheme under its old name.
            if (!SchemeStore.Save(_current))
            {
                _current.Name = old;
                SetStatus($"重命名失败：{ArchiveCrypto.LastError ?? "方案无法保存"}；方案仍叫「{old}」。");
                return;
            }
            // Runs only after the save under the new name has succeeded.
            SchemeStore.Delete(old);
        }
        catch (Exception ex)
        {
            // If the new file already exists (the save worked but deleting the old file threw),
            // the new name is kept, because it matches a file on disk.
            if (!SchemeStore.Exists(newName)) _current.Name = old;
            SetStatus("重命名失败：" + ex.Message);
            return;
        }

        // Tells the mapping view, if one exists, which name changed to which, before the list is
        // rebuilt and the new name reselected.
        MappingView.Instance?.FollowRename(old, newName);
        RefreshList();
        SetStatus($"已重命名为「{newName}」。");
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireScheme()) return;
        var name = _current!.Name;
        if (UiBox.Show(Owner, $"确定从方案库删除「{name}」？\n\n该操作不可恢复（磁盘上的 {name}.json 会被删除）。",
                "删除方案", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            SetStatus("已取消删除。");
            return;
        }
        try { SchemeStore.Delete(name); }
        catch (Exception ex) { SetStatus("删除失败：" + ex.Message); return; }

        // Clearing `_current` first leaves `RefreshList` nothing to keep, so the details panel
        // resets.
        _current = null;
        RefreshList();
        SetStatus($"已删除方案「{name}」。");
    }

    // ------------------------------------------------------------------ 分享码

    private void BtnGenCode_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireScheme()) return;
        // On failure the previous code is also cleared, so no stale code can be copied.
        if (!SchemeShare.TryExport(_current!, out var code, out var err))
        {
            TxtShareCode.Text = "";
            TxtCodeLen.Text = "分享码长度：—";
            SetStatus("生成分享码失败：" + err);
            return;
        }
        TxtShareCode.Text = code;
        // The length counts characters of the code string.
        TxtCodeLen.Text = $"分享码长度：{code.Length} 字符（{_current!.Name} · {_current.Components.Count} 个组件）";
        SetStatus($"已生成「{_current.Name}」的分享码，点「复制分享码」即可发送给别人。");
    }

    private void BtnCopyCode_Click(object sender, RoutedEventArgs e)
    {
        var code = TxtShareCode.Text ?? "";
        if (code.Length == 0)
        {
            SetStatus("还没有分享码：请先选中方案并点「生成分享码」。");
            return;
        }
        try
        {
            // Setting the clipboard can throw; the catch below handles it.
            Clipboard.SetText(code);
            SetStatus($"分享码已复制到剪贴板（{code.Length} 字符）。");
        }
        catch (Exception ex)
        {
            // 剪贴板偶尔被独占（如远程桌面）。写入失败时退而求其次：把文本全选高亮，便于用户手动 Ctrl+C。
            TxtShareCode.Focus();
            TxtShareCode.SelectAll();
            SetStatus("自动复制失败（" + ex.Message + "），已全选文本框，请手动按 Ctrl+C 复制。");
        }
    }

    private void BtnExportFile_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireScheme()) return;
        // The suggested file name adds ".kwmap.json" to the scheme name, and `AddExtension`
        // appends ".json" only when the typed name lacks an extension.
        var dlg = new SaveFileDialog
        {
            FileName = _current!.Name + ".kwmap.json",
            DefaultExt = ".json",
            Filter = "可玩映射方案 (*.kwmap.json)|*.kwmap.json|JSON 文件 (*.json)|*.json|全部文件|*.*",
            AddExtension = true,
        };
        // `ShowDialog` returns a nullable bool, and only true continues.
        if (dlg.ShowDialog(Owner) != true) { SetStatus("已取消导出。"); return; }

        // `ExportToFile` returns an empty string on success, otherwise the error text shown in the
        // status.
        var err = SchemeShare.ExportToFile(_current!, dlg.FileName);
        SetStatus(err == "" ? $"已导出到文件：{dlg.FileName}" : "导出失败：" + err);
    }

    // ------------------------------------------------------------------ 导入

    private void BtnImportCode_Click(object sender, RoutedEventArgs e)
    {
        var code = TxtImportCode.Text ?? "";
        // Whitespace-only input is rejected, but the untrimmed text is what reaches `TryImport`.
        if (code.Trim().Length == 0)
        {
            SetStatus("请先把分享码粘贴到下方文本框。");
            return;
        }
        if (!SchemeShare.TryImport(code, out var m, out var err))
        {
            SetStatus("导入失败：" + err);
            return;
        }
        // `m!` relies on `TryImport` setting the model whenever it returns true.
        DoImport(m!);
    }

    private void BtnImportFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "可玩映射方案 (*.kwmap.json)|*.kwmap.json|JSON 文件 (*.json)|*.json|全部文件|*.*",
            DefaultExt = ".json",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog(Owner) != true) { SetStatus("已取消导入。"); return; }

        if (!SchemeShare.TryImportFromFile(dlg.FileName, out var m, out var err))
        {
            SetStatus("导入失败：" + err);
            return;
        }
        DoImport(m!);
    }

    private void BtnClearImport_Click(object sender, RoutedEventArgs e)
    {
        TxtImportCode.Clear();
        SetStatus("已清空导入框。");
    }

    /// <summary>把解出的方案写入本地库：重名询问覆盖 / 另存为，写库，刷新列表并选中。</summary>
    private bool DoImport(SchemeModel m)
    {
        // 校验导入的名字
        var nameErr = SchemeShare.CheckName(m.Name);
        // The raw name is validated first, and only then trimmed for the existence check and the
        // saved name.
        if (nameErr != "")
        {
            SetStatus("导入失败：方案名「" + m.Name + "」不合法 —— " + nameErr);
            return false;
        }

        var targetName = m.Name.Trim();
        var existed = SchemeStore.Exists(targetName);
        if (existed)
        {
            // The alternative name is worked out against the current library before asking, so the
            // dialog can show the exact name a No would use.
            var alt = SchemeShare.MakeUniqueName(targetName, SchemeStore.ListSchemes());
            var ch = UiBox.Show(Owner, $"方案库里已经有「{targetName}」了：\n\n" +
                                $"● 是(Y) = 覆盖它\n● 否(N) = 另存为「{alt}」\n● 取消 = 不导入",
                                "方案名冲突", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (ch == MessageBoxResult.Cancel) { SetStatus("已取消导入（未改动方案库）。"); return false; }
            // Yes keeps `targetName`, so the save below overwrites the existing scheme.
            if (ch == MessageBoxResult.No) targetName = alt;   // 否 = 另存为
        }

        // The final name is written back into the model so the saved file and the list entry
        // agree.
        m.Name = targetName;

        // 唯一组件去重，返回的说明附在状态栏后。
        var dupNote = m.NormalizeUniqueSingletons();

        try { SchemeStore.Save(m); }
        catch (Exception ex) { SetStatus("写入方案库失败：" + ex.Message); return false; }

        RefreshList();
        // Reselecting triggers a reload from disk, so `_current` becomes the saved copy rather
        // than the imported object.
        SelectName(targetName);
        TxtImportCode.Clear();
        SetStatus($"已导入方案「{targetName}」（{m.Components.Count} 个组件），可在左侧选中后应用。"
                  + (dupNote == null ? "" : "　·　" + dupNote));
        // True only after a successful save. Cloud apply goes on to `ApplyScheme` only in that
        // case.
        return true;
    }

    // ------------------------------------------------------------------ 云端（接在线后端）

    /// <summary>方案的一行数据（同时承载卡片展示与下一步拉详情所需载荷）。</summary>
    private class CloudRow
    {
        /// <summary>
        /// `Title` and `Sub` feed the list card; `Scheme` carries the listed item so selection can
        /// fill the details and give the ID to the cloud actions.
        /// </summary>
        public string Title { get; set; } = "";
        public string Sub { get; set; } = "";
        public SchemeCloudClient.CloudScheme? Scheme { get; set; }
    }

    /// <summary>两个页签：「本地方案库」分享码互传 / 「云端方案」在线拉取、上传、评分、举报。
    /// 切到云端页签时拉取一次方案列表。</summary>
    private void BtnTabLocal_Click(object sender, RoutedEventArgs e) => ShowTab(true);
    /// <summary>
    /// Switches to the cloud tab and then fetches; a fetch already in progress makes this one
    /// return at once.
    /// </summary>
    private void BtnTabCloud_Click(object sender, RoutedEventArgs e) { ShowTab(false); _ = RefreshCloudAsync(); }

    /// <summary>按账户状态刷新云端遮罩：未登录 / 无权限 / 过期时显示对应文字，否则隐藏遮罩。</summary>
    private void UpdateCloudGate()
    {
        // Each locked state sets its own texts and falls through to show the overlay. Any other
        // gate value hides the overlay and returns before the final line.
        switch (AccountSession.Gate)
        {
            case AccountSession.CloudGate.NotLoggedOn:
                TxtGateTitle.Text = "云端方案需要登录";
                TxtGateMsg.Text = "登录账号且未到期才能浏览 / 下载云端方案。本地分享码互传不受影响。";
                BtnGateLogin.Content = "登录 / 注册";
                break;
            case AccountSession.CloudGate.NoPermission:
                TxtGateTitle.Text = "账号无权限";
                TxtGateMsg.Text = "当前账号没有方案广场权限（到期时间为 0）。使用卡密续时后即可访问云端方案。";
                BtnGateLogin.Content = "打开账号中心 · 续时";
                break;
            case AccountSession.CloudGate.Expired:
                TxtGateTitle.Text = "账号已到期";
                TxtGateMsg.Text = "账号授权已到期。使用卡密续时后即可继续浏览 / 下载云端方案。";
                BtnGateLogin.Content = "打开账号中心 · 续时";
                break;
            default:
                PnlCloudGate.Visibility = Visibility.Collapsed;
                return; // 可用：不再遮挡
        }
        PnlCloudGate.Visibility = Visibility.Visible;
    }

    /// <summary>「上传到云端」按钮不再用 IsEnabled 锁死 —— 没权限 / 没登录时的可用性由
    /// <see cref="BtnCloudUpload_Click"/> 按账户状态弹引导登录窗决定（而不是“按钮置灰→静悄悄没反应”）。
    /// 按钮文案 / 悬停提示仍按账户状态给引导。</summary>
    private void UpdateUploadEnabled()
    {
        // `canUse` only picks the tooltip; the button itself always stays clickable.
        var canUse = AccountSession.CanUseCloud();
        BtnCloudUpload.IsEnabled = true;                 // 始终可点：由 Click 里弹登录窗 / 校验权限兜底
        BtnCloudUpload.ToolTip = canUse
            ? "把当前方案上传到云端（需管理员审核通过后展示）"
            : "未登录或登录已过期 —— 点击后会弹登录窗，登录成功即继续上传";
    }

    /// <summary>锁定态按钮：已登录 / 无权限 → 打开账号中心（续时）；未登录 → 弹登录窗。
    /// 登录阻塞后重判门，已解锁则立刻拉数据。</summary>
    private void BtnGateLogin_Click(object sender, RoutedEventArgs e)
    {
        // A logged-on user who is gated (expired or without permission) gets the account window;
        // otherwise the login dialog opens modally.
        if (AccountSession.LoggedOn)
        {
            AccountWindow.OpenIfLoggedOn(Owner);   // 已登录（过期 / 无权限）→ 打开账号中心续时
        }
        else
        {
            var login = new ActivationWindow(false) { Owner = Owner };
            login.ShowDialog();                     // 未登录 → 弹登录窗
        }
        // The state is re-evaluated once the dialog or window call returns, and the list is
        // fetched only if the cloud is now usable.
        UpdateCloudGate();
        UpdateUploadEnabled();
        if (AccountSession.CanUseCloud()) _ = RefreshCloudAsync();
    }

    private void ShowTab(bool local)
    {
        PanelLocalList.Visibility = local ? Visibility.Visible : Visibility.Collapsed;
        PanelLocalRight.Visibility = local ? Visibility.Visible : Visibility.Collapsed;
        PanelCloudList.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
        PanelCloudRight.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
        UpdateCloudGate();
        UpdateUploadEnabled();
        // `FindResource` throws if either style key is missing from the resources.
        BtnTabLocal.Style = (Style)FindResource(local ? "BtnPrimary" : "BtnGhost");
        BtnTabCloud.Style = (Style)FindResource(local ? "BtnGhost" : "BtnPrimary");
        TxtModeHint.Text = local ? "本地 · 分享码互传" : "云端 · 在线方案库";
    }

    /// <summary>拉取云端方案列表。</summary>
    private async Task RefreshCloudAsync()
    {
        if (_cloudBusy) return;
        _cloudBusy = true;
        try
        {
            TxtCloudState.Text = "云端 · 加载中…";
            // A null list means the request failed; `err` then holds the reason.
            var (list, err) = await SchemeCloudClient.ListAsync("new", "", "", 1, 100, "scheme", null);
            if (list == null)
            {
                TxtCloudState.Text = "云端 · 不可达";
                TxtCloudSummary.Text = "连不上云端（" + err + "），已降级为本地模式。";
                // Clearing the rows also clears the list, so the stale cloud list disappears on
                // failure.
                LstCloudSchemes.ItemsSource = null;
                _cloudRows = new();
                return;
            }
            var rows = new List<CloudRow>();
            foreach (var s in list.Rows)
            {
                // Example: tags ["fps","aim"] become "fps · aim"; a null or empty tag list shows
                // the no-tags placeholder.
                var tags = (s.Tags != null && s.Tags.Count > 0) ? string.Join(" · ", s.Tags) : "无标签";
                rows.Add(new CloudRow
                {
                    Title = s.Title,
                    Sub = $"{s.Game}  |  {s.AuthorName ?? "匿名"}  |  下载 {s.Downloads}  |  {tags}",
                    Scheme = s,
                });
            }
            _cloudRows = rows;
            LstCloudSchemes.ItemsSource = rows;
            TxtCloudState.Text = $"云端 · 在线 · {list.Total} 个方案";
            // `list.Total` is the server's count and can be larger than the number of rows
            // returned, so both are shown.
            TxtCloudSummary.Text = $"共 {list.Total} 个方案（显示前 {rows.Count} 个）";
        }
        finally { _cloudBusy = false; }
    }

    private void LstCloudSchemes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Covers both no selection and a non-row item; either one resets the cloud selection.
        if (LstCloudSchemes.SelectedItem is not CloudRow row)
        {
            _cloudCurrent = null;
            TxtCloudDetail.Text = "未选择云端方案";
            return;
        }
        _cloudCurrent = row.Scheme;
        var s = row.Scheme!;
        var tags = (s.Tags != null && s.Tags.Count > 0) ? string.Join("、", s.Tags) : "无";
        TxtCloudDetail.Text = $"标题：{s.Title}\n" +
                              $"作者：{s.AuthorName ?? "匿名"}\n" +
                              $"游戏：{(string.IsNullOrEmpty(s.Game) ? "未填" : s.Game)}\n" +
                              $"标签：{tags}\n" +
                              $"下载：{s.Downloads} 次\n" +
                              $"大小：{FmtSize(s.RawSize)}\n" +
                              $"上传：{FmtTime(s.CreatedAt)}";
    }

    /// <summary>
    /// The unit depends on size: 500 → "500 B", 1536 → "1.5 KB", 1048576 → "1.00 MB".
    /// </summary>
    private static string FmtSize(int n) => n < 1024 ? n + " B" : n < 1048576 ? (n / 1024.0).ToString("0.0") + " KB" : (n / 1024.0 / 1024.0).ToString("0.00") + " MB";
    /// <summary>
    /// Zero or negative times show a dash; values outside the range accepted by
    /// `FromUnixTimeSeconds` throw and also end as a dash.
    /// </summary>
    private static string FmtTime(long ts) { if (ts <= 0) return "—"; try { return DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime().ToString("yyyy-MM-dd HH:mm"); } catch { return "—"; } }

    private async void BtnCloudApply_Click(object sender, RoutedEventArgs e)
    {
        if (_cloudCurrent == null) { SetStatus("请先在左侧「云端方案」里选中一个方案。"); return; }
        SetStatus($"正在下载云端方案「{_cloudCurrent.Title}」…");
        // The list entry has no payload of its own, so the full detail is downloaded before
        // import.
        var (full, err) = await SchemeCloudClient.DetailAsync(_cloudCurrent.Id);
        if (full == null || string.IsNullOrEmpty(full.Payload)) { SetStatus("下载失败：" + err); return; }
        // The downloaded payload is parsed by the same share-code importer as pasted codes, so a
        // payload it rejects is never saved.
        if (!SchemeShare.TryImport(full.Payload, out var m, out var why))
        {
            SetStatus("云端方案内容校验失败（已拒绝，不会落地）：" + why);
            return;
        }
        // `DoImport` may rename the scheme to the alternative name, so `m.Name` below is the final
        // stored name.
        if (!DoImport(m!)) return;
        // 下载即落地到方案库；再顺手一键应用（写进引擎，已加载则立即生效）。
        if (!ApplyScheme(m!))
        {
            // `ApplyScheme` has already written its reason to the status, so that text is appended
            // after the download note.
            SetStatus($"已下载「{m!.Name}」到方案库（{m.Components.Count} 个组件），但尚未应用到引擎 —— " +
                      TxtStatus?.Text);
            return;
        }
        SetStatus($"已下载并应用云端方案「{m!.Name}」（{m.Components.Count} 个组件）。");
    }

    private async void BtnCloudUpload_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireScheme()) return;
        // 不能使用云端时先引导登录；登录窗关掉仍不可用则提示并结束。
        if (!AccountSession.CanUseCloud())
        {
            // The login dialog is modal, and account state is checked again after it closes.
            var login = new ActivationWindow(false) { Owner = Owner };
            login.ShowDialog();
            UpdateCloudGate();
            UpdateUploadEnabled();
            if (!AccountSession.CanUseCloud())  // 登录关闭 / 账号无方案权限
            {
                UiBox.Show(Owner, "上传方案需要登录账号（且未到期）。\n\n登录后即可把方案上传到云端广场；本地方案与分享码不受影响。",
                    "无法上传", MessageBoxButton.OK, MessageBoxImage.Warning);
                SetStatus("上传已取消：请先登录账号。");
                return;
            }
            SetStatus("已登录，继续上传…");
        }
        // Read after any login above, so it reflects the current session.
        var token = AccountSession.Token;

        var title = InputDialog.Ask(Owner, "上传方案", "标题（给人看的名字）", _current!.Name);
        if (string.IsNullOrWhiteSpace(title)) { SetStatus("已取消上传。"); return; }
        // This answer is passed as the second upload argument. An empty answer is allowed; only
        // Cancel (null) stops the upload.
        var author = InputDialog.Ask(Owner, "上传方案", "游戏名（可留空）", "");
        if (author == null) { SetStatus("已取消上传。"); return; }
        var tagsStr = InputDialog.Ask(Owner, "上传方案", "标签（用逗号/空格分隔，可留空）", "");
        if (tagsStr == null) { SetStatus("已取消上传。"); return; }
        var tags = new List<string>();
        // Splits on ASCII and full-width commas and semicolons, spaces and tabs. Example: "fps，aim
        // ; 4k" gives fps, aim, 4k.
        foreach (var t in tagsStr.Split(new[] { ',', '，', ';', '；', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            if (t.Trim().Length > 0) tags.Add(t.Trim());

        // The uploaded payload is the share-code text, the same form that cloud apply feeds back
        // into `TryImport`.
        if (!SchemeShare.TryExport(_current!, out var payload, out var err))
        { SetStatus("生成上传内容失败：" + err); return; }

        SetStatus("正在上传方案…");
        var r = await SchemeCloudClient.UploadAsync(title.Trim(), (author ?? "").Trim(), tags, "", payload, "", token, "scheme");
        if (!r.Ok) { SetStatus("上传失败：" + r.Error); return; }
        // Shows only the first eight characters of the returned hash.
        SetStatus($"已提交方案「{title.Trim()}」，等待管理员审核（ID={r.SchemeId}，SHA256={r.Sha256?[..8]}…）。");
        UiBox.Show(Owner, "方案已提交，等待管理员审核。\n\n审核通过后会出现在云端列表；驳回则不会展示。",
            "上传成功", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void BtnCloudRate_Click(object sender, RoutedEventArgs e)
    {
        if (_cloudCurrent == null) { SetStatus("请先在左侧选中一个云端方案。"); return; }
        var ask = InputDialog.Ask(Owner, "评分", "给这个方案打几分（1~5）", "5");
        if (ask == null) return; // 取消
        // Only whole numbers from 1 to 5 pass; "0", "6" and "4.5" are rejected before any request
        // is sent.
        if (!int.TryParse((ask ?? "").Trim(), out var score) || score < 1 || score > 5)
        { SetStatus("评分必须是 1~5 的整数。"); return; }
        var r = await SchemeCloudClient.RateAsync(_cloudCurrent.Id, score, "");
        SetStatus(r.Ok ? "评分成功。" : "评分失败：" + r.Error);
    }

    private async void BtnCloudReport_Click(object sender, RoutedEventArgs e)
    {
        if (_cloudCurrent == null) { SetStatus("请先在左侧选中一个云端方案。"); return; }
        var reason = InputDialog.Ask(Owner, "举报", "举报原因（简要说明）", "");
        // A blank reason is treated as a cancel, and the reason is trimmed before sending.
        if (string.IsNullOrWhiteSpace(reason)) { SetStatus("已取消举报。"); return; }
        var r = await SchemeCloudClient.ReportAsync(_cloudCurrent.Id, reason.Trim(), "");
        SetStatus(r.Ok ? "已提交举报，谢谢反馈。" : "举报失败：" + r.Error);
    }

    // ------------------------------------------------------------------ 小工具

    private bool RequireScheme()
    {
        // Gate shared by every local action; it reports the missing selection itself, so callers
        // just return.
        if (_current != null) return true;
        SetStatus("请先在左侧「我的方案库」里选中一个方案。");
        return false;
    }

    private void SetStatus(string text)
    {
        // Writes only when `TxtStatus` is set, and a null message becomes empty text.
        if (TxtStatus != null) TxtStatus.Text = text ?? "";
    }
}
