/*
 * Shows the Macro components of the scheme currently open in the mapping editor as a list of
 * summary rows, and lets the user edit them or share them through a cloud square. The scheme is
 * always read from MappingView.Instance rather than held here, so each Refresh rebuilds rows from
 * its live component list. Edits go through PositionPickerWindow.EditMacro and are written back
 * with CommitMacroEdit. Cloud listing and download share the _cloudBusy flag so only one of them
 * runs at a time. Uploading serializes a component's actions with MacroShare, and downloading
 * parses a payload back into a new component on the current scheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using KeyMouseMapper.Models;
using KeyMouseMapper.Services;
using Button = System.Windows.Controls.Button;
using ListBox = System.Windows.Controls.ListBox;
using TextBlock = System.Windows.Controls.TextBlock;
using UserControl = System.Windows.Controls.UserControl;

namespace KeyMouseMapper.Views
{
    /// <summary>
    /// 「宏」页：列出当前方案里所有 Macro 组件 + 云端广场（上传/下载宏）。
    ///
    /// 宏的动作序列存在组件的 MacroActs 里，跟着方案走。
    /// 本页是「编辑入口 + 总览 + 共享」，不复制录制/播放逻辑。
    /// </summary>
    public partial class MacroView : UserControl
    {
        public MacroView()
        {
            InitializeComponent();
            // Rows are rebuilt on first load and again every time the page becomes visible, so
            // edits made on the mapping page show up without a manual refresh.
            Loaded += (_, _) => Refresh();
            IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) Refresh(); };
        }

        /// <summary>
        /// Null when the mapping view does not exist yet or has no scheme loaded; every caller
        /// checks for this case.
        /// </summary>
        private static SchemeModel Scheme => MappingView.Instance?.CurrentScheme;

        /// <summary>
        /// Builds a fresh row list on every call instead of updating the old rows, so removed or
        /// renamed components simply disappear or change on the next refresh.
        /// </summary>
        private void Refresh()
        {
            var scheme = Scheme;
            var rows = new List<MacroRow>();
            if (scheme?.Components != null)
            {
                foreach (var c in scheme.Components.Where(c => c.Type == ComponentType.Macro))
                    rows.Add(MakeRow(c));
            }
            MacroList.ItemsSource = rows;
            TxtEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // 空列表收起，否则它的不透明底色盖住下面的提示。
            MacroList.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // The status line has three cases: no scheme, a scheme with no macros, and a scheme
            // with a count, for example "共 3 个宏" for three Macro components.
            TxtMacroStatus.Text = scheme == null
                ? "映射编辑页尚未就绪"
                : rows.Count == 0
                    ? $"方案「{scheme.Name}」里还没有宏"
                    : $"方案「{scheme.Name}」　·　共 {rows.Count} 个宏";
        }

        /// <summary>
        /// Turns one component into display strings; a null MacroActs is treated as an empty list,
        /// so the row shows the empty hint instead of failing.
        /// </summary>
        private static MacroRow MakeRow(ComponentModel c)
        {
            var acts = c.MacroActs ?? new List<MacroActModel>();
            // Only the first six action summaries are joined; with 8 actions the text is six
            // summaries followed by a trailing ellipsis, and with exactly 6 there is no ellipsis.
            var preview = acts.Count == 0
                ? "（还没有动作 —— 点「编辑」开始添加）"
                : string.Join("  →  ", acts.Take(6).Select(a => a.Summary)) + (acts.Count > 6 ? "  →  …" : "");
            // A KeyVk of 0 means no trigger key is bound, so the key name and trigger mode are
            // skipped entirely.
            var trigger = c.KeyVk == 0
                ? "未绑定触发键（只能手动触发）"
                : KeyNameService.DisplayName(c.KeyVk) + " · " + TriggerName(c.TriggerMode);
            return new MacroRow
            {
                Comp = c,
                Name = string.IsNullOrWhiteSpace(c.Name) ? "组合宏" : c.Name,
                TriggerText = "触发：" + trigger,
                EnabledText = c.Enabled ? "已启用" : "已停用",
                Preview = preview,
                CountText = acts.Count + " 个动作" + LoopSuffix(c.Param2),
            };
        }

        /// <summary>
        /// Any mode not listed, including an unknown value, falls back to the same label as
        /// PressHold.
        /// </summary>
        private static string TriggerName(TriggerMode m) => m switch
        {
            TriggerMode.PressHold => "按下即按住",
            TriggerMode.ReleaseTap => "松开触发",
            TriggerMode.LongPress => "长按触发",
            TriggerMode.DoubleTap => "双击触发",
            TriggerMode.Repeat => "按住持续连发（宏已停用）",
            _ => "按下即按住",
        };

        /// <summary>
        /// Param2 is read as the loop count: negative means endless, 2 or more prints the count (3
        /// gives "循环 3 次"), and 0 or 1 adds nothing.
        /// </summary>
        private static string LoopSuffix(int loop) => loop switch
        {
            < 0 => "　·　无限循环",
            > 1 => $"　·　循环 {loop} 次",
            _ => "",
        };

        private void SetStatus(string s) => TxtMacroStatus.Text = s;

        // ---------- 事件 ----------

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Refresh();

        /// <summary>
        /// A new component can only be created when a scheme exists; otherwise the user gets a
        /// dialog and nothing is added.
        /// </summary>
        private void BtnNewMacro_Click(object sender, RoutedEventArgs e)
        {
            var view = MappingView.Instance;
            if (view?.CurrentScheme == null)
            {
                UiBox.Show(Window.GetWindow(this), "请先在「映射编辑」页加载或新建一个方案 —— 宏是挂在方案上的组件。",
                    "还没有方案", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // AddMacroComponent may return null, in which case no editor is opened.
            var comp = view.AddMacroComponent();
            if (comp == null) return;
            OpenEditor(comp);
            // Refresh runs after the editor closes, so the new component appears even if the user
            // made no edits and OpenEditor skipped its own refresh.
            Refresh();
        }

        private void BtnEditRow_Click(object sender, RoutedEventArgs e)
        {
            // The edit button sits inside the row template, so its DataContext is the MacroRow
            // that it belongs to.
            if (sender is FrameworkElement fe && fe.DataContext is MacroRow r) OpenEditor(r.Comp);
        }

        private void MacroList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject src) return;
            // Walks from the clicked element up to its ListBoxItem; a double click on empty list
            // space finds no container, so nothing opens.
            var item = System.Windows.Controls.ItemsControl.ContainerFromElement(MacroList, src) as System.Windows.Controls.ListBoxItem;
            if (item?.DataContext is MacroRow r) OpenEditor(r.Comp);
        }

        /// <summary>
        /// 打开宏编辑窗口，关掉后若有改动就把这个组件的最新状态写回当前方案。
        /// </summary>
        private void OpenEditor(ComponentModel comp)
        {
            if (comp == null) return;
            // EditMacro reports whether anything changed; the background sync below runs either
            // way, while commit and refresh run only on change.
            var changed = PositionPickerWindow.EditMacro(Window.GetWindow(this), comp, Scheme);
            var view = MappingView.Instance;
            view?.SyncBackgroundFromScheme();
            if (changed) view?.CommitMacroEdit(comp);
            if (changed) Refresh();
        }

        // ---------- 云端广场 ----------

        private void BtnCloudRefresh_Click(object sender, RoutedEventArgs e) => RefreshCloudAsync();

        /// <summary>
        /// Set while a listing or a download is in flight, and cleared in finally so an exception
        /// cannot leave it stuck.
        /// </summary>
        private bool _cloudBusy;
        private readonly List<CloudRow> _cloudRows = new();

        /// <summary>
        /// Row view-model bound to the macro list; Comp keeps the live component so edit, double
        /// click and upload act on the scheme's own object.
        /// </summary>
        private sealed class MacroRow
        {
            public ComponentModel Comp { get; set; }
            public string Name { get; set; }
            public string TriggerText { get; set; }
            public string EnabledText { get; set; }
            public string Preview { get; set; }
            public string CountText { get; set; }
        }

        private class CloudRow { public string Title { get; set; } public string Sub { get; set; } public SchemeCloudClient.CloudScheme Scheme { get; set; } }

        private async Task RefreshCloudAsync()
        {
            // Returns silently when busy, so rapid clicks do not start overlapping requests.
            if (_cloudBusy) return;
            if (!AccountApi.EnableNetwork) { TxtCloudStatus.Text = "测试模式已禁网"; return; }
            // Without cloud access the list and its backing rows are both cleared, so stale
            // entries from an earlier login are not shown.
            if (!AccountSession.CanUseCloud())
            {
                CloudList.ItemsSource = null; _cloudRows.Clear();
                TxtCloudStatus.Text = "宏云端广场需要登录账号（且未到期）—— 登录后这里会列出大家分享的宏。";
                return;
            }
            _cloudBusy = true;
            TxtCloudStatus.Text = "正在加载云端宏…";
            try
            {
                // kind=macro：云端只回宏，绝不把方案行混进来（一眼一种）。
                var (res, msg) = await SchemeCloudClient.ListAsync("new", "", "", 1, 20, "macro", AccountSession.Token);
                // A null result means the request failed, and msg carries the reason shown to the
                // user.
                if (res == null)
                {
                    CloudList.ItemsSource = null; _cloudRows.Clear();
                    TxtCloudStatus.Text = "云端不可达：" + msg;
                    return;
                }
                _cloudRows.Clear();
                foreach (var row in res.Rows ?? new List<SchemeCloudClient.CloudScheme>())
                {
                    _cloudRows.Add(new CloudRow
                    {
                        Title = string.IsNullOrWhiteSpace(row.Title) ? "(未命名宏)" : row.Title,
                        Sub = SubLine(row),
                        Scheme = row,
                    });
                }
                // res.Total comes from the server and can be larger than the number of rows shown
                // here.
                CloudList.ItemsSource = _cloudRows;
                TxtCloudStatus.Text = _cloudRows.Count == 0
                    ? "云端还没有人分享宏 —— 点「上传选中的宏」当第一个。"
                    : $"云端共 {res.Total} 个宏，选中一条后点「下载并导入」。";
            }
            finally { _cloudBusy = false; }
        }

        /// <summary>
        /// Returns an empty string when RawSize is 0 or negative, which makes SubLine drop the
        /// separator, for example "↓12" instead of "↓12 · 340B".
        /// </summary>
        private static string MacroActsHint(SchemeCloudClient.CloudScheme s)
        {
            // 按字节数报一行规模提示。
            return s.RawSize > 0 ? $"{s.RawSize}B" : "";
        }

        /// <summary>云端行的副说明：下载数 + 字节数提示。</summary>
        private static string SubLine(SchemeCloudClient.CloudScheme s)
        {
            var hint = MacroActsHint(s);
            return string.IsNullOrEmpty(hint) ? $"↓{s.Downloads}" : $"↓{s.Downloads}　·　{hint}";
        }

        /// <summary>上传当前选中 Macro 组件的动作序列到云端。</summary>
        private void BtnMacroCloudUpload_Click(object sender, RoutedEventArgs e)
        {
            if (!AccountApi.EnableNetwork) { SetStatus("测试模式已禁网"); return; }
            // When not logged in, the login dialog is shown modally and access is checked again
            // afterwards; the upload continues only if that login succeeded.
            if (!AccountSession.CanUseCloud())
            {
                var w = new ActivationWindow(false) { Owner = Window.GetWindow(this) };
                w.ShowDialog();
                if (!AccountSession.CanUseCloud())
                {
                    UiBox.Show(Window.GetWindow(this), "上传宏需要登录账号（且未到期）。登录后动作序列会原样分享到云端广场。",
                        "无法上传", MessageBoxButton.OK, MessageBoxImage.Warning);
                    SetStatus("上传已取消：请先登录账号。");
                    return;
                }
                SetStatus("已登录，继续上传…");
            }
            if (MacroList.SelectedItem is not MacroRow row || row.Comp == null)
            {
                SetStatus("请先在上方列表里选中一个要上传的宏。");
                return;
            }
            var comp = row.Comp;
            // Export signals failure with an empty payload and puts the reason in err;
            // CheckPayload then returns a non-empty message for a payload it rejects.
            var payload = MacroShare.Export(comp.Name, comp.MacroActs, out var err);
            if (payload.Length == 0) { SetStatus("上传失败：" + err); return; }
            var issue = MacroShare.CheckPayload(payload);
            if (issue.Length > 0) { SetStatus("上传失败：" + issue); return; }
            SetStatus("正在上传宏「" + comp.Name + "」…");
            // The upload runs without being awaited, so the click handler returns at once and
            // status updates come from UploadMacroAsync.
            _ = UploadMacroAsync(comp.Name, payload);
        }

        /// <summary>上传宏（description 留空、tags 留空）。</summary>
        private async Task UploadMacroAsync(string name, string payload)
        {
            var up = await SchemeCloudClient.UploadAsync(name, "", new List<string>(),
                AccountSession.Current?.Username ?? "", payload, "", AccountSession.Token, "macro");
            if (!up.Ok) { SetStatus("上传失败：" + up.Error); return; }
            SetStatus($"宏「{name}」已提交到云端广场（ID={up.SchemeId}），等待管理员审核通过后可见。");
            // After a successful upload the cloud list is reloaded; the status text says the new
            // macro still waits for review.
            _ = RefreshCloudAsync();
        }

        /// <summary>下载选中的云端宏并导入（落地即挂在「当前方案」上成一个新 Macro 组件；触发键留空，要用自己绑）。</summary>
        private async void BtnMacroCloudDownload_Click(object sender, RoutedEventArgs e)
        {
            if (!AccountApi.EnableNetwork) { SetStatus("测试模式已禁网"); return; }
            // Selection is checked before the busy flag, so a missing selection always gets a
            // message even while another request is running.
            if (CloudList.SelectedItem is not CloudRow r || r.Scheme == null)
            {
                SetStatus("请先在云端列表里选中一个要下载的宏。");
                return;
            }
            if (_cloudBusy) return;
            _cloudBusy = true;
            try
            {
                TxtCloudStatus.Text = "正在下载「" + r.Title + "」…";
                var (detail, err) = await SchemeCloudClient.DetailAsync(r.Scheme.Id);
                if (detail == null) { TxtCloudStatus.Text = "下载失败：" + err; return; }
                if (!MacroShare.TryImport(detail.Payload, out var name, out var acts, out var importErr))
                {
                    TxtCloudStatus.Text = "导入失败：" + importErr;
                    return;
                }
                // 导入落点：当前方案里挂一个新 Macro 组件。方案没加载就给提示。
                var view = MappingView.Instance;
                // The payload is downloaded and parsed before the scheme check, so a missing
                // scheme is only reported after a successful import parse.
                if (view?.CurrentScheme == null)
                {
                    TxtCloudStatus.Text = "请先在「映射编辑」页加载或新建一个方案 —— 宏是挂在方案上的组件。";
                    return;
                }
                var comp = view.AddMacroComponent();
                if (comp == null)
                {
                    TxtCloudStatus.Text = "导入失败：新建宏组件不成功。";
                    return;
                }
                // 宏名去重：已存在同名（大小写不敏感）就自动加空格 + 序号（宏 / 宏 2 / 宏 3 …），不打断。
                var uniqueName = name;
                // The new component is already in Components, so it is skipped by reference; the
                // first candidate is the bare name and later ones add n starting at 2, for example
                // with "宏" and "宏 2" present the import becomes "宏 3".
                var n = 2;
                while (true)
                {
                    var dup = false;
                    foreach (var other in view.CurrentScheme.Components)
                    {
                        if (ReferenceEquals(other, comp)) continue;
                        if (other.Type != ComponentType.Macro) continue;
                        // Existing names are trimmed and compared without case, but the candidate
                        // itself is used as given.
                        if (string.Equals(other.Name?.Trim(), uniqueName, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                    }
                    if (!dup) break;
                    uniqueName = $"{name} {n}";
                    n++;
                }
                comp.Name = uniqueName;
                // Each imported action is cloned, so the component gets its own list rather than
                // the one returned by TryImport.
                comp.MacroActs = acts.Select(a => a.Clone()).ToList();
                // CommitMacroEdit 把名 + 动作集写回方案。
                view.CommitMacroEdit(comp);
                Refresh();
                TxtCloudStatus.Text = $"已导入「{uniqueName}」到当前方案 —— 绑好触发键、摆好位置就能用（动作与等待参数未改动）。";
                SetStatus($"云端宏已导入：{uniqueName}　·　动作 {comp.MacroActs.Count} 步原样保留，去属性面板绑触发键。");
            }
            finally { _cloudBusy = false; }
        }
    }
}
