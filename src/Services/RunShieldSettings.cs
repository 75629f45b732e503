/*
 * Loads and saves the run-shield settings (an enabled flag and hint visibility) as JSON in
 * run_shield.json under the tutorial base directory, caching one Data instance for the process.
 * Load returns the cache when present; otherwise it reads the file and falls back to defaults when
 * the file is missing, unreadable or null. Save replaces the cache and writes through a temporary
 * file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace KeyMouseMapper.Services
{
    /// <summary>
    /// 运行时保险（Wm_RunShield*）的本地设置。
    /// 管理“是否启用”和“是否展示左下角小状态”这两个字段。
    ///
    /// R57-P2.9 约束：
    /// - enabled 默认 true（关键防线不被误关）。
    /// - show_hint 默认 true（教育 / 引导）。只是 UI 不展示，运行态保险仍在。
    /// </summary>
    public static class RunShieldSettings
    {
        /// <summary>版本号：Save 总是写 current = 1。</summary>
        private const int CurrentVersion = 1;

        private static readonly object Gate = new object();
        /// <summary>
        /// The shared instance returned by Load; every caller gets the same object, and Save
        /// replaces it.
        /// </summary>
        private static Data _cache;

        private static string FilePath
            => Path.Combine(TutorialProgress.BaseDir, "run_shield.json");

        public static Data Load()
        {
            lock (Gate)
            {
                if (_cache != null) return _cache;
                try
                {
                    if (File.Exists(FilePath))
                    {
                        var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath));
                        if (d != null)
                        {
                            // A file with a version below 1 is stamped and written back before
                            // caching; this Save re-enters Gate, which the lock allows on the same
                            // thread.
                            if (d.Version < 1) { d.Version = CurrentVersion; Save(d); }
                            _cache = d;
                            return _cache;
                        }
                    }
                }
                catch { }
                // A missing file, a parse failure or a null result all give defaults with both
                // flags true; these are cached but not written to disk.
                _cache = new Data();
                return _cache;
            }
        }

        public static void Save(Data d)
        {
            if (d == null) return;
            lock (Gate)
            {
                // Version and timestamp are stamped on the caller's object, and the cache is
                // replaced even if the write below fails.
                d.UpdatedUtc = DateTime.UtcNow;
                d.Version    = CurrentVersion;
                _cache       = d;
                try
                {
                    // A .tmp file is written first, then the old file is deleted and the new one
                    // moved into place; errors are swallowed.
                    var tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
                    if (File.Exists(FilePath)) File.Delete(FilePath);
                    File.Move(tmp, FilePath);
                }
                catch { }
            }
        }

        public sealed class Data
        {
            public int      Version                { get; set; }
            public bool     ShowHint               { get; set; } = true;
            public bool     Enabled                { get; set; } = true;
            public DateTime UpdatedUtc             { get; set; } = DateTime.UtcNow;
        }
    }
}
