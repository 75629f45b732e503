/*
 * Stores each scheme as one file under the per-user application data folder, named after the
 * scheme with invalid file-name characters replaced by underscores. Every public entry point takes
 * the single FileGate lock, so saves, loads, listing and deletes never interleave within the
 * process. Save serialises the scheme to JSON and encrypts it through ArchiveCrypto before
 * touching disk. It then copies any existing file to a timestamped backup and writes a temporary
 * file that is swapped into place, logging each stage through EngineService.UiEvent. Load accepts
 * either a wrapped encrypted file or a legacy plain file, and re-saves a plain file so that it is
 * stored encrypted from then on.
 */
using System.IO;
using KeyMouseMapper.Interop;
using KeyMouseMapper.Models;

namespace KeyMouseMapper.Services;

/// <summary>
/// 方案本地存储：%AppData%\可玩映射\schemes\&lt;名称&gt;.json
/// 存盘阶段加密（DPAPI 绑定当前 Windows 用户）；明文文件视为泄露，勿手动传播。
/// </summary>
public static class SchemeStore
{
    /// <summary>
    /// The static lock shared by ListSchemes, Save, Load, Exists and Delete; the private helpers
    /// assume it is already held.
    /// </summary>
    private static readonly object FileGate = new();
    /// <summary>
    /// Applies per scheme file; if a scheme has 12 .bak_ files, PruneBackups deletes the 2 whose
    /// names sort lowest.
    /// </summary>
    public const int BackupKeep = 10;             // 最多保留 10 份 .bak_*
    public static string BaseDir
    {
        get
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "可玩映射", "schemes");
            // The directory is created on every read of BaseDir, so callers never have to check
            // that it exists.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
    static string PathOf(string name)
    {
        // For example, "a:b" becomes "a_b.json"; the same mapping is used by Save, Load, Exists
        // and Delete, so all of them address the same file.
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return Path.Combine(BaseDir, name + ".json");
    }
    /// <summary>静态枚举方案文件名。</summary>
    public static List<string> ListSchemes()
    {
        lock (FileGate)
        {
            var list = new List<string>();
            foreach (var f in Directory.GetFiles(BaseDir, "*.json"))
                list.Add(Path.GetFileNameWithoutExtension(f));
            // Sorting is ordinal and case-insensitive, so the order does not depend on how the
            // file system enumerates the directory.
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }
    }
    /// <summary>
    /// A null scheme returns false before the lock is taken or the disk is touched.
    /// </summary>
    public static bool Save(SchemeModel scheme) { if (scheme == null) return false; lock (FileGate) return SaveCore(scheme); }
    // 先备份现有文件，再经临时文件原子换位；各阶段结果写入事件日志。
    static bool SaveCore(SchemeModel scheme)
    {
        var swDyn = System.Diagnostics.Stopwatch.StartNew();
        string path = PathOf(scheme.Name);
        string? bakUsed = null;
        // D1 排查：保存前快照动态压枪配置摘要 + 物理→JSON 输出范围摘要——定位"换方案/换材料/换射速丢失"的编码或摘录阶段。
        EngineService.UiEvent("DynSave BEGIN 方案=" + scheme.Name + " 文件=" + path + " "
            + scheme.DynStateDigest() + DynShotsDigest(scheme) + DynKeysDigest(scheme));
        // 先在内存准备加密（只有失败能阻止写盘；原方案未变，备份依赖于在此之后）
        byte[]? encrypted = ArchiveCrypto.Protect(System.Text.Encoding.UTF8.GetBytes(scheme.ToJson()));
        // Returning here happens before any backup or write, so the existing file and its backups
        // stay as they were.
        if (encrypted == null)
        {
            EngineService.UiEvent("DynSave FAIL 方案=" + scheme.Name + " 阶段=加密 原因=" + (ArchiveCrypto.LastError ?? "无会话"));
            return false;
        }
        try
        {
            if (File.Exists(path))
            {
                // The suffix is local time to the second, so two saves within the same second
                // overwrite the same backup, because overwrite is true.
                bakUsed = path + ".bak_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                File.Copy(path, bakUsed, overwrite: true);
                // 备份去掉只读等属性，确保可清理
                try { File.SetAttributes(bakUsed, FileAttributes.Normal); } catch { }
                // Pruning runs after the new copy exists, so that copy counts toward the
                // BackupKeep limit.
                PruneBackups(path);
            }
        }
        catch (Exception exBak)
        {
            EngineService.UiEvent("DynSave BACKUP_FAIL 方案=" + scheme.Name + " 备份=" + (bakUsed ?? "?") + " 异常=" + exBak.Message);
            // A backup failure is logged but does not stop the save; because bakUsed is cleared,
            // the OK line then shows the same label as a first save.
            bakUsed = null;
        }
        // 原子换位：写临时封装文件 → File.Replace（失败回落 Move(overwrite:true)）
        try
        {
            // The temporary file sits next to the target, so the swap is a rename within one
            // directory.
            string tmp = path + ".tmp";
            // Wrap adds the container framing that ArchiveCrypto.Unwrap later recognises in
            // LoadCore.
            File.WriteAllBytes(tmp, ArchiveCrypto.Wrap(encrypted));
            try
            {
                // File.Replace requires the destination to exist, so Move is used for a first
                // save.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (IOException)
            {
                // Replace 在非 NTFS/共享锁下可能失败：覆盖式移动；移动失败时原文件不动
                File.Move(tmp, path, overwrite: true);
            }
            // The logged byte count is read from the final path after the swap.
            EngineService.UiEvent("DynSave OK 方案=" + scheme.Name + " 字节=" + new FileInfo(path).Length + " 备份=" + (bakUsed ?? "(首存)")
                + " 耗时=" + swDyn.ElapsedMilliseconds + "ms " + scheme.DynStateDigest() + DynKeysDigest(scheme));
            return true;
        }
        catch (Exception ex)
        {
            // 清理临时文件；原文件未动，方案仍可用
            try { if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp"); } catch { }
            // The log records whether the target file still exists after the failure.
            EngineService.UiEvent("DynSave FAIL 方案=" + scheme.Name + " 阶段=写盘 异常=" + ex.Message + " 原文件完整=" + (File.Exists(path)).ToString());
            return false;
        }
    }
    // 保留最新 BackupKeep 份
    static void PruneBackups(string path)
    {
        try
        {
            string dir = Path.GetDirectoryName(path)!;
            string pattern = Path.GetFileName(path) + ".bak_*";
            // The backup suffix is yyyyMMdd_HHmmss, so descending name order is newest first, and
            // Skip leaves only the older files to delete.
            var files = Directory.GetFiles(dir, pattern).OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase).Skip(BackupKeep);
            // A failed delete is ignored and the loop moves on; the outer catch also means pruning
            // can never fail a save.
            foreach (var f in files) { try { File.Delete(f); } catch { } }
        }
        catch { }
    }
    /// <summary>
    /// D1 排查用：活动动态压枪配置的力度时间轴摘要（帧数、首帧与末帧的时间/力度）。
    /// </summary>
    static string DynKeysDigest(SchemeModel scheme)
    {
        try
        {
            var dyn = scheme?.ActiveDynConfig;
            if (dyn == null) return " 时间轴=(未启用)";
            var keys = dyn.IntensityKeys;
            // A dynamic config with no intensity keys is reported as a single intensity, not as
            // missing.
            if (keys == null || keys.Count == 0) return " 时间轴=(单力度)";
            var first = keys.First();
            var last = keys.Last();
            return $" 时间轴帧数={keys.Count} 首帧={first.TimeMs}ms/{first.Value:0.0#}" +
                   $" 末帧={last.TimeMs}ms/{last.Value:0.0#}";
        }
        catch { return ""; }
    }
    /// <summary>
    /// D1 排查用：压枪映射摘要——首/末发物理增量（dx/dy）+ 单点切压枪组件 #索引:目标名称。
    /// 文本布局为 `首发dx/dy=(..,..) 末发dx/dy=(..,..) [单点切压枪[#1:A,#3:不压枪]]`；
    /// 没有任何单点切组件挂压枪时无方括号段。
    /// </summary>
    internal static string DynShotsDigest(SchemeModel scheme)
    {
        try
        {
            var d = scheme?.ActiveDynConfig;
            if (d == null || d.Shots == null || d.Shots.Count == 0) return " 压枪=" + (scheme == null ? "(无方案)" : "(未启用)");
            // Only the first and last shot deltas are reported, formatted to four decimals.
            var f = d.Shots.First(); var l = d.Shots.Last();
            // [单点切压枪[…]] 段：#索引:目标名称，或 不压枪 / 目标已失效。
            var tokens = scheme.Components?.Where(c => c != null && c.Type == ComponentType.SwitchPattern && !string.IsNullOrEmpty(c.DynTargetId))
                .Select(c => { string t = c.DynTargetId!; string nm = t == "#none" ? "不压枪" : (scheme.DynRecoils?.FirstOrDefault(x => x != null && x.Id == t)?.Name ?? "目标已失效"); return $"#{c.Index}:{nm}"; }).ToList();
            // Tokens come only from SwitchPattern components that have a target id; "#none" is
            // shown as no recoil, and an id with no matching DynRecoils entry is shown as an
            // invalid target.
            string switches = tokens != null && tokens.Count > 0 ? " 单点切压枪[" + string.Join(",", tokens) + "]" : "";
            return $" 首发dx/dy=({f.Dx:0.0000},{f.Dy:0.0000}) 末发dx/dy=({l.Dx:0.0000},{l.Dy:0.0000})" + switches;
        }
        catch { return ""; }
    }
    public static SchemeModel? Load(string name) { lock (FileGate) return LoadCore(name); }
    static SchemeModel? LoadCore(string name)
    {
        string path = PathOf(name);
        // A missing file and a failed decrypt both return null, so callers cannot tell them apart.
        if (!File.Exists(path)) return null;
        byte[] all = File.ReadAllBytes(path);
        string json; bool needsMigrate;
        // A non-null result from Unwrap marks the encrypted container format; any other content is
        // taken as legacy plain JSON.
        if (ArchiveCrypto.Unwrap(all) is { } wrapped)
        {
            // 加密封装文件：直解
            byte[]? plain = ArchiveCrypto.Unprotect(wrapped);   // 失败返回 null
            if (plain == null) return null;
            json = System.Text.Encoding.UTF8.GetString(plain);
            needsMigrate = false;
        }
        else
        {
            // 兼容：旧版明文方案；加密后再保存
            if (!ArchiveCrypto.HasLiveSession()) return null;   // 无会话则不返回明文旧档（防绕过加密层）
            json = System.Text.Encoding.UTF8.GetString(all);
            needsMigrate = true;
        }
        var m = SchemeModel.FromJson(json);
        // The name passed in replaces the one stored in the JSON, so a file loads under the name
        // it was requested by.
        m.Name = name;
        // Save takes FileGate again while LoadCore already holds it; C# lock is re-entrant on the
        // same thread, so this does not deadlock. A failed migration still returns the loaded
        // model.
        if (needsMigrate) { try { Save(m); } catch { } }
        return m;
    }
    public static bool Exists(string name) { lock (FileGate) return File.Exists(PathOf(name)); }
    /// <summary>
    /// Only the main .json file is removed; its .bak_ files are left in place.
    /// </summary>
    public static void Delete(string name) { lock (FileGate) { string path = PathOf(name); if (File.Exists(path)) File.Delete(path); } }
}
