/*
 * Gathers a local snapshot of the machine, the displays, the engine DLL, the schemes and the data
 * folders into a text report, and exports it as a zip together with recent log slices, crash dumps
 * and AppData files. ExportPackage picks an output folder and calls WriteZip, which writes a draft
 * 系统信息.txt and then adds files through CollectLogs and AddDirectory under shared byte budgets.
 * ExportPackage then rewrites the text once the skip list is complete. The static _lastLogReport
 * carries the log window from CollectLogs into BuildSystemInfo, so the rewrite must come after
 * collection. RunSelfTestAsync runs a separate self-test process, parses its pass/fail summary,
 * and keeps its output for the next export.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using KeyMouseMapper.Interop;
using KeyMouseMapper.Models;

namespace KeyMouseMapper.Services
{
    /// <summary>
    /// 诊断信息服务：给"按下没反应"类问题收集可发给开发者的现场。
    ///
    /// 收集什么（全部在本机完成，不涉及任何网络上报）：
    /// 机器名 / 当前用户名 / 操作系统＋版本＋Build / 系统架构与进程位数 /
    /// 屏幕与显示器分辨率、DPI 缩放（多屏逐台列出）/ 引擎文件路径、大小、时间戳与 PE 头校验 /
    /// 当前串口 / 方案列表与当前方案 / .NET 运行时版本 / 程序集版本与构建时间 /
    /// logs 与 AppData 目录概况 / 最近 10 分钟的日志切片与最新的崩溃转储。
    ///
    /// 不收集什么：license.dat 是敏感文件，只记录存在/大小/时间戳，绝不打包内容。
    /// </summary>
    public static class DiagnosticsService
    {
        // 诊断包只收"最近 10 分钟"的日志，查的是"刚才这次按键发生了什么"
        public const int DiagRecentMinutes = 10;
        /// <summary>
        /// The window is measured back from the time of collection, so an export at 10:30:00 keeps
        /// lines stamped 10:20:00 or later.
        /// </summary>
        private static readonly TimeSpan DiagRecentWindow = TimeSpan.FromMinutes(DiagRecentMinutes);

        // 文本日志的收集清单：只打这几类（外加 wm_engine_*.log），其余文件只在说明里列出名字
        private static readonly string[] AllowedLogNames =
            { "ui_events.log", "contact.log", "wheel.log", "flash.log", "drop.log", "repack.log" };

        // 单文件上限：超过的只留说明，不打进包。
        private const long MaxSingleFileBytes = 64L * 1024 * 1024;

        // 单个文本日志的保留预算：只保留"诊断窗口内"的内容（见 TryBuildTextSlice）。
        // 窗口内内容超过这个预算时，从最新处往前留到这个上限，更早的部分被截掉，
        // 并在说明里写明截断了什么、留下了多大。
        private const long MaxTextLogBytes = 8L * 1024 * 1024;

        // 整个诊断包的 logs 预算（截止条件：达到即停止追加）。
        private const long SoftCapBytes = 30L * 1024 * 1024;

        // 最小留存量：剩余预算低于它就整文件跳过（写明原因）。
        private const long MinSliceBytes = 64L * 1024;

        // 往末尾拿多少字节去找"窗口起点"这一行；扫描用到的内存因此固定。
        // 若窗口起点在这段之外，就从这段的开头起算，再按单文件预算截断。
        private const long MaxBackScanBytes = 24L * 1024 * 1024;

        // 崩溃转储最多 3 个（最新），其余跳过。
        private const int MaxCrashDumps = 3;

        /// <summary>
        /// Holds the report of the latest logs collection. WriteZip clears it before the draft
        /// text, AddLogsDirectory sets it, and BuildSystemInfo falls back to it when no report is
        /// passed in.
        /// </summary>
        private static DiagLogPackReport? _lastLogReport;

        /// <summary>
        /// LOGPIXELSX is the GetDeviceCaps index for horizontal pixels per logical inch.
        /// MONITORINFOF_PRIMARY is the dwFlags bit that marks the primary monitor.
        /// MDT_EFFECTIVE_DPI asks GetDpiForMonitor for the scaled DPI the system applies.
        /// </summary>
        private const int LOGPIXELSX = 88;
        private const int MONITORINFOF_PRIMARY = 1;
        private const int MDT_EFFECTIVE_DPI = 0;

        /// <summary>
        /// GetDC(IntPtr.Zero) returns a device context for the whole screen; GetSystemDpi pairs
        /// each one it gets with ReleaseDC in a finally block.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
        private static extern int GetDeviceCaps(IntPtr hdc, int index);

        /// <summary>
        /// EnumDisplayMonitors calls the callback once per monitor before it returns, so
        /// ListMonitors can read its list right after the call.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
        private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

        /// <summary>
        /// The caller must set cbSize to the struct size before the call, as the Win32 function
        /// requires.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref NativeMonitorInfo lpmi);

        /// <summary>
        /// Returns an HRESULT, where 0 means success. A load failure for shcore.dll or this entry
        /// point surfaces as an exception, which ListMonitors catches per monitor.
        /// </summary>
        [DllImport("shcore.dll", EntryPoint = "GetDpiForMonitor")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        // 上机自检失败项里可知的"已有解释"——命名粒度匹配到当期代码现状，随代码演进需回看。
        private static readonly string[] KnownEnvFailureNames =
        {
            "按下热键后引擎自行停止", "热键停止后光标已恢复常态"
        };

        // wm_selftest.exe 输出摘要形如"=== 结果：25 通过 / 1 失败 ==="（全角冒号/空格容忍）
        private static readonly Regex SummaryRegex =
            new Regex(@"结果\s*[：:]\s*(\d+)\s*通过\s*/\s*(\d+)\s*失败", RegexOptions.Compiled);

        // 失败行形如"  [FAIL] 名字  附注"（名字与附注之间至少两个空格）；按行切分后再匹配
        private static readonly Regex FailRegex =
            new Regex(@"\[FAIL\]\s*(?<name>.+?)(?:\s{2,}(?<detail>.+))?\s*$", RegexOptions.Compiled);

        // 最近一次自检输出（供导出 zip 附带；进程内记忆，不单独落盘）
        public static string LastSelfTestOutput { get; private set; } = "";

        /// <summary>程序所在目录（去掉末尾的路径分隔符）。</summary>
        public static string AppBaseDir => AppContext.BaseDirectory.TrimEnd('\\', '/');

        /// <summary>日志目录（%AppData%\可玩映射\logs）。没有就是应用还没写过日志。</summary>
        public static string LogsDir => Path.Combine(AppDataDir, "logs");

        /// <summary>用户数据目录 %AppData%\可玩映射。</summary>
        public static string AppDataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "可玩映射");

        /// <summary>程序同目录下的引擎 DLL 路径。</summary>
        public static string EngineDllPath => Path.Combine(AppBaseDir, "wm_engine.dll");

        /// <summary>
        /// 找 wm_selftest.exe：先看程序目录，再看程序目录及其往上 4 层里的 build 子目录。找不到返回 null。
        /// </summary>
        public static string? FindSelfTestExe()
        {
            // Candidates are kept in search order, so a copy next to the executable wins over any
            // build folder, and nearer build folders win over farther ones.
            var candidates = new List<string>();
            try
            {
                candidates.Add(Path.Combine(AppBaseDir, "wm_selftest.exe"));
                DirectoryInfo? d = new DirectoryInfo(AppBaseDir);
                // up = 0..3 covers build\ under the program directory, its parent, grandparent and
                // great-grandparent. The loop stops before the drive root, where any user can
                // create a build folder.
                for (int up = 0; up < 4 && d?.Parent != null; d = d.Parent, up++)
                    candidates.Add(Path.Combine(d.FullName, "build", "wm_selftest.exe"));
            }
            catch { }
            // Each probe has its own try, so one unreadable path does not stop the search. An
            // exception while the list is being built keeps the candidates that were added before
            // it.
            foreach (string c in candidates)
            {
                try
                {
                    if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c;
                }
                catch { }
            }
            return null;
        }

        // ================================================================
        // 核心：收集一段可发给人的诊断文本
        // ================================================================

        /// <param name="skipped">收集过程中跳过了哪些项（附原因），顺带写进诊断文本最末一节</param>
        public static string BuildSystemInfo(List<string> skipped, DiagLogPackReport? report = null)
        {
            // Sections are written in a fixed order: identity, OS, displays, runtime, engine,
            // serial port and schemes, folders, then the log window and the skip list. The last
            // two appear only when a report or skipped items exist. Every probe goes through
            // SafeGet or its own try, so a failing source becomes a line of text and does not
            // abort the report.
            var sb = new StringBuilder();
            sb.AppendLine("===== 可玩映射 诊断信息 =====");
            sb.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("机器名　：" + SafeGet(() => Environment.MachineName));
            sb.AppendLine("用户名　：" + SafeGet(() => Environment.UserName));
            sb.AppendLine($"程序目录：{AppBaseDir}");
            sb.AppendLine();

            // ---------- 操作系统 ----------
            sb.AppendLine("---- 操作系统 ----");
            sb.AppendLine("OS 描述　：" + SafeGet(() => RuntimeInformation.OSDescription));
            sb.AppendLine("OS 版本号：" + SafeGet(() => Environment.OSVersion.VersionString));
            // The registry supplies the product name, display version, and build with its UBR
            // suffix, which the OSVersion string above does not carry; an empty result leaves the
            // line out.
            string osReg = ReadOsRegistry();   // 有 Win10/11 22H2 区分
            if (osReg.Length > 0) sb.AppendLine("系统版本　：" + osReg);
            sb.AppendLine($"64 位系统：{Environment.Is64BitOperatingSystem}");
            sb.AppendLine($"64 位进程：{Environment.Is64BitProcess}");
            sb.AppendLine();

            // ---------- 屏幕 ----------
            sb.AppendLine("---- 屏幕与 DPI ----");
            List<string> screenLines = DescribeDisplays();
            foreach (string l in screenLines) sb.AppendLine(l);
            sb.AppendLine();

            // ---------- 运行时与版本 ----------
            sb.AppendLine("---- 运行时与程序版本 ----");
            sb.AppendLine(".NET 运行时：" + SafeGet(() => RuntimeInformation.FrameworkDescription) +
                          "（Environment.Version = " + Environment.Version + "）");
            var asm = typeof(DiagnosticsService).Assembly;
            sb.AppendLine("程序集版本：" + SafeGet(() => asm.GetName().Version?.ToString() ?? "?"));
            // SafeGet turns a null ProcessPath into "", in which case the assembly location is
            // used as a second source for the executable path.
            string mainExe = SafeGet(() => Environment.ProcessPath) ?? "";
            if (mainExe.Length == 0) mainExe = SafeGet(() => asm.Location) ?? "";
            sb.AppendLine("主程序文件：" + mainExe);
            sb.AppendLine("主程序构建时间：" + DescribeBuildTime(mainExe));
            sb.AppendLine();

            // ---------- 引擎 ----------
            sb.AppendLine("---- 引擎 ----");
            // Every engine query below goes through this singleton; CheckEngineIntegrity and
            // DescribeSerialPorts read the same instance again.
            EngineService eng = EngineService.Instance;
            string dllPath = EngineDllPath;
            sb.AppendLine($"wm_engine.dll 路径　：{dllPath}");
            try
            {
                if (File.Exists(dllPath))
                {
                    var fi = new FileInfo(dllPath);
                    sb.AppendLine($"wm_engine.dll 大小　：{fi.Length.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} 字节");
                    sb.AppendLine($"wm_engine.dll 修改时间：{fi.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine("wm_engine.dll 构建时间：" + DescribeBuildTime(dllPath));
                }
                else
                {
                    sb.AppendLine("wm_engine.dll：文件不存在");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"wm_engine.dll 信息读取失败：{ex.Message}");
            }
            // 完整性校验：判"文件在但加载失败"是文件问题还是 DLL 依赖问题
            sb.AppendLine("引擎完整性：" + CheckEngineIntegrity(dllPath, out string integrityDetail) +
                          (integrityDetail.Length > 0 ? $"（{integrityDetail}）" : ""));
            // IsAvailable decides the wording; LoadError supplies the reason text after the dash.
            sb.AppendLine("引擎可用性：" + (eng.IsAvailable ? "可用" : "不可用 —— " + eng.LoadError));
            sb.AppendLine("引擎版本　：" + SafeGet(() => eng.VersionString));
            // 最近一次引擎返回的 rc 与错误文本（Wm_LastError/Wm_ErrorText）：把引擎自己保留的原因
            // 原样带进诊断包，别让读日志的人只看见一个 rc 数字。
            try
            {
                if (eng.IsAvailable)
                {
                    // Wm_LastError is called only after the availability check. The code it
                    // returns is passed to ErrorText, so both lines describe the same rc.
                    int lastError = EngineApi.Wm_LastError();
                    sb.AppendLine("Wm_LastError()：" + lastError);
                    sb.AppendLine($"Wm_ErrorText({lastError})：" +
                                  SafeGet(() => eng.ErrorText(lastError)));
                }
                else
                {
                    sb.AppendLine("Wm_LastError()：未调用（引擎不可用）");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("读取引擎错误码失败：" + ex.Message);
            }
            sb.AppendLine("映射是否运行中：" + SafeGet(() => eng.IsRunning().ToString()));
            // FindSelfTestExe probes the disk again each time the report is built.
            sb.AppendLine("wm_selftest.exe：" + (FindSelfTestExe() ?? "（未找到，需先编译 C++ 引擎）"));
            sb.AppendLine();

            // ---------- 串口与方案 ----------
            sb.AppendLine("---- 串口与方案 ----");
            sb.AppendLine("当前串口：" + DescribeSerialPorts());
            try
            {
                // The scheme list read here is reused for the fallback choice below, so the store
                // is listed once.
                List<string> schemes = SchemeStore.ListSchemes();
                sb.AppendLine("方案列表：" + (schemes.Count == 0 ? "（无）" : string.Join("、", schemes)));
                // 当前方案名与组件数。引擎可用时走 PullScheme（拿当前真实快照），
                // 否则按"优先默认方案、其次最后一个"近似当前方案。
                string curName = "";
                // -1 means the component count is unknown. It stays -1 when the engine is
                // unavailable, when PullScheme returns null, or when the pulled scheme has no
                // component list, and only then is a stored scheme loaded. For example, with
                // schemes A and B and no 默认方案, B (the last one listed) is loaded.
                int curComponentCount = -1;
                if (eng.IsAvailable)
                {
                    SchemeModel? pulled = eng.PullScheme();
                    curName = pulled?.Name ?? "";
                    if (pulled?.Components is { } pc) curComponentCount = pc.Count;
                }
                if (curComponentCount < 0)
                {
                    string cand = schemes.Contains("默认方案") ? "默认方案"
                                : schemes.Count > 0 ? schemes[schemes.Count - 1] : "";
                    if (cand.Length > 0)
                    {
                        SchemeModel? loaded = SchemeStore.Load(cand);
                        curName = loaded?.Name ?? cand;
                        if (loaded?.Components is { } lc) curComponentCount = lc.Count;
                    }
                }
                sb.AppendLine($"当前方案：{(curName.Length > 0 ? curName : "（无）")}　组件数：{(curComponentCount >= 0 ? curComponentCount.ToString() : "未知")}");
            }
            catch (Exception ex)
            {
                sb.AppendLine("读取方案信息失败：" + ex.Message);
            }
            sb.AppendLine();

            // ---------- 用到的目录概况 ----------
            sb.AppendLine("---- 目录概况 ----");
            sb.AppendLine(DescribeDir(LogsDir, "logs"));
            sb.AppendLine(DescribeDir(AppDataDir, "%AppData%\\可玩映射"));
            sb.AppendLine(DescribeLicense());
            sb.AppendLine();

            // ---------- 本次诊断包实际收了什么 ----------
            // 传入的报告优先，否则用最近一次收集 logs 时记下的那份，让包内说明与包里的日志一致。
            DiagLogPackReport? rep = report ?? _lastLogReport;
            // When neither a passed report nor a stored one exists, as for the draft written
            // before logs are collected, the whole log window section is left out.
            if (rep != null)
            {
                sb.AppendLine("---- 诊断日志窗口 ----");
                sb.AppendLine($"诊断窗口：{rep.WindowStart:yyyy-MM-dd HH:mm:ss} ~ {rep.WindowEnd:yyyy-MM-dd HH:mm:ss}（最近 {DiagRecentMinutes} 分钟，以本机当前时间为基准）");
                // TryPackedRange ignores logs without inline timestamps. If only such logs were
                // packed, the second branch says so instead of printing a range.
                if (rep.TryPackedRange(out DateTime pFirst, out DateTime pLast))
                    sb.AppendLine($"实际打包日志时间段：{pFirst:yyyy-MM-dd HH:mm:ss} ~ {pLast:yyyy-MM-dd HH:mm:ss}");
                else if (rep.Packed.Count > 0)
                    sb.AppendLine($"实际打包日志时间段：行内无时间戳，按文件修改时间兜底（见下逐项）");
                else sb.AppendLine("实际打包日志时间段：（窗口内没有可打包的日志）");
                // PackedBytes covers text log slices only; crash dump bytes are not included here.
                sb.AppendLine($"日志合计：{rep.Packed.Count} 个，{rep.PackedBytes.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} 字节");
                sb.AppendLine("打包日志明细：");
                foreach (DiagPackedLog dpl in rep.Packed)
                {
                    // Timestamped entries print FirstTs with its date and LastTs as time only.
                    // Untimed entries show the modification time that TryAddTextLog stored in
                    // FirstTs.
                    string span = dpl.NoTimestamp
                        ? $"无时间戳→文件修改 {dpl.FirstTs:yyyy-MM-dd HH:mm:ss}"
                        : $"{dpl.FirstTs:yyyy-MM-dd HH:mm:ss} ~ {dpl.LastTs:HH:mm:ss}";
                    sb.AppendLine($" · logs/{dpl.Name}：{span}；打包 {dpl.PackedBytes.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} 字节" +
                                  $"（源 {dpl.SourceBytes.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} 字节" +
                                  (dpl.Clipped ? "，按单文件预算从最旧行截断）" : "）"));
                }
                // Clip notes are picked out of the shared Notes list by the word 截断, which
                // TryAddTextLog writes into them. The full Notes list still reaches the skipped
                // section through AddLogsDirectory.
                var clips = rep.Notes.FindAll(n => n.Contains("截断"));
                if (clips.Count > 0)
                {
                    sb.AppendLine("截断说明（保留的都是最新内容）：");
                    foreach (string cn in clips) sb.AppendLine(" · " + cn);
                }
                sb.AppendLine("（未打包/跳过的完整清单见下方「跳过项」）");
                sb.AppendLine();
            }

            // ---------- 收集过程中跳过的项 ----------
            if (skipped != null && skipped.Count > 0)
            {
                sb.AppendLine("---- 跳过项（未打进包）----");
                foreach (string s in skipped) sb.AppendLine(" · " + s);
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Counts files recursively and sums their sizes. A file whose size cannot be read is still
        /// counted but adds nothing to the total. A failure to list the folder replaces the whole
        /// line with the error text.
        /// </summary>
        private static string DescribeDir(string dir, string label)
        {
            try
            {
                if (!Directory.Exists(dir)) return $"{label}：{dir}（目录不存在）";
                string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                long total = 0;
                foreach (string f in files)
                {
                    try { total += new FileInfo(f).Length; } catch { }
                }
                return $"{label}：{dir}（{files.Length} 个文件，共 {total.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} 字节）";
            }
            catch (Exception ex) { return $"{label}：读取失败 —— {ex.Message}"; }
        }

        /// <summary>
        /// license.dat 是敏感文件：只记录存在/大小/最后修改时间，绝不打包内容，
        /// 也不读它的内容做任何展示。
        /// </summary>
        private static string DescribeLicense()
        {
            try
            {
                // Only File.Exists and FileInfo metadata are used, so this method never opens the
                // file.
                string lic = Path.Combine(AppDataDir, "license.dat");
                if (!File.Exists(lic)) return "license.dat：不存在（内容属敏感文件，即便存在也只记录元信息）";
                var fi = new FileInfo(lic);
                return $"license.dat：存在，{fi.Length} 字节，最后修改 {fi.LastWriteTime:yyyy-MM-dd HH:mm:ss}" +
                       "（内容已按敏感文件排除，不打包）";
            }
            catch (Exception ex)
            {
                return "license.dat：读取失败 —— " + ex.Message;
            }
        }


        /// <summary>枚举当前可用串口。</summary>
        private static string DescribeSerialPorts()
        {
            try
            {
                // An empty array gets the single message that names both cases, so the text cannot
                // tell them apart.
                string[] ports = EngineService.Instance.SerialList();
                return ports.Length == 0 ? "（引擎未加载或未枚举到串口）" : string.Join("、", ports);
            }
            catch (Exception ex) { return "读取失败 —— " + ex.Message; }
        }

        /// <summary>
        /// 引擎 DLL 完整性粗检：DOS 头 0x5A4D → e_lfanew → "PE\0\0" → Machine。
        /// 不做哈希。区分"文件存在但加载失败"是文件损坏（头不对）还是依赖缺失（头是对的）。
        /// </summary>
        private static string CheckEngineIntegrity(string dllPath, out string detail)
        {
            // Each check returns early with its own detail, so detail names the first failing
            // step. The result is 异常 for a bad file, 文件正常/加载失败 when the headers pass but the
            // engine did not load, and 未知 when reading throws.
            detail = "";
            try
            {
                if (!File.Exists(dllPath)) { detail = "文件不存在"; return "异常"; }
                var fi = new FileInfo(dllPath);
                // 4096 bytes is a size floor; a smaller file is reported as damaged without its
                // headers being read.
                if (fi.Length < 4096) { detail = "文件过小（" + fi.Length + " 字节），疑似损坏"; return "异常"; }
                using (var fs = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var br = new BinaryReader(fs))
                {
                    // BinaryReader reads little-endian, so the bytes 'M','Z' come back as 0x5A4D.
                    ushort mz = br.ReadUInt16();
                    if (mz != 0x5A4D) { detail = "MZ 头不对"; return "异常"; }
                    fs.Position = 0x3C;                      // e_lfanew
                    uint peOff = br.ReadUInt32();
                    // Requires room for the 4-byte signature plus the 20-byte file header after
                    // the offset. For example, a 5000-byte file with e_lfanew 4990 needs 5014
                    // bytes and fails here instead of throwing at the reads below.
                    if (peOff + 24 > fs.Length) { detail = "PE 偏移越界"; return "异常"; }
                    fs.Position = peOff;
                    uint sig = br.ReadUInt32();
                    if (sig != 0x00004550) { detail = "PE 签名不对"; return "异常"; }
                    ushort machine = br.ReadUInt16();        // IMAGE_FILE_HEADER.Machine
                    // 0x8664 and 0x014C are the standard PE machine codes for AMD64 and i386; any
                    // other value is shown in hex.
                    string arch = machine == 0x8664 ? "x64" : machine == 0x014C ? "x86" : $"0x{machine:X4}";
                    detail = "PE 头校验通过，架构 " + arch + (EngineService.Instance.IsAvailable ? "，且已成功加载" : "，但未能加载（" + EngineService.Instance.LoadError + "）");
                    return EngineService.Instance.IsAvailable ? "正常" : "文件正常/加载失败";
                }
            }
            catch (Exception ex)
            {
                detail = "校验出错：" + ex.Message;
                return "未知";
            }
        }

        /// <summary>
        /// 构建时间优先用 PE 头的时间戳，同时附上文件修改时间，便于判断运行的是否为旧文件。
        /// </summary>
        private static string DescribeBuildTime(string? path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "（文件不存在）";
            DateTime? peTs = TryPeBuildTime(path);
            string fallback = ""; try { fallback = new FileInfo(path).LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"); } catch { }
            // The PE stamp comes first and the file time is appended, so the report shows both
            // side by side.
            if (peTs.HasValue) return peTs.Value.ToString("yyyy-MM-dd HH:mm:ss") + "（PE 头，UTC+本地）" + (fallback.Length > 0 ? "；文件时间 " + fallback : "");
            return "（PE 头不可用）" + (fallback.Length > 0 ? "文件时间 " + fallback : "");
        }

        /// <summary>PE 头的 TimeDateStamp 字段（转成本地时间）；为 0 或不是 PE 文件时返回 null。</summary>
        private static DateTime? TryPeBuildTime(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var br = new BinaryReader(fs))
                {
                    // Files under 64 bytes cannot hold the DOS header whose e_lfanew field sits at
                    // 0x3C. Unlike CheckEngineIntegrity, this method does not check the MZ bytes;
                    // the PE signature below is its only format test.
                    if (fs.Length < 64) return null;
                    fs.Position = 0x3C;
                    uint peOff = br.ReadUInt32();
                    if (peOff + 24 > fs.Length) return null;
                    fs.Position = peOff;
                    uint sig = br.ReadUInt32();
                    if (sig != 0x00004550) return null;
                    // TimeDateStamp follows the 4-byte signature, the 2-byte Machine field and the
                    // 2-byte NumberOfSections field, hence offset 8.
                    fs.Position = peOff + 8;                      // TimeDateStamp
                    uint ts = br.ReadUInt32();
                    // A zero stamp is treated as absent, so the epoch itself is never shown as a
                    // build time.
                    if (ts == 0) return null;
                    var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // The stamp counts seconds since the Unix epoch in UTC and is converted to
                    // local time for display.
                    return epoch.AddSeconds(ts).ToLocalTime();
                }
            }
            catch { return null; }
        }

        /// <summary>屏幕概况：主屏逻辑分辨率 + 系统 DPI 缩放 + 每块显示器。</summary>
        private static List<string> DescribeDisplays()
        {
            // Three independent probes each handle their own failures: WPF values for the primary
            // screen, GDI for the system DPI, and monitor enumeration. Any one can fail while the
            // others still print.
            var lines = new List<string>();
            try
            {
                AddPrimaryScreen(lines);
            }
            catch (Exception ex) { lines.Add("主屏分辨率：读取失败 —— " + ex.Message); }

            // GetSystemDpi returns 96 instead of throwing, so this line always prints.
            int dpi = GetSystemDpi();
            lines.Add($"系统 DPI：{dpi}（缩放 {DpiToPercent(dpi)}%）");

            // An empty list means enumeration failed or the callback threw for every monitor; the
            // text then assumes one display.
            List<MonitorInfo> monitors = ListMonitors();
            if (monitors.Count == 0)
            {
                lines.Add("显示器列表：读取失败（按 1 台计）");
            }
            else
            {
                lines.Add($"显示器数量：{monitors.Count}");
                for (int i = 0; i < monitors.Count; i++)
                {
                    MonitorInfo m = monitors[i];
                    lines.Add($"  显示器 {i + 1}：{m.Width} × {m.Height}（{(m.IsPrimary ? "主屏" : "扩展屏")}，" +
                              $"位置 {m.Left},{m.Top}，DPI {m.DpiX}×{m.DpiY}，缩放 {DpiToPercent(m.DpiX)}%）");
                }
            }
            return lines;
        }

        /// <summary>
        /// Kept apart so that where WPF cannot load, the failure surfaces inside the caller's try
        /// instead of failing DescribeDisplays as a whole.
        /// </summary>
        private static void AddPrimaryScreen(List<string> lines)
        {
            // WPF 的 System.Windows.SystemParameters 给逻辑分辨率（单位=DIP，不随 DPI 缩放）
            double w = System.Windows.SystemParameters.PrimaryScreenWidth;
            double h = System.Windows.SystemParameters.PrimaryScreenHeight;
            lines.Add($"主屏分辨率：{(int)Math.Round(w)} × {(int)Math.Round(h)}");
            lines.Add($"虚拟屏尺寸：{(int)Math.Round(System.Windows.SystemParameters.VirtualScreenWidth)} × {(int)Math.Round(System.Windows.SystemParameters.VirtualScreenHeight)}");
        }

        /// <summary>
        /// Gives an integer percent relative to 96 DPI: 120 gives 125, 144 gives 150 and 168 gives
        /// 175. Fractions are truncated, so 100 gives 104.
        /// </summary>
        private static string DpiToPercent(int dpi) => (dpi * 100 / 96).ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads the horizontal logical DPI of the screen DC. Returns 96 if no DC is obtained or
        /// the call throws. The finally block releases the DC even when GetDeviceCaps throws.
        /// </summary>
        private static int GetSystemDpi()
        {
            try
            {
                IntPtr hdc = GetDC(IntPtr.Zero);
                if (hdc == IntPtr.Zero) return 96;
                try { return GetDeviceCaps(hdc, LOGPIXELSX); }
                finally { ReleaseDC(IntPtr.Zero, hdc); }
            }
            catch { return 96; }
        }

        /// <summary>
        /// Holds per-monitor values filled by ListMonitors. DpiX and DpiY start at 96, so a monitor
        /// whose GetDpiForMonitor call fails is reported at 100% scaling.
        /// </summary>
        private sealed class MonitorInfo
        {
            public int Left, Top, Width, Height;
            public bool IsPrimary;
            public int DpiX = 96, DpiY = 96;
        }

        /// <summary>
        /// The rectangle passed to the callback fills the values first. GetMonitorInfo then
        /// overwrites them with rcMonitor and adds the primary flag when it succeeds. Results
        /// follow the order in which the system enumerates monitors, which gives the 1-based
        /// numbering in DescribeDisplays.
        /// </summary>
        private static List<MonitorInfo> ListMonitors()
        {
            var list = new List<MonitorInfo>();
            // The delegate is held in a local that stays referenced until EnumDisplayMonitors
            // returns, and the call is synchronous, so the callback is never invoked after this
            // method ends.
            var proc = new MonitorEnumProc((IntPtr hMon, IntPtr hdc, ref Rect lprc, IntPtr data) =>
            {
                try
                {
                    var mi = new MonitorInfo
                    {
                        Left = lprc.Left,
                        Top = lprc.Top,
                        Width = lprc.Right - lprc.Left,
                        Height = lprc.Bottom - lprc.Top,
                    };
                    // GetMonitorInfo 补 IsPrimary 与真实边界
                    NativeMonitorInfo nmi = new NativeMonitorInfo { cbSize = Marshal.SizeOf<NativeMonitorInfo>() };
                    // cbSize is set in the initializer above, as GetMonitorInfo requires; when the
                    // call fails, the rectangle values from the callback remain.
                    if (GetMonitorInfo(hMon, ref nmi))
                    {
                        mi.IsPrimary = (nmi.dwFlags & MONITORINFOF_PRIMARY) != 0;
                        mi.Width = nmi.rcMonitor.Right - nmi.rcMonitor.Left;
                        mi.Height = nmi.rcMonitor.Bottom - nmi.rcMonitor.Top;
                        mi.Left = nmi.rcMonitor.Left;
                        mi.Top = nmi.rcMonitor.Top;
                    }
                    // 各显示器真实 DPI（GetDpiForMonitor 要求 Win8.1+；失败沿用默认 96）
                    try
                    {
                        // Both a zero HRESULT and a positive dpiX are required, so a call that
                        // succeeds but reports 0 keeps the 96 default.
                        if (GetDpiForMonitor(hMon, MDT_EFFECTIVE_DPI, out uint dpiX, out uint dpiY) == 0 && dpiX > 0)
                        {
                            mi.DpiX = (int)dpiX;
                            mi.DpiY = (int)dpiY;
                        }
                    }
                    catch { }
                    list.Add(mi);
                }
                catch { }
                // Returning true keeps enumeration going, including after a monitor whose handling
                // threw and was skipped.
                return true;
            });
            try { EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, proc, IntPtr.Zero); }
            catch { }
            return list;
        }

        // ================================================================
        // 整包导出
        // ================================================================

        /// <summary>把诊断包写到桌面；桌面写失败后依次退到文档目录、临时目录。</summary>
        public static DiagExportResult ExportPackage()
        {
            return ExportPackage(null);
        }

        /// <summary>
        /// 导出到指定目录。为 null 时退回"桌面→文档→临时"的回退顺序；不为 null 时
        /// 只写到 dir（由调用方处理成功/失败，不在内部退回），方便走"用户挑路径"的流程。
        /// 导出是只读收集 + 写盘。
        /// </summary>
        public static DiagExportResult ExportPackage(string? dir)
        {
            // Success starts false and turns true only after a zip has been fully written and
            // closed in one folder; Skipped is assigned on both exit paths.
            var res = new DiagExportResult();
            var skipped = new List<string>();

            var dirs = new List<string?>();
            if (!string.IsNullOrEmpty(dir))
            {
                dirs.Add(dir);
            }
            else
            {
                dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
                dirs.Add(Path.GetTempPath());
            }

            Exception? lastEx = null;
            // Null or empty folder paths are passed over silently. Each failing folder adds a line
            // to skipped, so those lines reach the rewritten 系统信息.txt of a later successful
            // attempt.
            foreach (string? d in dirs)
            {
                if (string.IsNullOrEmpty(d)) continue;
                try
                {
                    Directory.CreateDirectory(d);
                    string fileName = MakeFileName();
                    string full = Path.Combine(d, fileName);
                    // The file name has minute resolution, so a second export in the same minute
                    // gets a numbered name instead of replacing the first.
                    full = MakeUniquePath(full);

                    // The ZipArchive inside WriteZip leaves this stream open and writes its
                    // central directory when it is disposed. This using then closes the file
                    // before its size is read and before it is reopened in Update mode.
                    using (var fs = new FileStream(full, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        int files = WriteZip(fs, skipped);
                        res.FileCount = files;
                    }

                    res.Success = true;
                    res.ZipPath = Path.GetFullPath(full);
                    res.ZipBytes = new FileInfo(res.ZipPath).Length;
                    // ZipBytes / 1024 is integer division, so a 1500-byte zip shows as 1 KB.
                    res.Message = $"已导出 {res.FileCount} 个文件（{res.ZipBytes / 1024} KB）";
                    break;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    skipped.Add($"输出目录 {d} 写入失败：{ex.Message}");
                }
            }

            if (!res.Success)
            {
                res.Skipped = skipped;
                res.Message = "导出失败：" + (lastEx?.Message ?? "无可写目录");
                return res;
            }

            // 收集完成后，带着完整的跳过项与日志窗口信息回写 zip 里的"系统信息.txt"。
            try
            {
                // The rewrite runs after all logs are collected, so BuildSystemInfo(skipped) sees
                // _lastLogReport and every skip reason. If the rewrite fails, the draft stays in
                // the zip and the failure line is carried only by the returned result.
                using var za = ZipFile.Open(res.ZipPath, ZipArchiveMode.Update, Encoding.UTF8);
                // CreateEntry covers the case where writing the draft failed inside WriteZip.
                ZipArchiveEntry? sysEnt = za.GetEntry("系统信息.txt") ?? za.CreateEntry("系统信息.txt", CompressionLevel.Optimal);
                using var sw = new StreamWriter(sysEnt.Open(), new UTF8Encoding(true));
                sw.Write(BuildSystemInfo(skipped));
            }
            catch (Exception ex)
            {
                skipped.Add($"回写系统信息.txt 失败：{ex.Message}");
            }

            res.Skipped = skipped;
            return res;
        }

        private static string MakeFileName()
        {
            // 文件名能看出机器 + 时间
            string machine = SafeGet(() => Environment.MachineName) ?? "PC";
            // Characters invalid in file names are replaced with '_' so the machine name cannot
            // break the path.
            foreach (char bad in Path.GetInvalidFileNameChars()) machine = machine.Replace(bad, '_');
            // For example, machine PC-01 at 14:05 yields 可玩映射_诊断_PC-01_<yyyyMMdd>-1405.zip.
            return $"可玩映射_诊断_{machine}_{DateTime.Now:yyyyMMdd-HHmm}.zip";
        }

        /// <summary>
        /// Tries suffixes _2 through _98 in order, such as x.zip, then x_2.zip, then x_3.zip. When
        /// every one of them exists, the original path is returned and FileMode.Create then
        /// replaces that file.
        /// </summary>
        private static string MakeUniquePath(string path)
        {
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path) ?? "";
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int k = 2; k < 99; k++)
            {
                string p = Path.Combine(dir, $"{name}_{k}{ext}");
                if (!File.Exists(p)) return p;
            }
            return path;
        }

        /// <summary>
        /// 写 zip。返回实际打进去的文件数（含系统信息.txt）。
        /// 收集是边收边写，写失败的项跳过并记下原因，不让整包失败。
        /// </summary>
        private static int WriteZip(Stream zipStream, List<string> skipped)
        {
            // count increases only for entries actually written, so the return value matches what
            // the zip holds.
            int count = 0;
            _lastLogReport = null;   // 这次导出的 logs 窗口/截断记录，带进系统信息.txt 让包内外一致
            // leaveOpen true keeps the caller's FileStream usable after this archive is disposed
            // on return, which is when the central directory is written. In Create mode only one
            // entry stream can be open at a time, so each entry below is closed before the next is
            // created.
            using var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true, Encoding.UTF8);

            // ---------- 系统信息.txt（初稿，导出完成后由 ExportPackage 回写完整版） ----------
            try
            {
                using (var sw = new StreamWriter(zip.CreateEntry("系统信息.txt", CompressionLevel.Optimal).Open(), new UTF8Encoding(true)))
                {
                    // The draft uses an empty skip list and, because _lastLogReport was just
                    // cleared, leaves out the log window section; ExportPackage replaces it later.
                    sw.Write(BuildSystemInfo(new List<string>()));
                    count++;
                }
            }
            catch (Exception ex)
            {
                skipped.Add("写入 系统信息.txt 失败：" + ex.Message);
            }

            // ---------- 自检输出（有的话） ----------
            try
            {
                // Output stored by RunSelfTestAsync in this process is added as-is. Nothing is
                // packed when no run has stored output.
                if (!string.IsNullOrEmpty(LastSelfTestOutput))
                {
                    using (var sw = new StreamWriter(zip.CreateEntry("自检输出.txt", CompressionLevel.Optimal).Open(), new UTF8Encoding(true)))
                    {
                        sw.Write(LastSelfTestOutput);
                        count++;
                    }
                }
            }
            catch (Exception ex)
            {
                skipped.Add("写入 自检输出.txt 失败：" + ex.Message);
            }

            // ---------- 目录打包（共用总体预算和单文件上限） ----------
            long totalBytes = 0;

            // logs 走按时间窗口切片的收集（最近 10 分钟 + 文件清单 + 预算 + 崩溃转储上限）；
            // AppData 按单文件上限整份打包，license.dat 与已收过的 logs 子目录排除。
            count += AddLogsDirectory(zip, LogsDir, skipped, ref totalBytes);
            // AppData is walked recursively from its root, so the logs folder would be met again.
            // The exclude filter drops everything under logs\, which CollectLogs already handled,
            // and drops license.dat wherever it sits. AppData files are limited only by
            // MaxSingleFileBytes; they add to totalBytes, but this path never stops at the soft
            // cap.
            count += AddDirectory(zip, AppDataDir, "appdata", skipped, ref totalBytes,
                exclude: relPath =>
                 Path.GetFileName(relPath).Equals("license.dat", StringComparison.OrdinalIgnoreCase) ||
                 relPath.StartsWith("logs" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

            return count;
        }

        /// <summary>收集 logs 目录，记下本次的日志打包报告，并把说明并入跳过项。返回打包的文本日志与崩溃转储数。</summary>
        private static int AddLogsDirectory(ZipArchive zip, string dir, List<string> skipped, ref long totalBytes)
        {
            // Logs are collected first so they take the shared budget before any AppData file adds
            // to totalBytes.
            DiagLogPackReport report = CollectLogs(zip, dir, DateTime.Now, DiagRecentWindow, SoftCapBytes, MaxTextLogBytes, ref totalBytes);
            // The report is stored so the rewrite in ExportPackage can describe the same window
            // and clipping.
            _lastLogReport = report;
            foreach (string note in report.Notes) skipped.Add(note);
            // The sum counts packed text logs and crash dumps; skipped files are not counted.
            return report.Packed.Count + report.DumpsPacked;
        }

        /// <summary>
        /// 收集诊断窗口内的最近日志，整体预算 softCapBytes，达到即停。
        ///
        /// 清单内的文本日志只打"最近 {DiagRecentMinutes} 分钟"那一段（按行内时间戳切片，
        /// 读法见 <see cref="TryBuildTextSlice"/>），单个文件至多 perFileBytes；
        /// 崩溃转储只收最新 3 个；license.dat 排除；其余文件只在说明里列出名字。
        /// </summary>
        public static DiagLogPackReport CollectLogs(System.IO.Compression.ZipArchive zip, string dir, DateTime now, TimeSpan window, long softCapBytes, long perFileBytes, ref long totalBytes)
        {
            // now and window come from the caller, and every slice below is compared against
            // WindowStart, which is now minus window.
            var report = new DiagLogPackReport { WindowStart = now - window, WindowEnd = now };
            if (!Directory.Exists(dir)) { report.Notes.Add("logs：目录不存在（" + dir + "），已跳过"); return report; }

            // --- 枚举并分类 ---
            var selfTests   = new List<FileInfo>();   // wm_crash_*.dmp
            var textLogs    = new List<FileInfo>();   // 命中文本清单的 .log
            var others      = new List<string>();     // 不在清单里的文件名（备查）

            try
            {
                // Enumeration is recursive, so logs in subfolders are classified too and keep
                // their relative path inside the zip.
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        var fi = new FileInfo(f);
                        string name = fi.Name;

                        // The checks run in this order, so a file named license.dat is never
                        // packed even if another rule would match. Crash dumps are matched by the
                        // wm_crash_ prefix and the .dmp extension before the text-log list is
                        // consulted.
                        if (name.Equals("license.dat", StringComparison.OrdinalIgnoreCase))
                        {
                            report.Notes.Add(@"logs\license.dat：按策略排除（敏感文件，只记录元信息，不打包）");
                            continue;
                        }
                        if (name.StartsWith("wm_crash_", StringComparison.OrdinalIgnoreCase) &&
                            fi.Extension.Equals(".dmp", StringComparison.OrdinalIgnoreCase))
                        {
                            selfTests.Add(fi);
                            continue;
                        }
                        if (IsAllowedTextLog(name))
                        {
                            textLogs.Add(fi);
                            continue;
                        }
                        others.Add(name);
                    }
                    catch (Exception ex) { report.Notes.Add($"{"logs"}：无法读取 {f}（{ex.Message}），已跳过"); }
                }
            }
            catch (Exception ex) { report.Notes.Add($"{"logs"}：遍历 {dir} 失败（{ex.Message}），已跳过"); return report; }

            // 不在清单里的文件不打包，列出前几个名字备查。
            if (others.Count > 0)
            {
                // Only the first five names are listed, followed by 等; the count still covers
                // every unlisted file.
                string names = string.Join("、", others.GetRange(0, Math.Min(others.Count, 5)));
                if (others.Count > 5) names += " 等";
                report.Notes.Add($"{"logs"}：{others.Count} 个文件不在诊断收集清单（未打包）：{names}");
            }

            // --- 文本日志先收（它们小而关键，优先于崩溃转储拿到预算） ---
            // 按修改时间从新到旧；最新的 wm_engine_*.log 与 ui_events.log 排在最前，其余按新旧顺序拿余量。
            textLogs.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
            FileInfo? latestEngine = null;
            FileInfo? latestUiEvents = null;
            foreach (FileInfo fl in textLogs)
            {
                if (latestEngine == null && fl.Name.StartsWith("wm_engine_", StringComparison.OrdinalIgnoreCase))
                    latestEngine = fl;
                else if (latestUiEvents == null && fl.Name.Equals("ui_events.log", StringComparison.OrdinalIgnoreCase))
                    latestUiEvents = fl;
            }
            // Example: with ui_events.log newest, then wm_engine_2.log, flash.log and
            // wm_engine_1.log, the packing order becomes wm_engine_2.log, ui_events.log,
            // flash.log, wm_engine_1.log.
            var ordered = new List<FileInfo>();
            if (latestEngine != null) ordered.Add(latestEngine);
            if (latestUiEvents != null) ordered.Add(latestUiEvents);
            foreach (FileInfo fl in textLogs)
                if (!ReferenceEquals(fl, latestEngine) && !ReferenceEquals(fl, latestUiEvents))
                    ordered.Add(fl);

            foreach (FileInfo fp in ordered)
            {
                // 本文件单独能拿的量：整体剩余预算 vs 单文件预算，取小的。
                long fileBudget = softCapBytes - totalBytes;
                // With the defaults, at 25 MB packed the allowance is min(8 MB, 5 MB) = 5 MB. At
                // 29.95 MB only about 50 KB remains, which is below MinSliceBytes, so the file is
                // noted and skipped. totalBytes only grows, so later files meet the same or a
                // smaller remainder.
                long allowed = Math.Min(perFileBytes, fileBudget);
                if (allowed < MinSliceBytes)
                {
                    report.Notes.Add($"logs\\{fp.Name}：剩余预算不足 {MinSliceBytes / 1024}KB，未打包" +
                                     "（按最旧优先丢弃，最新日志已优先保留）");
                    continue;
                }
                // totalBytes grows by the bytes actually copied, which can be less than allowed
                // because the slice may start later and a leading partial line is dropped.
                if (TryAddTextLog(zip, "logs", dir, fp, now, report, allowed, out long fileBytesPacked))
                    totalBytes += fileBytesPacked;
            }

            // --- 崩溃转储（最新 3 个，其余跳过） ---
            selfTests.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
            var testesSkipped = new List<string>();
            int testesAdded = 0;
            // A dump that does not fit is skipped without counting toward the three, so an older,
            // smaller dump further down can still be packed in its place.
            foreach (FileInfo fp in selfTests)
            {
                if (testesAdded >= MaxCrashDumps)
                {
                    // 已按时间倒序，达到上限后的都更老
                    testesSkipped.Add(fp.Name);
                    continue;
                }
                // Dumps are packed whole, so the full file size must fit in what remains of the
                // soft cap.
                if (softCapBytes - totalBytes < fp.Length)
                {
                    testesSkipped.Add(fp.Name);
                    report.Notes.Add($"logs\\{fp.Name}：剩余预算不足（需 {fp.Length / 1024}KB），未打包");
                    continue;
                }
                if (TryAddFile(zip, "logs", dir, fp, report.Notes, ref totalBytes))
                    testesAdded++;
                else
                    testesSkipped.Add(fp.Name);
            }
            report.DumpsPacked = testesAdded;
            // The summary note appears only when there are more than three dumps. With three or
            // fewer, budget skips show only in their own notes above.
            if (selfTests.Count > MaxCrashDumps)
            {
                int kept = Math.Min(testesSkipped.Count, 5);
                string names = string.Join("、", testesSkipped.GetRange(0, kept));
                if (testesSkipped.Count > 5) names += " 等";
                report.Notes.Add($"已跳过 {testesSkipped.Count} 个崩溃转储" +
                                 $"（仅保留最近 {MaxCrashDumps} 个）：{names}");
            }

            return report;
        }

        /// <summary>
        /// Names are compared case-insensitively. A wm_engine_ file must also end in .log, so
        /// wm_engine_x.txt falls into the unlisted group.
        /// </summary>
        private static bool IsAllowedTextLog(string name)
        {
            // wm_engine_*.log 一律收；其余只认清单里的名字。
            if (name.StartsWith("wm_engine_", StringComparison.OrdinalIgnoreCase) &&
                name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (string allowed in AllowedLogNames)
                if (name.Equals(allowed, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// 把一个文本日志的"诊断窗口内"那一段写进 zip。拷贝是流式的，找窗口起点的扫描内存有固定上限，
        /// 与源文件大小无关。
        /// </summary>
        /// <returns>是否打进去了内容；打进去的字节数由 packedBytes 给出，未打包的原因写进 report.Notes。</returns>
        private static bool TryAddTextLog(
            System.IO.Compression.ZipArchive zip, string zipRoot, string baseDir, FileInfo fi,
            DateTime now, DiagLogPackReport report, long budget, out long packedBytes)
        {
            // packedBytes is zero on every path that returns false.
            packedBytes = 0;
            string entryName;
            try
            {
                string rel = Path.GetRelativePath(baseDir, fi.FullName);
                // The entry name mirrors the path under baseDir with forward slashes, so sub\a.log
                // under zip root logs becomes logs/sub/a.log.
                entryName = (zipRoot + "/" + rel.Replace('\\', '/')).TrimStart('/');
            }
            catch (Exception ex)
            {
                report.Notes.Add(zipRoot + "：路径处理失败（" + ex.Message + "），已跳过");
                return false;
            }
            try
            {
                // FileShare.ReadWrite allows reading a log that another handle still has open for
                // writing. src stays open for both the slice scan and the copy.
                using var src = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (!TryBuildTextSlice(src, fi, now, report.WindowStart, budget, out TextSlice slice, out string reject))
                {
                    report.Notes.Add($@"logs\{Path.GetFileName(fi.FullName)}：{reject}（文件修改 {fi.LastWriteTime:yyyy-MM-dd HH:mm:ss}）——未打包");
                    return false;
                }

                using Stream dst = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open();
                // CopyRange can return less than the slice length when it drops a leading partial
                // line, and returns zero when a mid-line slice holds no newline at all.
                long c = CopyRange(src, slice.Start, slice.End, slice.AtLineStart, dst);
                if (c <= 0)
                {
                    report.Notes.Add(entryName + "：窗口内无可打包内容，已跳过");
                    return false;
                }
                packedBytes = c;
                report.PackedBytes += c;
                // Name is the path relative to baseDir, without the zip root prefix.
                report.Packed.Add(new DiagPackedLog
                {
                    Name = Path.GetRelativePath(baseDir, fi.FullName).Replace('\\', '/'),
                    SourceBytes = fi.Length,
                    PackedBytes = c,
                    // 无行内时间戳时，时间跨度按文件修改时间记
                    FirstTs = slice.NoTimestamp ? fi.LastWriteTime : slice.FirstTs,
                    LastTs = slice.NoTimestamp ? fi.LastWriteTime : slice.LastTs,
                    Clipped = slice.Clipped,
                    NoTimestamp = slice.NoTimestamp,
                });
                if (slice.Clipped)
                {
                    // For timestamped logs, the anchor is the first timestamp ReadFirstLineTs
                    // found after the cut point.
                    DateTime anchor = slice.NoTimestamp ? fi.LastWriteTime : slice.FirstTs;
                    report.Notes.Add($@"{entryName}：窗口内内容超过单文件预算 {budget / 1024 / 1024}MB，" +
                                     $"已从最旧行截断（截断到 {anchor:yyyy-MM-dd HH:mm:ss} 之后，" +
                                     $"保留最新 {c / 1024}KB / 源 {fi.Length / 1024}KB）");
                }
                if (slice.NoTimestamp)
                    report.Notes.Add($@"{entryName}：行内无时间戳，按文件修改时间兜底（{fi.LastWriteTime:yyyy-MM-dd HH:mm:ss}）");
                return true;
            }
            catch (Exception ex)
            {
                report.Notes.Add($@"{entryName}：读取失败（{ex.GetType().Name}：{ex.Message}），已跳过");
                return false;
            }
        }

        /// <summary>
        /// 构建"打进诊断包的那一段"：
        ///
        /// 1) 从文件末尾往前（至多 <see cref="MaxBackScanBytes"/>）逐行解析行首时间戳，
        ///    遇到第一行早于窗口起点的，就从它的下一行开始，一直到 EOF。
        ///    在扫描范围内没遇到这样的行，就从扫描范围的开头开始。
        /// 2) 整个扫描范围内没有任何可识别的时间戳：按文件修改时间判断，
        ///    修改时间在窗口内就整份收，否则不收。
        /// 3) 这一段超过 budget 时，从最新处往前留 budget 字节，开头的残行在拷贝时丢掉。
        /// </summary>
        private static bool TryBuildTextSlice(
            FileStream src, FileInfo fi, DateTime now, DateTime windowStart, long budget,
            out TextSlice slice, out string rejectReason)
        {
            rejectReason = "";
            slice = new TextSlice { Start = 0, End = src.Length };
            if (slice.End <= 0) { rejectReason = "空文件"; return false; }

            // 从末尾往前扫：第一个解析到的时间戳是最新一行（earliestTs），最后解析到的是最靠前一行（latestTs）
            bool earliestFound = false;
            DateTime earliestTs = DateTime.MinValue, latestTs = DateTime.MinValue;
            DateTime lastRowAnchor = fi.LastWriteTime;
            // For example, a 30 MB file gives backScan 24 MB and cutoff 6 MB, so lines before the
            // 6 MB mark are never examined.
            long backScan = Math.Min(slice.End, MaxBackScanBytes);
            long cutoff = slice.End - backScan;

            // The buffer size follows backScan, so memory use is bounded by MaxBackScanBytes
            // whatever the file size.
            byte[] buf = new byte[(int)backScan];
            src.Seek(cutoff, SeekOrigin.Begin);
            int total = 0;
            // Read may return fewer bytes than requested, so it repeats until the buffer is full
            // or the stream ends; total then marks the valid data.
            while (total < buf.Length)
            {
                int n = src.Read(buf, total, buf.Length - total);
                if (n <= 0) break;
                total += n;
            }
            int terminal = total;                       // 当前行末尾（含 \n）之后的下标
            long lineStart = cutoff;                    // 切片起点的文件绝对位置

            // Each pass handles one line that ends at terminal. se drops the trailing \n, ls walks
            // back to the previous \n, and trailing \r or spaces are trimmed before parsing. Lines
            // without a parsable timestamp are passed over and stay inside the slice.
            while (terminal > 0)                        // 从末尾往前逐行走
            {
                int se = terminal;                      // 当前行的"行尾"（\n 之前）
                if (se > 0 && buf[se - 1] == '\n') se--;       // 剥掉行尾的 \n
                int ls = se - 1;                               // 往前找这一行的行首（\n）
                for (; ls >= 0 && buf[ls] != '\n'; ls--) { }
                int start = ls + 1;
                int end = se;
                for (; end > start && (buf[end - 1] == '\r' || buf[end - 1] == ' '); end--) { }
                if (TryParseLineTs(buf, start, end, lastRowAnchor, out DateTime ts))
                {
                    if (!earliestFound) { earliestFound = true; earliestTs = ts; }
                    latestTs = ts;
                    // Example with the window starting at 10:00: walking back over lines stamped
                    // 10:05, 10:03 and 09:58, the 09:58 line stops the walk. lineStart becomes the
                    // byte after its newline, so the slice begins with the 10:03 line. If the
                    // newest line is already 09:58, lineStart equals the file end and the slice is
                    // empty.
                    if (ts < windowStart) { lineStart = cutoff + terminal; break; }   // 这一行早于窗口：从它的下一行开始
                }
                // Reaching the buffer start without meeting an older line leaves lineStart at
                // cutoff, so the whole scanned range is kept.
                if (ls < 0) break;
                terminal = ls + 1;              // 下一轮：上一行末尾之后的位置
            }

            // The first timestamp met while walking back belongs to the newest line, so it becomes
            // LastTs.
            slice.LastTs = earliestTs;
            if (!earliestFound)
            {
                // 回退：行内无时间戳，用文件修改时间兜
                bool mtimeInWindow = fi.LastWriteTime >= windowStart;
                if (!mtimeInWindow) { rejectReason = $"行内无时间戳，按文件修改时间判断整份都在诊断窗口（{windowStart:yyyy-MM-dd HH:mm:ss} 起）之前"; return false; }
                // Untimed files are taken from byte 0, so a large one is then cut down by the
                // budget step below.
                slice.NoTimestamp = true;
                slice.Start = 0;
                slice.AtLineStart = true;
            }
            else
            {
                slice.Start = lineStart;
                slice.AtLineStart = true;
                slice.FirstTs = latestTs;
            }

            // 预算剪裁：保留预算内的最新部分
            if (slice.End - slice.Start > budget)
            {
                // Example: 12 MB of window content with an 8 MB budget moves Start to End minus 8
                // MB. The cut lands mid-line, so AtLineStart is false and CopyRange drops bytes up
                // to the first newline.
                slice.Start = slice.End - budget;
                slice.AtLineStart = false;          // 这里不是行首——从中间切
                slice.Clipped = true;
            }

            // 切片首条的时间戳以实际起点处的行为准
            if (earliestFound)
                slice.FirstTs = ReadFirstLineTs(src, slice.Start, slice.End, slice.AtLineStart, lastRowAnchor);

            // For timestamped files this happens when the newest line predates the window, which
            // left lineStart equal to End.
            if (slice.End <= slice.Start)
            {
                rejectReason = earliestFound
                    ? $"最新一行 {earliestTs:yyyy-MM-dd HH:mm:ss} 也早于诊断窗口（{windowStart:yyyy-MM-dd HH:mm:ss} 起）"
                    : $"行内无时间戳，按文件修改时间判断整份都在诊断窗口（{windowStart:yyyy-MM-dd HH:mm:ss} 起）之前";
                return false;
            }
            return true;
        }

        /// <summary>
        /// 找切片开头（至多 8 KB、前 3 行）里第一条可识别的行首时间戳，供打包切片的起算用。
        /// 起点不在行首时先跳过残行。找不到返回 DateTime.MinValue。
        /// </summary>
        private static DateTime ReadFirstLineTs(FileStream src, long start, long end, bool atLineStart, DateTime tsAnchor)
        {
            // After a budget cut, the probe skips to the first newline and then tries up to three
            // lines. If the first 8192 bytes of the slice hold no newline, the result is MinValue,
            // which makes TryPackedRange skip this log.
            try
            {
                long probeLen = end - start;
                if (probeLen <= 0) return DateTime.MinValue;
                // The probe is a single read of at most 8192 bytes, so lines beyond it are never
                // tried.
                int probeMax = (int)Math.Min(8192, probeLen);
                byte[] pb = new byte[probeMax];
                src.Seek(start, SeekOrigin.Begin);
                int pr = src.Read(pb, 0, probeMax);
                int off = 0;
                if (!atLineStart && start > 0)
                {
                    // 截断点在行中间：跳过不完整的残行
                    int nl = Array.IndexOf(pb, (byte)'\n', 0, pr);
                    if (nl < 0) return DateTime.MinValue;
                    off = nl + 1;
                }
                for (int tries = 0; tries < 3 && off < pr; tries++)
                {
                    int nlAt = off;
                    for (; nlAt < pr && pb[nlAt] != '\n'; nlAt++) { }
                    int e = nlAt, st = off;
                    for (; e > st && (pb[e - 1] == '\r' || pb[e - 1] == ' '); e--) { }
                    if (TryParseLineTs(pb, st, e, tsAnchor, out DateTime ts)) return ts;
                    off = nlAt + 1;
                }
            }
            catch { }
            return DateTime.MinValue;
        }

        /// <summary>从 src 的 [start, end) 拷贝到 dst；atLineStart=false 时丢掉开头不完整的残行。返回实际写入量。</summary>
        private static long CopyRange(FileStream src, long start, long end, bool atLineStart, Stream dst)
        {
            // Copies in 64 KB chunks, so memory stays fixed whatever the length of the range.
            if (end <= start) return 0;
            src.Seek(start, SeekOrigin.Begin);
            long remaining = end - start;
            var chunk = new byte[64 * 1024];
            // Leading bytes are skipped only for a mid-line start; at offset 0 there is nothing
            // before the first line to drop.
            bool skipFirstFragment = !atLineStart && start > 0;
            long written = 0;

            while (remaining > 0)
            {
                int take = (int)Math.Min(chunk.Length, remaining);
                int n = src.Read(chunk, 0, take);
                if (n <= 0) break;
                remaining -= n;

                int offset = 0;
                if (skipFirstFragment)
                {
                    // 切片起点落在行中间：找到这一块里第一个换行符，只拷贝它之后的部分
                    int nl = Array.IndexOf(chunk, (byte)'\n', 0, n);
                    // A first chunk without a newline is discarded whole and the search continues
                    // in the next chunk. If the range never contains a newline, nothing is written
                    // and the result is zero.
                    if (nl < 0) continue;                                   // 整块都是碎片，继续往下读
                    offset = nl + 1;
                    skipFirstFragment = false;
                }
                if (offset < n)
                {
                    dst.Write(chunk, offset, n - offset);
                    // written counts only bytes sent to dst, which callers record as the packed
                    // size.
                    written += (n - offset);
                }
            }
            return written;
        }

        /// <summary>从一行文本的行首拿时间戳（供日志打包切片判断"刚才的日志"用）。
        ///
        /// 认两种行首格式："yyyy-MM-dd HH:mm:ss[.fff]"（日期与时间之间也可以是 T），
        /// 以及只有时间的 "HH:mm:ss[.fff]"（日期取 tsAnchor 的日期）。</summary>
        private static bool TryParseLineTs(byte[] buf, int start, int end, DateTime tsAnchor, out DateTime ts)
        {
            ts = DateTime.MinValue;
            // 跳过 BOM / 行首空白
            while (start < end && (buf[start] == ' ' || buf[start] == '\t' || buf[start] == 0xEF || buf[start] == 0xBB || buf[start] == 0xBF)) start++;
            // Positions are fixed and counted from the first non-blank byte. The long form needs
            // '-' at offsets 4 and 7, a space or 'T' at 10, and ':' at 13 and 16; the short form
            // needs ':' at 2 and 5. Skipping BOM bytes lets the first line of a UTF-8 file with a
            // BOM parse.
            int len = end - start;

            // 行首 "yyyy-MM-dd HH:mm:ss"，可带 ".fff" 毫秒
            if (len >= 19 && buf[start+4] == '-' && buf[start+7] == '-' &&
                (buf[start+10] == ' ' || buf[start+10] == 'T') && buf[start+13] == ':' && buf[start+16] == ':')
            {
                // Digits returns -1 on any non-digit, so a letter in place of a digit fails the
                // whole line.
                int y = Digits(buf, start, 4), mo = Digits(buf, start+5, 2), d = Digits(buf, start+8, 2);
                int hh = Digits(buf, start+11, 2), mi = Digits(buf, start+14, 2), ss = Digits(buf, start+17, 2);
                if (y < 0 || mo < 0 || d < 0 || hh < 0 || mi < 0 || ss < 0) return false;
                int fff = 0;
                // Fractions keep up to three digits and are padded: ".5" gives 500 ms, ".12" gives
                // 120 ms, and ".123456" gives 123 ms, with the extra digits ignored.
                if (start + 19 < end && buf[start+19] == '.')
                {
                    int fp = start + 20, n = 0;
                    while (fp < end && n < 3 && buf[fp] >= '0' && buf[fp] <= '9') { fff = fff*10 + (buf[fp]-'0'); fp++; n++; }
                    while (n < 3) { fff *= 10; n++; }
                }
                try
                {
                    // The range checks run before construction. A day past the end of its month,
                    // such as day 31 in a 30-day month, still reaches the DateTime constructor,
                    // and the catch turns its exception into false.
                    if (mo < 1 || mo > 12 || d < 1 || d > 31 || hh > 23 || mi > 59 || ss > 59)
                        return false;
                    ts = new DateTime(y, mo, d, hh, mi, ss, fff);
                    return true;
                }
                catch { return false; }
            }
            // 短形式 "HH:mm:ss.fff..."：日期取 tsAnchor 的日期。
            if (len >= 8 && buf[start+2] == ':' && buf[start+5] == ':')
            {
                int hh = Digits(buf, start, 2), mi = Digits(buf, start+3, 2), ss = Digits(buf, start+6, 2);
                if (hh < 0 || mi < 0 || ss < 0 || hh > 23 || mi > 59 || ss > 59) return false;
                int fff = 0;
                if (start + 8 < end && buf[start+8] == '.')
                {
                    int fp = start + 9, n = 0;
                    while (fp < end && n < 3 && buf[fp] >= '0' && buf[fp] <= '9') { fff = fff*10 + (buf[fp]-'0'); fp++; n++; }
                    while (n < 3) { fff *= 10; n++; }
                }
                // The date comes from tsAnchor, which callers pass as the file's LastWriteTime.
                ts = new DateTime(tsAnchor.Year, tsAnchor.Month, tsAnchor.Day, hh, mi, ss, fff);
                // 跨日：解出来的时间比基准晚 90 秒以上 → 视为前一天
                if (ts > tsAnchor.AddSeconds(90)) ts = ts.AddDays(-1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses exactly n ASCII digits starting at at and returns -1 on the first non-digit. The
        /// length checks in TryParseLineTs keep at + n inside the buffer.
        /// </summary>
        private static int Digits(byte[] buf, int at, int n)
        {
            int v = 0;
            for (int k = 0; k < n; k++) { byte c = buf[at + k]; if (c < '0' || c > '9') return -1; v = v * 10 + (c - '0'); }
            return v;
        }

        /// <summary>
        /// Walks dir recursively. exclude receives each path relative to dir, and excluded files
        /// are listed in skipped by name only. A failure on one file adds a line and moves on; an
        /// exception outside the per-file try ends the walk and keeps the entries already added.
        /// </summary>
        private static int AddDirectory(System.IO.Compression.ZipArchive zip, string dir, string zipRoot, List<string> skipped, ref long totalBytes, Func<string, bool>? exclude = null)
        {
            int count = 0;
            try
            {
                if (!Directory.Exists(dir))
                {
                    skipped.Add($"{zipRoot}：目录不存在（{dir}），已跳过");
                    return 0;
                }
                string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                foreach (string f in files)
                {
                    string rel = Path.GetRelativePath(dir, f);
                    if (exclude != null && exclude(rel))
                    {
                        skipped.Add($"{zipRoot}\\{rel}：按策略排除（敏感文件或已另行收集的日志），只记录元信息");
                        continue;
                    }
                    try
                    {
                        var fi = new FileInfo(f);
                        if (TryAddFile(zip, zipRoot, dir, fi, skipped, ref totalBytes)) count++;
                    }
                    catch (Exception ex) { skipped.Add($"{zipRoot}\\{rel}：读取失败（{ex.Message}），已跳过"); }
                }
            }
            catch (Exception ex) { skipped.Add($"{zipRoot}：遍历 {dir} 失败（{ex.Message}），已跳过"); }
            return count;
        }

        /// <summary>
        /// Copies the whole file without time slicing; files over 64 MB are listed and skipped.
        /// totalBytes grows by the source length rather than the compressed size. This method does
        /// not check the soft cap itself; CollectLogs does that before calling it for crash dumps.
        /// </summary>
        private static bool TryAddFile(System.IO.Compression.ZipArchive zip, string zipRoot, string baseDir, FileInfo fi, List<string> skipped, ref long totalBytes)
        {
            string entryName;
            try
            {
                string rel = Path.GetRelativePath(baseDir, fi.FullName);
                entryName = (zipRoot + "/" + rel.Replace('\\', '/')).TrimStart('/');
            }
            catch (Exception ex)
            {
                skipped.Add($"{zipRoot}：路径处理失败（{ex.Message}），已跳过");
                return false;
            }
            try
            {
                if (fi.Length > MaxSingleFileBytes)
                {
                    skipped.Add($"{entryName}：{fi.Length / 1024 / 1024} MB 超过 {MaxSingleFileBytes / 1024 / 1024}MB 上限，已跳过");
                    return false;
                }
                using (var src = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var dst = zip.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Optimal).Open())
                {
                    src.CopyTo(dst);
                    totalBytes += fi.Length;
                }
                return true;
            }
            catch (Exception ex)
            {
                skipped.Add($"{entryName}：读取失败（{ex.GetType().Name}：{ex.Message}），已跳过");
                return false;
            }
        }

        // ================================================================
        // 一键上机自检
        // ================================================================

        /// <summary>
        /// 运行 wm_selftest.exe，1 分钟超时。
        /// </summary>
        public static Task<SelfTestResult> RunSelfTestAsync() => RunSelfTestAsync(60_000);

        /// <summary>
        /// 在自检程序所在目录运行自检进程，收集 stdout+stderr，解析通过/失败项。
        /// 超过 timeoutMs（≤0 为不限时）就结束整棵进程树。
        /// 不触碰引擎运行态 / 串口 / 方案；只是起一个独立进程跑它的自检。
        /// </summary>
        public static async Task<SelfTestResult> RunSelfTestAsync(int timeoutMs)
        {
            var res = new SelfTestResult();

            string? exe = FindSelfTestExe();
            if (exe == null)
            {
                res.Error = "没找到 wm_selftest.exe。它只在编译过 C++ 引擎后才生成（engine\\build.bat 产物 build\\wm_selftest.exe），请先用 DEBUG 构建一次引擎，或把它拷到程序目录下再试。";
                return res;
            }

            // Both streams are decoded as UTF-8 without a BOM, and the process runs in the folder
            // that contains the exe.
            var psi = new ProcessStartInfo(exe)
            {
                WorkingDirectory = Path.GetDirectoryName(exe) ?? AppBaseDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false),
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var proc = new Process { StartInfo = psi };
            // The finally below records Elapsed on every return inside the try, including the
            // early one when Start returns false.
            var sw = Stopwatch.StartNew();
            string outText = "";
            string errText = "";

            try
            {
                // Start returns false when no new process was started, and res.Started then stays
                // false.
                if (!proc.Start())
                {
                    res.Error = "进程启动失败（系统拒绝执行 " + exe + "）。";
                    return res;
                }
                res.Started = true;

                // 两路输出流异步读到结束；进程退出按给定超时等待。
                Task<string> outTask = proc.StandardOutput.ReadToEndAsync();
                // Both streams are drained concurrently from the start. Reading them one after the
                // other can stall if the child fills one pipe's buffer while the other is being
                // waited on.
                Task<string> errTask = proc.StandardError.ReadToEndAsync();
                try
                {
                    // A non-positive timeout becomes -1, which CancellationTokenSource treats as
                    // no timeout, so WaitForExitAsync then waits until the process exits.
                    using var cts = new System.Threading.CancellationTokenSource(timeoutMs > 0 ? timeoutMs : -1);
                    await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // 超时：强制结束整棵进程树
                    res.TimedOut = true;
                    // Kill errors are ignored, for example when the process exited between the
                    // timeout and the kill.
                    try { proc.Kill(entireProcessTree: true); } catch { }
                }

                // 输出流最多再等 2 秒：若还有后代进程持有管道写端，读取不会结束，此时不再等待。
                Task<string[]> readAll = Task.WhenAll(outTask, errTask);
                Task lossBound = Task.Delay(2000);
                // If the 2-second delay finishes first, outTask and errTask remain unfinished and
                // their text is treated as empty below.
                await Task.WhenAny(readAll, lossBound).ConfigureAwait(false);
                if (readAll.IsCompleted)
                {
                    try { await readAll.ConfigureAwait(false); }
                    catch (Exception readEx) { res.Error = "读取输出失败：" + readEx.Message; }
                }
                // IsCompletedSuccessfully excludes faulted and still-running tasks, so an
                // unfinished read contributes nothing.
                outText = outTask.IsCompletedSuccessfully ? outTask.Result ?? "" : "";
                errText = errTask.IsCompletedSuccessfully ? errTask.Result ?? "" : "";

                // ExitCode throws when the process has not exited, which can happen after a
                // timed-out kill; -1 marks that case.
                try { res.ExitCode = proc.ExitCode; } catch { res.ExitCode = -1; }
            }
            catch (Exception ex)
            {
                res.Error = "运行 wm_selftest.exe 失败：" + ex.Message;
                res.RawOutput = outText;
                return res;
            }
            finally
            {
                sw.Stop();
                res.Elapsed = sw.Elapsed;
            }

            // stderr is appended under a separator only when it holds non-blank text.
            string combined = outText;
            if (errText.Trim().Length > 0) combined += "\r\n---- stderr ----\r\n" + errText;
            res.RawOutput = combined;
            // The output is stored only on this path, so a run that failed to start or threw keeps
            // the previous output for export.
            LastSelfTestOutput = combined;   // 供导出 zip 附带

            // 摘要行（"结果：25 通过 / 1 失败"）—— 找不到就从逐行标记兜底统计
            var m = SummaryRegex.Match(combined);
            // Example: 结果：25 通过 / 1 失败 sets Passed to 25 and Failed to 1. Without such a line,
            // Passed and Failed count [PASS] and [FAIL] markers anywhere in the text.
            if (m.Success)
            {
                res.SummaryParsed = true;
                int.TryParse(m.Groups[1].Value, out int p);
                int.TryParse(m.Groups[2].Value, out int f);
                res.Passed = p;
                res.Failed = f;
            }
            else
            {
                res.Passed = Regex.Matches(combined, @"\[PASS\]").Count;
                res.Failed = Regex.Matches(combined, @"\[FAIL\]").Count;
            }

            // 失败行
            foreach (string rawLine in combined.Split('\n'))
            {
                // Example: "  [FAIL] hotkey stop  rc=3" gives the name "hotkey stop" and the
                // detail "rc=3". Single spaces stay in the name because the detail needs two or
                // more spaces before it, and a line with no such gap puts everything in the name.
                string line = rawLine.TrimEnd('\r');
                var fm = FailRegex.Match(line);
                if (!fm.Success) continue;
                string name = fm.Groups["name"].Value.Trim();
                string detail = fm.Groups["detail"].Success ? fm.Groups["detail"].Value.Trim() : "";
                res.Failures.Add(new SelfTestFailure
                {
                    Name = name,
                    Detail = detail,
                    KnownEnvIssue = IsKnownEnvFailure(name),
                });
            }

            // The timeout message is added only when no read error was recorded first.
            if (res.TimedOut && res.Error.Length == 0)
                res.Error = $"超过 {timeoutMs / 1000} 秒未结束，已强制结束进程。";

            return res;
        }

        /// <summary>
        /// Matching is a case-insensitive substring test, so a failure name that contains a listed
        /// phrase plus extra text still counts as a known environment issue.
        /// </summary>
        private static bool IsKnownEnvFailure(string name)
        {
            foreach (string k in KnownEnvFailureNames)
                if (name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>在资源管理器里选中并显示指定文件（文件不存在时不做任何事）；启动失败则退回打开它所在目录。</summary>
        public static void RevealInExplorer(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            try
            {
                // "/select," followed by the quoted path makes Explorer open the parent folder
                // with the file highlighted. If starting Explorer throws, the folder alone is
                // opened instead.
                Process.Start(new ProcessStartInfo("explorer.exe")
                {
                    Arguments = $"/select, \"{path}\"",
                    UseShellExecute = true,
                });
            }
            catch
            {
                try { var d = Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(d)) Process.Start(new ProcessStartInfo("explorer.exe") { Arguments = $"\"{d}\"", UseShellExecute = true }); }
                catch { }
            }
        }

        /// <summary>
        /// Never throws and never returns null. A null result becomes "", and an exception becomes
        /// a readable failure note embedded in the report text.
        /// </summary>
        private static string SafeGet(Func<string> f)
        {
            try { return f() ?? ""; }
            catch (Exception ex) { return "（读取失败：" + ex.Message + "）"; }
        }

        /// <summary>
        /// Joins the non-empty values with " · " in the form ProductName · DisplayVersion · Build
        /// CurrentBuild.UBR. UBR is read with ToString because it is stored as a number, while the
        /// other values are strings. Returns "" when the key is missing or reading throws, and
        /// BuildSystemInfo then leaves the line out.
        /// </summary>
        private static string ReadOsRegistry()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key == null) return "";
                    string productName = key.GetValue("ProductName") as string ?? "";
                    string build = key.GetValue("CurrentBuild") as string ?? "";
                    string ubr = key.GetValue("UBR")?.ToString() ?? "";
                    string display = key.GetValue("DisplayVersion") as string ?? "";
                    string buildStr = build.Length > 0 ? (ubr.Length > 0 ? build + "." + ubr : build) : "";
                    var sb = new List<string>();
                    if (productName.Length > 0) sb.Add(productName);
                    if (display.Length > 0) sb.Add(display);
                    if (buildStr.Length > 0) sb.Add("Build " + buildStr);
                    return string.Join(" · ", sb);
                }
            }
            catch { return ""; }
        }

        /// <summary>诊断包里一份已打包的文本日志。</summary>
        public sealed class DiagPackedLog
        {
            /// <summary>
            /// SourceBytes is the whole file length and PackedBytes is what CopyRange wrote, so the
            /// two differ whenever a slice was taken. For untimed logs, FirstTs and LastTs hold the
            /// modification time.
            /// </summary>
            public long SourceBytes;
            public long PackedBytes;
            public bool Clipped;
            public bool NoTimestamp;
            public string Name = "";
            public DateTime FirstTs = DateTime.MinValue;
            public DateTime LastTs = DateTime.MinValue;
        }

        /// <summary>一次 logs 收集的结果：诊断窗口、打包了哪些日志、以及各项说明。</summary>
        public sealed class DiagLogPackReport
        {
            /// <summary>
            /// PackedBytes sums text log slices only; crash dumps are counted in DumpsPacked, and
            /// their bytes go only to the caller's totalBytes.
            /// </summary>
            public long PackedBytes;
            /// <summary>Crash dumps packed whole beside the text logs.</summary>
            public int DumpsPacked;
            public DateTime WindowStart = DateTime.MinValue;
            public DateTime WindowEnd = DateTime.MinValue;
            public readonly List<DiagPackedLog> Packed = new List<DiagPackedLog>();
            public readonly List<string> Notes = new List<string>();

            /// <summary>带行内时间戳的已打包日志覆盖的总时间段；没有这样的日志时返回 false。</summary>
            public bool TryPackedRange(out DateTime first, out DateTime last)
            {
                // Starting from MaxValue and MinValue lets the first timestamped log set both
                // ends. If every log is skipped, the ends stay untouched and the return check
                // yields false.
                first = DateTime.MaxValue;
                last = DateTime.MinValue;
                foreach (DiagPackedLog p in Packed)
                {
                    if (p.NoTimestamp || p.FirstTs == DateTime.MinValue) continue;
                    if (p.FirstTs < first) first = p.FirstTs;
                    if (p.LastTs > last) last = p.LastTs;
                }
                return first != DateTime.MaxValue && last >= first;
            }
        }

        /// <summary>
        /// Start and End are absolute file offsets, with End exclusive. AtLineStart false tells
        /// CopyRange and ReadFirstLineTs to drop bytes up to the first newline.
        /// </summary>
        private sealed class TextSlice
        {
            public long Start;
            public long End;
            public bool Clipped;
            public bool NoTimestamp;
            public long Length => End - Start;
            public bool AtLineStart = true;
            public DateTime FirstTs = DateTime.MinValue;
            public DateTime LastTs = DateTime.MinValue;
        }

        /// <summary>
        /// Matches the Win32 MONITORENUMPROC callback, whose boolean return tells the system
        /// whether to continue enumerating.
        /// </summary>
        private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, ref Rect lprcMonitor, IntPtr dwData);

        /// <summary>
        /// Field order matches the Win32 MONITORINFO layout, and cbSize must hold Marshal.SizeOf of
        /// this struct before GetMonitorInfo is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct NativeMonitorInfo
        {
            public int cbSize;
            public Rect rcMonitor;
            public Rect rcWork;
            public uint dwFlags;
        }

        /// <summary>
        /// Matches the Win32 RECT: four 32-bit edges with Right and Bottom exclusive, so the width
        /// is Right minus Left.
        /// </summary>
        private struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
