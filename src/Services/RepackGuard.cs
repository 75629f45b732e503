/*
 * Checks whether the installed package still matches the build manifest it shipped with, and
 * passes the verdict to the native engine. EnsureEvaluated finds the package root and then the
 * manifest text: an embedded resource first, then a file at the root, then one in the base
 * directory. It picks the engine, carrier and UI paths, runs EvaluateCore, caches the report for
 * 30 seconds, and forwards the result through SyncToEngine. EvaluateCore runs its checks in order
 * (manifest signature, UI and engine hashes, carrier resource section, engine blob, file listing,
 * code signing), adds every problem to Failures, and sets Ok only at the end. Evaluate is a
 * path-based entry point that can consume, and then delete, the temp copy written by FindManifest.
 * _report and _evaluatedAtUtc are shared state, guarded by Gate and read through Report, Enabled
 * and Ok.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using KeyMouseMapper.Interop;

namespace KeyMouseMapper.Services
{
    public static class RepackGuard
    {
        /// <summary>
        /// Looked up at the root and in the base directory by LocateManifest. ListFiles also drops
        /// a top-level file with this name, so the manifest never counts toward the file total.
        /// </summary>
        public const string ManifestFileName = "build_manifest.json";

        /// <summary>
        /// 运行时临时文件的单判断权威：只根据名字匹配 RuntimeTempPatterns。
        /// 匹配的一律不计入清单数量，不计入扫描结果。
        /// 传入相对路径或纯文件名都可以（只看最后一段）。
        /// </summary>
        public static bool IsRuntimeTemp(string relOrName)
        {
            // Only the last path segment is tested, and both separators count. For example,
            // "sub/dir\\a.tmp" becomes "a.tmp", which then matches "*.tmp".
            string name = relOrName ?? "";
            int cut = name.LastIndexOfAny(new[] { '/', '\\' });
            if (cut >= 0) name = name.Substring(cut + 1);
            // A path that ends in a separator, such as "logs/", leaves an empty name, which is
            // never treated as temp.
            if (name.Length == 0) return false;
            // The first pattern that matches ends the search. Entries without a star must equal
            // the whole name, ignoring case, so "THUMBS.DB" matches "Thumbs.db".
            foreach (string p in RuntimeTempPatterns)
                if (Wildcard(name, p)) return true;
            return false;
        }

        /// <summary>运行时临时：写入即删/秒级滚动/大小经常为 0 的系统与运行框架自写文件。
        /// 这些文件会被系统进程随机创建/轮转，绝不能拿来判定「包被改过」。</summary>
        public static readonly string[] RuntimeTempPatterns = new[]
        {
            "*.tmp", "*.temp", "*.etl", "*.dmp", "*.cvr", "*.mta", "*.bak", "*.bak_*",
            "*.old", "*.rot", "*.part", "*.crdownload",
            "*.log.1", "*.log.2",
            "Thumbs.db", "desktop.ini",
        };

        /// <summary>
        /// Cached verdict. It stays null until the first EnsureEvaluated and is replaced as a whole
        /// object inside Gate.
        /// </summary>
        private static RepackReport _report;
        /// <summary>
        /// A single lock serializes both evaluation and every read of Report. A reader therefore
        /// waits while an evaluation is in progress.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Time of the last evaluation, used by the 30-second throttle. The throttle also requires
        /// _report to be non-null, so the MinValue start never matters on its own.
        /// </summary>
        private static DateTime _evaluatedAtUtc = DateTime.MinValue;

        /// <summary>当前结论；null 表示尚未评估。</summary>
        public static RepackReport Report
        {
            get { lock (Gate) return _report; }
        }

        /// <summary>是否启用检测（清单存在才启用）。</summary>
        public static bool Enabled
        {
            // False both before the first evaluation and when no manifest was found under a
            // non-required policy.
            get { var r = Report; return r != null && r.Enabled; }
        }

        /// <summary>检测是否通过；未启用视为通过。</summary>
        public static bool Ok
        {
            // Also true while nothing has been evaluated, so a caller that gates on this must call
            // EnsureEvaluated first.
            get { var r = Report; return r == null || r.Ok; }
        }

        /// <summary>是否以单文件包形态运行：单文件发布后 AppContext.BaseDirectory
        /// 指向临时解包目录（无 dotnet 裁切配置时），真实 exe 在 Environment.ProcessPath。</summary>
        public static bool IsSingleFilePackage
        {
            // Recomputed on every access; ResolveRoot and EnsureEvaluated each read it again.
            get
            {
                try
                {
                    string me = typeof(RepackGuard).Assembly.Location;
                    // An assembly with no location on disk is taken to mean single-file hosting.
                    if (string.IsNullOrEmpty(me) || !File.Exists(me)) return true; // 无自身文件 = 单文件语境
                    string proc = null;
                    try { proc = Path.GetDirectoryName(Environment.ProcessPath); } catch { }
                    // Without a process directory there is nothing to compare against, so the
                    // package is reported as not single-file.
                    if (string.IsNullOrEmpty(proc)) return false;
                    string dir = Path.GetDirectoryName(me);
                    // True only when the assembly's directory differs from the exe's directory,
                    // compared as full paths ignoring case. Example: exe in C:\App with the
                    // assembly extracted under %TEMP% gives true; a classic publish with both in
                    // C:\App gives false.
                    return !string.IsNullOrEmpty(dir)
                        && !string.Equals(Path.GetFullPath(dir), Path.GetFullPath(proc), StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }

        /// <summary>包根目录：源码运行/经典发布 = exe 目录；单文件发布 = 解包目录
        /// （从 NATIVE_DLL_SEARCH_DIRECTORIES 中找含 KeyMouseMapper.dll 的目录）。</summary>
        public static string ResolveRoot()
        {
            try
            {
                if (IsSingleFilePackage)
                {
                    // Runtime property holding a list of directories separated by
                    // Path.PathSeparator. Entries are trimmed and unquoted below, and the first
                    // one that contains the UI DLL wins.
                    string PathDirs = AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string;
                    if (!string.IsNullOrEmpty(PathDirs))
                    {
                        foreach (string raw in PathDirs.Split(Path.PathSeparator))
                        {
                            string d = raw?.Trim().Trim('"');
                            if (string.IsNullOrEmpty(d)) continue;
                            if (Directory.Exists(d) && File.Exists(Path.Combine(d, "KeyMouseMapper.dll")))
                                return d;
                        }
                    }
                    // 兜底：直接扫 %TEMP%\.net\<exe名>\<hash>\，含 KeyMouseMapper.dll 的即根。
                    try
                    {
                        // Second fallback: looks under %TEMP%\.net\<exe name without extension>
                        // and returns the first subdirectory, in GetDirectories order, that holds
                        // the UI DLL.
                        string stem = Path.GetFileNameWithoutExtension(Environment.ProcessPath);
                        string netTemp = Path.Combine(Path.GetTempPath(), ".net", stem);
                        if (Directory.Exists(netTemp))
                        {
                            foreach (string hash in Directory.GetDirectories(netTemp))
                            {
                                if (File.Exists(Path.Combine(hash, "KeyMouseMapper.dll")))
                                    return hash;
                            }
                        }
                    }
                    catch { }
                    // 再退：BaseDirectory 通常就是解包目录。
                    return AppContext.BaseDirectory;
                }
                // Non-single-file runs, and any exception in the lookup, both resolve to the base
                // directory.
                return AppContext.BaseDirectory;
            }
            catch { return AppContext.BaseDirectory; }
        }

        /// <summary>按需重新评估（30 秒节流）。force=true 时忽略节流（用户手动「重新检测」）。
        /// 评估后同步把结论交给 C++ 侧 wm_engine.dll。</summary>
        public static RepackReport EnsureEvaluated(bool force = false)
        {
            lock (Gate)
            {
                // Throttle example: an evaluation at 10:00:00 is reused for a call at 10:00:20,
                // but a call at 10:00:31 re-evaluates. force=true or a null report always
                // re-evaluates.
                if (!force && _report != null && (DateTime.UtcNow - _evaluatedAtUtc).TotalSeconds < 30)
                    return _report;
                var root = ResolveRoot();
                // Null when no manifest text exists anywhere. EvaluateCore then chooses between
                // blocking and legacy skip.
                var manifest = LocateManifest(root, out var manifestPath, out var manifestSource);
                string engine = null;
                try
                {
                    // Used only when the loader resolved a file that exists. Otherwise engine
                    // stays null and EvaluateCore falls back to root\wm_engine.dll or the
                    // encrypted blob.
                    var ep = NativeEngineLoader.ResolvedPath;
                    if (!string.IsNullOrEmpty(ep) && File.Exists(ep)) engine = ep;
                }
                catch { }
                string carrier = null, ui = null;
                try
                {
                    // In single-file mode the carrier is the running exe, and the UI is the DLL in
                    // the root, or this assembly's own file if that DLL is absent. In classic mode
                    // both stay null, so EvaluateCore derives them from the manifest.
                    if (IsSingleFilePackage)
                    {
                        carrier = Environment.ProcessPath;
                        try { ui = Path.Combine(root ?? "", "KeyMouseMapper.dll"); } catch { }
                        if (string.IsNullOrEmpty(ui) || !File.Exists(ui))
                        {
                            string me = typeof(RepackGuard).Assembly.Location;
                            if (!string.IsNullOrEmpty(me) && File.Exists(me)) ui = me;
                        }
                    }
                }
                catch { }
                // Report and timestamp are updated together inside the lock, so the throttle
                // always measures the age of the report actually stored.
                _report = EvaluateCore(root, manifest, manifestSource, manifestPath, engine, carrier, ui);
                _evaluatedAtUtc = DateTime.UtcNow;
                // 首次或刷新评估后，把结论同步给 C++ 侧关键模块（幂等）。
                SyncToEngine(_report);
                // Wrapped in try so that a failure in UI notification cannot lose the report just
                // computed.
                try { EngineService.UiEvent("重打包检测：" + (_report.Enabled ? (_report.Ok ? "通过" : "不通过") + " · " + _report.Summary : "未启用（无清单，旧版本）")); } catch { }
                return _report;
            }
        }

        /// <summary>清单定位：取得清单 JSON 文本与来源。内嵌资源优先。
        /// path 仅供日志展示；embedded 时为 "@embedded:资源名"。</summary>
        public static string LocateManifest(string root, out string path, out string source)
        {
            // Defaults are returned with null when no source yields text.
            path = ""; source = "none";
            // 一、内嵌资源（优先）
            if (TryReadEmbeddedManifest(out string embJson, out string embName))
            {
                path = "@embedded:" + embName; source = "embedded";
                return embJson;
            }
            // 二、传统形态：包根清单文件
            try
            {
                if (!string.IsNullOrEmpty(root))
                {
                    string file = Path.Combine(root, ManifestFileName);
                    // The root file is checked before the base-directory copy. In a classic
                    // publish both usually resolve to the same directory.
                    if (File.Exists(file)) return ReadManifestFile(file, out path, out source);
                }
                // 三、基目录兜底
                string alt = Path.Combine(AppContext.BaseDirectory ?? "", ManifestFileName);
                if (File.Exists(alt)) return ReadManifestFile(alt, out path, out source);
            }
            catch { }
            return null;
        }

        /// <summary>读传统清单文件（先尝试剥壳）。文件名以 brisatia_manifest_ 起头视为嵌入物化副本。</summary>
        private static string ReadManifestFile(string p, out string path, out string source)
        {
            // Path and source are set before the read, so they stay filled even when the read
            // fails and null is returned.
            path = p; source = "file";
            try
            {
                byte[] raw = File.ReadAllBytes(p);
                // When Unwrap yields null, the raw bytes are decoded as UTF-8 text instead.
                string text = ManifestBlob.Unwrap(raw) ?? Encoding.UTF8.GetString(raw);
                // Files with this prefix are temp copies written by FindManifest, so their content
                // is reported as embedded.
                if (Path.GetFileName(p).StartsWith("brisatia_manifest_", StringComparison.OrdinalIgnoreCase)) source = "embedded";
                return text;
            }
            catch { return null; }
        }

        /// <summary>尝试内嵌资源读清单文本（两种资源名约定）。</summary>
        private static bool TryReadEmbeddedManifest(out string jsonText, out string resourceName)
        {
            jsonText = null; resourceName = null;
            try
            {
                var asm = typeof(RepackGuard).Assembly;
                // The two resource names are tried in this order.
                string[] names = { "KeyMouseMapper.build_manifest.json", "KeyMouseMapper.Resources.build_manifest.json" };
                foreach (string n in names)
                {
                    Stream s = null;
                    try { s = asm.GetManifestResourceStream(n); } catch { s = null; }
                    // A missing resource moves on to the next name.
                    if (s == null) continue;
                    using (s)
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms); byte[] raw = ms.ToArray();
                        jsonText = ManifestBlob.Unwrap(raw) ?? Encoding.UTF8.GetString(raw);
                        // Blank content stops the search immediately without trying the second
                        // name. LocateManifest then falls through to the file lookups.
                        if (IsBlankText(jsonText)) { jsonText = null; return false; }
                        resourceName = n; return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>向后兼容：返回一个可被旧路径直接当文件读的清单路径。
        /// 嵌入来源时把剥壳后的 JSON 物化到 %TEMP% 并返回该路径。</summary>
        public static string FindManifest(string root)
        {
            try
            {
                string json = LocateManifest(root, out string path, out string src);
                if (string.IsNullOrEmpty(json)) return null;
                // File-sourced manifests are already readable from disk, so their real path is
                // returned as is.
                if (src != "embedded") return path;
                // The file name includes the process id, so concurrent processes do not overwrite
                // each other's copy; repeated calls in one process reuse the same file. The copy
                // is UTF-8 without a BOM, and Evaluate deletes it after use.
                string tmp = Path.Combine(Path.GetTempPath(), "brisatia_manifest_" + Environment.ProcessId + ".json");
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                return tmp;
            }
            catch { return null; }
        }

        /// <summary>
        /// 把重打包检测结论交给 C++ 侧 wm_engine.dll（幂等，多次调用无副作用）。
        /// 启用检测时要求引擎校验，并传入是否通过及第一阻断原因；未启用时取消要求。
        /// </summary>
        public static void SyncToEngine(RepackReport r)
        {
            // Nothing is sent before a report exists.
            if (r == null) return;
            try
            {
                if (r.Enabled)
                {
                    // Require is set before the verdict, so the engine knows a check is mandatory
                    // when the result arrives.
                    EngineApiRepack.Wm_Repack_Require(1);
                    // 发给 C++ 的简短字段：第一阻断原因。
                    EngineApiRepack.Wm_Repack_SetVerdict(r.Ok ? 1 : 0, FirstBlocking(r));
                }
                else
                {
                    // A disabled check only clears the requirement and sends no verdict.
                    EngineApiRepack.Wm_Repack_Require(0);
                }
            }
            catch (EntryPointNotFoundException) { /* 引擎 DLL 版本过旧：静默降级 */ }
            catch (DllNotFoundException) { /* 引擎 DLL 缺失 */ }
            catch { /* 任何其它异常都不应该阻塞主业务 */ }
        }

        /// <summary>取前几条阻断原因（按字段顺序，简短，无 id）。</summary>
        private static string FirstBlocking(RepackReport r)
        {
            if (r == null) return "";
            // Joins up to three failures with a full-width semicolon; for example, failures A, B,
            // C, D produce "A；B；C". Returns empty when there are no failures.
            if (r.Failures.Count > 0) return string.Join("；", r.Failures.Take(3));
            return "";
        }

        /// <summary>
        /// 全量只读校验：按给定清单文件路径读取清单后评估。
        /// 清单为物化的 brisatia_manifest_ 副本时，评估后删除该副本。
        /// </summary>
        public static RepackReport Evaluate(string root, string manifestPath, string enginePathOverride = null, string carrierPathOverride = null, string uiPathOverride = null)
        {
            // If the path is missing or unreadable, json stays null. EvaluateCore then follows the
            // missing-manifest branch.
            string json = null; string src = "none";
            try
            {
                if (!string.IsNullOrEmpty(manifestPath) && File.Exists(manifestPath))
                {
                    byte[] raw = File.ReadAllBytes(manifestPath);
                    json = ManifestBlob.Unwrap(raw) ?? Encoding.UTF8.GetString(raw);
                    // The source is inferred from the file-name prefix, the same rule
                    // ReadManifestFile uses.
                    src = Path.GetFileName(manifestPath).StartsWith("brisatia_manifest_", StringComparison.OrdinalIgnoreCase) ? "embedded" : "file";
                }
            }
            catch { }
            var r = EvaluateCore(root, json, src, manifestPath, enginePathOverride, carrierPathOverride, uiPathOverride);
            // Only prefixed temp copies are deleted, and only after evaluation has finished with
            // them. Errors during the delete are ignored.
            try { if (src == "embedded" && !string.IsNullOrEmpty(manifestPath) && Path.GetFileName(manifestPath).StartsWith("brisatia_manifest_", StringComparison.OrdinalIgnoreCase)) File.Delete(manifestPath); } catch { }
            return r;
        }

        /// <summary>校验核心：接受清单 JSON 文本。</summary>
        private static RepackReport EvaluateCore(string root, string manifestText, string source, string manifestPath, string enginePathOverride, string carrierPathOverride, string uiPathOverride)
        {
            var r = new RepackReport { Root = root ?? "", ManifestPath = manifestPath ?? "", ManifestSource = string.IsNullOrEmpty(source) ? "none" : source };
            // m is null both when there is no text and when parsing fails. The branch below tells
            // them apart by whether the text contains anything other than whitespace.
            var m = RepackManifest.TryLoadText(manifestText);

            RepackLog.RateLimited("BEGIN", "DynRepack BEGIN root=" + root + " manifest=" + (m == null ? "none" : r.ManifestSource) + " tag=single-file-manifest-required loc=" + SafeLocation());

            if (m == null)
            {
                // 清单存在但解析失败（被换成垃圾/残缺）：直接算篡改；
                // 清单不存在：策略要求时按异常阻断，否则按旧版本跳过检测。
                if (!string.IsNullOrWhiteSpace(manifestText))
                {
                    r.Enabled = true; r.Ok = false;
                    r.Failures.Add("发布清单无法解析（内容被改坏或格式非法）");
                    RepackLog.Write("DynRepack MANIFEST unparsable source="
                        + r.ManifestSource + " len=" + (manifestText == null ? -1 : manifestText.Length)
                        + " nul=" + CountNul(manifestText) + " blank=" + (IsBlankText(manifestText) ? 1 : 0) + " head=[" + Head20(manifestText) + "]");
                    RepackLog.Write("DynRepack BLOCK reason=" + r.Failures[0]);
                    RepackLog.Write("DynRepack VERDICT source=" + r.ManifestSource + " enabled=1 ok=0 unparsable=1");
                    return r;
                }
                // With no manifest text, RepackPolicy decides between blocking and the legacy
                // skip.
                if (RepackPolicy.RequiredNow)
                {
                    r.Enabled = true; r.Ok = false;
                    r.Failures.Add("发布清单缺失（本版本要求内嵌清单，删除/损坏一律按异常处理）");
                    RepackLog.Write("DynRepack MANIFEST missing → BLOCK（新包标记：single-file-manifest-required）");
                    RepackLog.Write("DynRepack BLOCK reason=" + r.Failures[0]);
                    RepackLog.Write("DynRepack VERDICT source=" + r.ManifestSource + " enabled=1 ok=0 missing=1");
                    return r;
                }
                // Legacy path: disabled with Ok=true. SyncToEngine will then send Require(0).
                r.Enabled = false; r.Ok = true;
                r.Warnings.Add("未找到发布清单：重打包检测未启用（旧版本行为）");
                RepackLog.RateLimited("MANIFEST", "DynRepack MANIFEST missing → 跳过检测（旧版本兼容）");
                RepackLog.Write("DynRepack VERDICT source=none enabled=0 ok=1 legacy=1");
                return r;
            }
            RepackLog.RateLimited("MANIFEST", "DynRepack MANIFEST ok source=" + r.ManifestSource + " build=" + m.BuildId + " type=" + m.PackageType + " files=" + m.FileCount + "/" + m.RuntimeFileCount);
            // From here on the check stays enabled, and no step returns early. Every problem is
            // appended to Failures and decides Ok at the end.
            r.Enabled = true;
            r.BuildId = m.BuildId; r.PackageType = m.PackageType; r.SignaturePolicy = m.SignaturePolicy;
            // Decides where carrier and UI come from when no override is given.
            bool single = string.Equals(m.PackageType, "single-file", StringComparison.OrdinalIgnoreCase);

            // ---- 1. 清单签名 ----
            if (!m.VerifySignature(out string sigErr))
            {
                r.Failures.Add(sigErr);
                RepackLog.RateLimited("SIG", "DynRepack SIGNATURE manifest invalid: " + sigErr);
            }
            else RepackLog.RateLimited("SIG", "DynRepack SIGNATURE manifest ok alg=" + m.Algorithm);

            // ---- 2. 定位载体 / 界面程序集 / 引擎文件 ----
            // single-file：载体由调用方传入；多文件：载体取清单中的 carrier 路径。
            string carrier = null, ui = null;
            // Carrier order: the override, then root plus m.Carrier for multi-file. A single-file
            // package without an override leaves it null, which step 4 reports as missing.
            if (!string.IsNullOrEmpty(carrierPathOverride)) carrier = carrierPathOverride;
            else if (!single)
            {
                try { carrier = string.IsNullOrEmpty(m.Carrier) ? null : Path.Combine(root, m.Carrier); } catch { }
            }
            // In multi-file mode the UI is the carrier itself. For example, Carrier "App.exe"
            // gives root\App.exe for both.
            if (!string.IsNullOrEmpty(uiPathOverride)) ui = uiPathOverride;
            else if (!single) { ui = carrier; }
            if (string.IsNullOrEmpty(ui))
            {
                if (!string.IsNullOrEmpty(root))
                {
                    // 默认文件名 KeyMouseMapper.dll；清单里写了 ui_dll 以清单为权威。
                    string uiName = string.IsNullOrEmpty(m.UiDll) ? "KeyMouseMapper.dll" : m.UiDll;
                    try { ui = Path.Combine(root, uiName); } catch { }
                }
            }
            string engine = null;
            // The override is kept only if that file exists; otherwise the engine is expected at
            // root\wm_engine.dll.
            try { engine = enginePathOverride; } catch { }
            if (string.IsNullOrEmpty(engine) || !File.Exists(engine))
            {
                try { engine = Path.Combine(root, "wm_engine.dll"); } catch { }
            }

            // ---- 3. 界面程序集与引擎的 SHA → 与清单比 ----
            string detUi = null, detEng = null;
            // The message names the UI DLL in single-file mode and the declared carrier otherwise.
            if (string.IsNullOrEmpty(ui) || !File.Exists(ui))
            {
                r.Failures.Add("找不到界面程序集：" + (single ? (m.UiDll ?? "KeyMouseMapper.dll") : (m.Carrier ?? "(未声明)")));
            }
            else
            {
                // The UI uses a normalized hash, unlike the raw hash taken of the engine. ShaEq
                // fails when either side is empty, so a manifest without a UI SHA always produces
                // a failure.
                detUi = ManifestBlob.NormalizedFileSha256(ui); r.DetectedUiSha = detUi ?? "";
                // The expected value is padded to 16 characters so that a short or missing
                // manifest SHA cannot make Substring throw.
                if (!ShaEq(detUi, m.UiSha)) { r.Failures.Add("UI 哈希与发布清单不一致（界面文件被替换）"); RepackLog.RateLimited("HASHUI", "DynRepack HASH ui mismatch actual=" + (detUi == null ? "-" : detUi.Substring(0, 16)) + " expect=" + (m.UiSha ?? "").PadRight(16).Substring(0, 16)); }
            }
            // 引擎：优先落地的明文 dll，否则按清单 engine_blob_sha 由加密 blob 解密得到（清单里的 SHA 是解密后的明文 SHA）。
            if (string.IsNullOrEmpty(engine) || !File.Exists(engine))
            {
                string blobPath = null;
                try { blobPath = Path.Combine(root ?? "", "wm_engine.blob"); } catch { }
                // Decryption is tried only when the manifest declares a blob SHA and the blob file
                // exists.
                if (!string.IsNullOrEmpty(m.EngineBlobSha) && !string.IsNullOrEmpty(blobPath) && File.Exists(blobPath)
                    && EngineBlob.TryDecrypt(blobPath, out byte[] enginePlain, out _))
                {
                    // Hashes the decrypted bytes as lowercase hex. The comparison is against
                    // EngineSha, which describes the plaintext, not the blob.
                    detEng = Convert.ToHexString(SHA256.HashData(enginePlain)).ToLowerInvariant();
                    r.DetectedEngineSha = detEng;
                    RepackLog.RateLimited("CARRIER", "DynRepack engine carrier=blob");
                    if (!ShaEq(detEng, m.EngineSha)) { r.Failures.Add("引擎哈希与发布清单不一致（解密后引擎被替换）"); RepackLog.RateLimited("HASHENG", "DynRepack HASH engine(blob) mismatch actual=" + detEng.Substring(0, 16) + " expect=" + (m.EngineSha ?? "").PadRight(16).Substring(0, 16)); }
                }
                else
                {
                    // The reason shown is the first that applies, in this order: blob missing,
                    // manifest lacking engine_blob_sha, decryption error.
                    string why;
                    if (string.IsNullOrEmpty(blobPath) || !File.Exists(blobPath))
                        why = "wm_engine.blob 不存在（root=" + (root ?? "null") + "）";
                    else if (string.IsNullOrEmpty(m.EngineBlobSha))
                        why = "发布清单缺 engine_blob_sha（清单版本过旧）";
                    else
                        why = "wm_engine.blob 解密失败：" + EngineBlob.LastError;
                    r.Failures.Add("找不到引擎文件 wm_engine.dll（可能被删除或改名）—— " + why);
                }
            }
            else
            {
                // 明文 dll
                detEng = Sha256(engine); r.DetectedEngineSha = detEng ?? "";
                // The plain DLL is hashed as raw file bytes through Sha256.
                RepackLog.RateLimited("CARRIER", "DynRepack engine carrier=dll");
                if (!ShaEq(detEng, m.EngineSha)) { r.Failures.Add("引擎哈希与发布清单不一致（引擎文件被替换）"); RepackLog.RateLimited("HASHENG", "DynRepack HASH engine mismatch actual=" + (detEng == null ? "-" : detEng.Substring(0, 16)) + " expect=" + (m.EngineSha ?? "").PadRight(16).Substring(0, 16)); }
            }

            // ---- 4. 载体文件的 PE 资源节 SHA → 与清单比 ----
            if (string.IsNullOrEmpty(carrier) || !File.Exists(carrier))
            {
                // Also reached in single-file mode when no carrier override was supplied.
                r.Failures.Add("找不到界面载体文件：" + (m.Carrier ?? "(未声明)"));
            }
            else
            {
                // A null hash, meaning the section is unreadable or absent, is only a warning, so
                // this step never fails on it.
                string rsrc = TryRsrcSha256(carrier);
                if (rsrc == null)
                {
                    // 无法读资源节：只警告，不据此判定
                    r.Warnings.Add("资源节读取失败（文件被占用/权限不足），本次不据此判定");
                }
                else
                {
                    r.DetectedResourceHash = rsrc;
                    // The detected value is stored before the comparison so that the verdict log
                    // shows it either way.
                    if (!ShaEq(rsrc, m.ResourceHash))
                    { r.Failures.Add("PE 资源节哈希与发布清单不一致（资源被改过）"); RepackLog.RateLimited("RSRC", "DynRepack RESOURCE mismatch actual=" + rsrc.Substring(0, 16) + " expect=" + (m.ResourceHash ?? "").PadRight(16).Substring(0, 16)); }
                }
            }

            // ---- 4.5 引擎 blob 独立校验（清单含 engine_blob_sha） ----
            if (!string.IsNullOrEmpty(m.EngineBlobSha))
            {
                // Runs regardless of step 3. In a blob package the encrypted file's raw hash is
                // checked here, and its decrypted content was checked in step 3.
                string blob = null;
                try { blob = Path.Combine(root ?? "", "wm_engine.blob"); } catch { }
                if (string.IsNullOrEmpty(blob) || !File.Exists(blob))
                {
                    r.Failures.Add("引擎加密 blob 缺失（清单声明了 engine_blob_sha）");
                    RepackLog.RateLimited("BLOB", "DynRepack ENGBLOB missing");
                }
                else
                {
                    // A raw hash of the encrypted file, compared against EngineBlobSha.
                    string bsha = Sha256(blob);
                    if (!ShaEq(bsha, m.EngineBlobSha))
                    { r.Failures.Add("引擎加密 blob 与发布清单不一致（blob 被换或改过）"); RepackLog.RateLimited("BLOB", "DynRepack ENGBLOB sha mismatch actual=" + (bsha == null ? "-" : bsha.Substring(0, 16)) + " expect=" + (m.EngineBlobSha ?? "").PadRight(16).Substring(0, 16)); }
                    // engine dll 与 blob 必须互斥：两个都在肯定哪里出问题了。
                    try { if (File.Exists(Path.Combine(root ?? "", "wm_engine.dll"))) { r.Failures.Add("加密包里同时存在明文 wm_engine.dll（配置错误）"); RepackLog.RateLimited("BLOB", "DynRepack ENGBLOB plaintext-present"); } } catch { }
                }
            }

            // ---- 5. 文件清单：禁止文件、数量、清单外可执行文件 ----
            List<string> files;
            // If the listing fails, the whole file step is skipped with only a warning.
            try { files = ListFiles(root); } catch (Exception ex) { files = null; r.Warnings.Add("列目录失败（权限不足？）：" + ex.Message); }
            if (files != null)
            {
                // 禁止文件 + 禁止关键词
                foreach (var rel in files)
                {
                    // Patterns are tested against the bare file name, while keywords are
                    // case-insensitive substrings of the full relative path, so a directory name
                    // can trigger a hit. Runtime temp files are still checked here.
                    string name = Path.GetFileName(rel);
                    bool forbiddenHit = m.ForbiddenFiles.Any(p => Wildcard(name, p)) ||
                                        m.ForbiddenKeywords.Any(k => !string.IsNullOrEmpty(k) && rel.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (forbiddenHit)
                    {
                        r.ForbiddenHits.Add(rel); r.Failures.Add("出现禁止文件：" + rel);
                        // Every hit is added to Failures, but only the first ten are logged.
                        if (r.ForbiddenHits.Count <= 10) RepackLog.RateLimited("FBD:" + rel, "DynRepack FORBIDDEN file=" + rel);
                    }
                }
                // 运行时临时文件单列：不计数量、不扫描，只在提示里说明被忽略了多少。
                var scanned = files.FindAll(f => !IsRuntimeTemp(f));
                // Temp files are excluded from the count; for example, 45 listed files with 3
                // matching temp patterns leaves 42 to compare.
                int skippedTemp = files.Count - scanned.Count;
                r.SkippedTempFiles = skippedTemp;
                if (skippedTemp > 0) r.Warnings.Add("已忽略 " + skippedTemp + " 个运行时临时文件（不计入数量）");
                // Single-file packages compare against the extraction-directory count, others
                // against the full package count.
                int expectCount = m.PackageType == "single-file" ? m.RuntimeFileCount : m.FileCount;
                int actual = scanned.Count;
                r.FileCount = actual; r.ExpectedFileCount = expectCount;
                // An expected count of zero or less disables the count check instead of requiring
                // an empty directory.
                if (expectCount > 0)
                {
                    // Negative tolerance is clamped to 0. Example: expected 40 with tolerance 2
                    // passes with 42 files and fails with 43.
                    int tol = Math.Max(0, m.FileCountTolerance);
                    if (Math.Abs(actual - expectCount) > tol)
                        r.Failures.Add($"文件数量异常（清单 {expectCount}，实际 {actual}）");
                }
                else r.Warnings.Add("清单未包含解包目录文件数，数量检查跳过");
                // 多余可执行文件
                if (m.AllowedFiles != null && m.AllowedFiles.Count > 0)
                {
                    // Both sides are normalized to forward slashes and compared ignoring case. The
                    // check runs only when the manifest lists allowed files.
                    var allow = new HashSet<string>(m.AllowedFiles.Select(Norm), StringComparer.OrdinalIgnoreCase);
                    foreach (var rel in files)
                    {
                        string ext = Path.GetExtension(rel);
                        // Only .exe, .dll and .node files can be flagged here; other extensions
                        // never count as extra executables.
                        bool isExec = ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                                      ext.Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
                                      ext.Equals(".node", StringComparison.OrdinalIgnoreCase);
                        if (isExec && !allow.Contains(Norm(rel)))
                        {
                            r.ExtraExecutables.Add(rel); r.Failures.Add("出现清单外的可执行文件：" + rel);
                        }
                    }
                }
            }

            // ---- 6. 载体文件的代码签名状态 ----
            if (carrier != null && File.Exists(carrier))
            {
                // Only the carrier's code signature is examined, and only when the carrier file
                // exists.
                var probe = SignatureStatus.Probe(carrier);
                r.SignatureState = probe.State;
                // Any policy other than "signed-required" turns an unsigned carrier into a
                // warning.
                bool must = string.Equals(m.SignaturePolicy, "signed-required", StringComparison.OrdinalIgnoreCase);
                switch (probe.State)
                {
                    case "unsigned":
                        if (must) r.Failures.Add("发布策略要求签名，但文件未签名");
                        else r.Warnings.Add("未签名（按 unsigned-allowed 放行）");
                        break;
                    // A valid signature still fails if the manifest names a subject and the probed
                    // subject is null or does not contain it, ignoring case.
                    case "valid":
                        if (!string.IsNullOrEmpty(m.SignatureSubject) &&
                            (probe.Subject == null || probe.Subject.IndexOf(m.SignatureSubject, StringComparison.OrdinalIgnoreCase) < 0))
                            r.Failures.Add("签名主体与发布清单不符");
                        break;
                    // Any state other than unsigned or valid is a failure, with the probe's detail
                    // attached.
                    default: r.Failures.Add("代码签名无效：" + probe.Detail); break;
                }
            }

            // The single point where Ok is decided for an enabled check.
            r.Ok = r.Failures.Count == 0;
            RepackLog.RateLimited("SIGSTATE", "DynRepack SIGNATURE file=" + (r.SignatureState ?? "-") + " policy=" + (m.SignaturePolicy ?? "-"));
            RepackLog.Write("DynRepack VERDICT source=" + r.ManifestSource + " enabled=" + (r.Enabled ? 1 : 0) + " ok=" + (r.Ok ? 1 : 0) + " type=" + (r.PackageType ?? "-") + " files=" + r.FileCount + "/" + r.ExpectedFileCount + " ui=" + Head(r.DetectedUiSha) + " engine=" + Head(r.DetectedEngineSha) + " rsrc=" + Head(r.DetectedResourceHash));
            if (!r.Ok)
            {
                // The block log lists at most the first four failures.
                var firstFails = string.Join(" | ", r.Failures.Take(4));
                RepackLog.Write("DynRepack BLOCK reason=" + firstFails);
            }
            return r;
        }

        private static string Head(string sha)
        {
            // Shortens a hash to 16 characters for logs, or "-" when empty.
            return string.IsNullOrEmpty(sha) ? "-" : (sha.Length < 16 ? sha : sha.Substring(0, 16));
        }

        private static string SafeLocation()
        {
            // Used only in the BEGIN log. An empty or failing location is shown as a marker, not
            // an error.
            try { string l = typeof(RepackGuard).Assembly.Location; return string.IsNullOrEmpty(l) ? "(empty)" : l; }
            catch { return "(err)"; }
        }

        private static int CountNul(string s)
        {
            // -1 marks null input, so the log can tell it apart from text with no NULs.
            if (s == null) return -1;
            int n = 0;
            for (int i = 0; i < s.Length; i++) if (s[i] == '\0') n++;
            return n;
        }

        private static string Head20(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder();
            // Keeps at most 20 characters and replaces control characters below 32 with '.', so
            // the log line stays on one line.
            for (int i = 0; i < s.Length && i < 20; i++) sb.Append(s[i] < 32 ? '.' : s[i]);
            return sb.ToString();
        }

        // ---------- 工具 ----------

        public static string Sha256(string path)
        {
            try
            {
                // Opened with ReadWrite and Delete sharing so that a file held open elsewhere can
                // still be hashed. Any error yields null, which ShaEq never treats as a match.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var sha = SHA256.Create();
                return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
            }
            catch { return null; }
        }

        /// <summary>
        /// Two empty values never count as equal, so a missing expected or detected hash always
        /// fails the comparison.
        /// </summary>
        private static bool ShaEq(string a, string b)
            => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Converts to forward slashes so that listed paths and manifest entries compare
        /// consistently.
        /// </summary>
        private static string Norm(string rel) => (rel ?? "").Replace('\\', '/');

        /// <summary>枚举根目录全部文件（相对路径，排除清单自身），按名稳定排序。</summary>
        public static List<string> ListFiles(string root)
        {
            var list = new List<string>();
            // A missing root gives an empty list, which then fails any positive expected count.
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return list;
            foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                string rel;
                try { rel = Path.GetRelativePath(root, f); } catch { continue; }
                // Skips anything whose relative path leaves the root.
                if (rel.StartsWith("..", StringComparison.Ordinal)) continue;
                // Only the top-level manifest is skipped; a file with the same name in a
                // subdirectory is still counted.
                if (string.Equals(rel, ManifestFileName, StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(Norm(rel));
            }
            // Sorted ignoring case, so the order is stable across runs.
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>空/全空白（含 NUL）文本视为「无清单」而非「损坏」。</summary>
        private static bool IsBlankText(string s)
        {
            // Null counts as blank.
            if (s == null) return true;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // NUL is treated like whitespace, so a zero-filled resource counts as no manifest
                // rather than a corrupt one.
                if (c != '\0' && !char.IsWhiteSpace(c)) return false;
            }
            return true;
        }

        /// <summary>通配匹配（大小写不敏感）：只支持单个 * 通配后缀/前缀。</summary>
        public static bool Wildcard(string name, string pattern)
        {
            if (string.IsNullOrEmpty(pattern)) return false;
            // A lone "*" matches every name.
            if (pattern == "*") return true;
            int star = pattern.IndexOf('*');
            if (star < 0) return string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);
            // Splits at the first star. Example: "log*.txt" gives pre "log" and suf ".txt", and
            // "log1.txt" (length 8 ≥ 7) matches.
            string pre = pattern.Substring(0, star), suf = pattern.Substring(star + 1);
            // The length check stops prefix and suffix from overlapping; "ab" against "ab*b" fails
            // because 2 < 3.
            return name.Length >= pre.Length + suf.Length
                && name.StartsWith(pre, StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(suf, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>读 PE 的 .rsrc 节原始字节并算 SHA-256（清单资源哈希用）；失败返回 null。</summary>
        public static string TryRsrcSha256(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var br = new BinaryReader(fs);
                // Anything shorter than 64 bytes cannot hold the DOS header, which includes the
                // field read at 0x3C.
                if (fs.Length < 64) return null;
                fs.Position = 0; if (br.ReadByte() != (byte)'M' || br.ReadByte() != (byte)'Z') return null;
                // Offset 0x3C of the DOS header holds the file offset of the PE header.
                fs.Position = 0x3C; int peOff = br.ReadInt32();
                // The header must leave room for the 4-byte signature and the 20-byte COFF header
                // inside the file.
                if (peOff <= 0 || peOff + 24 > fs.Length) return null;
                // The four-byte PE signature must match exactly.
                fs.Position = peOff; if (br.ReadUInt32() != 0x00004550U) return null;
                // Skips the machine field and reads the section count from the COFF header.
                fs.Position = peOff + 4; br.ReadUInt16(); int sections = br.ReadUInt16();
                fs.Position = peOff + 4 + 16;
                // Offset 16 into the COFF header holds the optional header's size, which places
                // the section table.
                int optHdrSize = br.ReadUInt16();
                // A section count of zero or above 96 is rejected.
                if (sections <= 0 || sections > 96) return null;
                // The section table follows the 4-byte signature, the 20-byte COFF header and the
                // optional header.
                long shTable = peOff + 24 + optHdrSize;
                for (int i = 0; i < sections; i++)
                {
                    // Each section header is 40 bytes and starts with an 8-byte name padded with
                    // NULs.
                    fs.Position = shTable + i * 40;
                    byte[] nameB = br.ReadBytes(8); string name = Encoding.ASCII.GetString(nameB).TrimEnd('\0');
                    // Offsets 16 and 20 of a section header hold the raw data size and the file
                    // pointer to that data.
                    fs.Position = shTable + i * 40 + 16;
                    int rawSize = br.ReadInt32(); int rawPtr = br.ReadInt32();
                    // The first section named .rsrc is hashed; if no section has that name, the
                    // result is null.
                    if (name != ".rsrc") continue;
                    // Section data must lie entirely inside the file.
                    if (rawSize <= 0 || rawPtr <= 0 || (long)rawPtr + rawSize > fs.Length) return null;
                    fs.Position = rawPtr; byte[] data = br.ReadBytes(rawSize);
                    // A short read returns null instead of hashing a partial section.
                    if (data.Length != rawSize) return null;
                    using var sha = SHA256.Create();
                    return Convert.ToHexString(sha.ComputeHash(data)).ToLowerInvariant();
                }
                return null;
            }
            catch { return null; }
        }
    }
}
