/*
 * Keeps tutorial progress in a JSON file under the application data folder, loaded once into a
 * shared cached Data object. Load and Save run under one lock, and the helpers load the cached
 * object, change it and call Save only when a value actually changes. Save recomputes Finished
 * from the Completed list against the fifteen MainFlow steps, stamps UpdatedUtc, and writes
 * through a temporary file that is swapped into place. Read and write failures are swallowed: an
 * unreadable file yields fresh defaults, and a failed write still leaves the cache updated.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace KeyMouseMapper.Services;

/// <summary>
/// 引导进度持久化：%AppData%\可玩映射\tutorial_progress.json。
/// Completed/Dismissed/Finished 是独立状态轴；正式完成只由 IsMainFlowComplete 计算。
/// </summary>
public static class TutorialProgress
{
    public sealed class Data
    {
        public List<string> Completed { get; set; } = new();
        public bool Dismissed { get; set; }
        public bool Finished { get; set; }   // = 主流程 15 步全完成
        public string LastStep { get; set; } = "";
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
        public string Mode { get; set; } = "";   // "" = 未选 / "basic" / "advanced"
        /// <summary>
        /// An empty step id, or a null Completed list, always gives false.
        /// </summary>
        public bool Has(string stepId) => !string.IsNullOrEmpty(stepId) && Completed != null && Completed.Contains(stepId);
    }

    public static string BaseDir
    {
        get
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "可玩映射");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
    static string FilePath => Path.Combine(BaseDir, "tutorial_progress.json");

    // 主流程 15 步；全部完成 ⇔ Finished。
    public static readonly string[] MainFlow =
    {
        "flash", "connect_test", "tablet", "rotation", "scheme",
        "mode", "keys", "capture", "dynrecoil", "macro",
        "run", "save", "fine", "faq", "help"
    };

    static readonly object Gate = new();
    static Data? _cache;

    public static Data Load()
    {
        lock (Gate)
        {
            // Once cached, the file is not read again, so later changes to it are not seen by
            // Load.
            if (_cache != null) return _cache;
            try
            {
                if (File.Exists(FilePath))
                {
                    var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath));
                    // A JSON file without a Completed value gets an empty list, so later Contains
                    // and Add calls work.
                    if (d != null) { d.Completed ??= new List<string>(); _cache = d; return _cache; }
                }
            }
            catch { }
            // A missing file, an unreadable file or a null deserialisation all cache defaults; the
            // old file stays until the next Save overwrites it.
            _cache = new Data();
            return _cache;
        }
    }

    public static void Save(Data data)
    {
        if (data == null) return;
        lock (Gate)
        {
            data.UpdatedUtc = DateTime.UtcNow;
            // Any Finished value set by a caller is overwritten by this calculation.
            data.Finished = IsMainFlowComplete(data);
            // The cache is updated before the write, so Load reflects the new data even if writing
            // fails.
            _cache = data;
            try
            {
                string path = FilePath;
                string tmp = path + ".tmp";
                string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(tmp, json);
                // File.Replace needs an existing destination, so the first write uses Move
                // instead.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch { }
        }
    }

    /// <summary>入门模式："basic" / "advanced" / ""（未选）。</summary>
    public static string Mode { get => Load().Mode ?? ""; set { var d = Load(); var v = (value == "basic" || value == "advanced") ? value : ""; if (d.Mode != v) { d.Mode = v; Save(d); } } }

    /// <summary>主流程 15 步是否全部完成（独立于 LastStep/Dismissed，避免"最后一步停留但没显式标记"被误判已完成）</summary>
    static bool IsMainFlowComplete(Data? d)
    {
        if (d?.Completed == null) return false;
        // The order of Completed does not matter and extra ids are ignored; with 14 of the 15
        // steps present, the result is false.
        foreach (var s in MainFlow) if (!d.Completed.Contains(s)) return false;
        return true;
    }

    // ---- 外部使用 ----
    public static bool IsCompleted(string stepId)
    {
        var d = Load();
        return d.Has(stepId);
    }
    /// <summary>
    /// Only MainFlow ids are counted, so ids outside the main flow do not raise the count.
    /// </summary>
    public static int CompletedCount { get { int n = 0; foreach (var s in MainFlow) if (Load().Has(s)) n++; return n; } }
    public static void MarkCompleted(string stepId)
    {
        if (string.IsNullOrEmpty(stepId)) return;
        var d = Load();
        d.Completed ??= new List<string>();
        // An id that is already recorded causes no duplicate entry and no write.
        if (!d.Completed.Contains(stepId)) { d.Completed.Add(stepId); Save(d); }
    }
    public static void SetLastStep(string stepId) { var d = Load(); if (d.LastStep != stepId) { d.LastStep = stepId ?? ""; Save(d); } }
    public static void SetDismissed(bool dismissed) { var d = Load(); if (d.Dismissed != dismissed) { d.Dismissed = dismissed; Save(d); } }
    /// <summary>
    /// A fresh Data object replaces the cache, which also clears Mode, Dismissed and LastStep.
    /// </summary>
    public static void Reset() { var d = new Data(); Save(d); }
}
