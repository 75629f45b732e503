/*
 * Remembers the last pointer target that connected successfully as a JSON file, with a cached copy
 * guarded by Gate. Load returns null when no valid target is stored, which the auto-connect
 * service treats as nothing to reconnect to. Save rejects invalid targets and writes through a
 * temporary file, and OverrideDirForTest redirects the file location.
 */
using System.IO;
using System.Text.Json;

namespace KeyMouseMapper.Services;

public static class PointerTargetStore
{
    private static readonly object Gate = new();
    private static Target? _cache;
    internal static string? OverrideDirForTest;

    public sealed class Target
    {
        public string? Host { get; set; }

        public int Port { get; set; }
        public int RateHz { get; set; }
        public string? DeviceId { get; set; }

        public DateTime SavedUtc { get; set; } = DateTime.UtcNow;
    }

    private static string FilePath
        => Path.Combine(OverrideDirForTest ?? TutorialProgress.BaseDir, "pointer_last_target.json");

    public static Target? Load()
    {
        lock (Gate)
        {
            // Unlike PointerSettings, a missing or invalid file is not cached, so each call reads
            // the file again until a valid target is saved.
            if (_cache != null)
            {
                return _cache;
            }

            try
            {
                if (File.Exists(FilePath))
                {
                    var d = JsonSerializer.Deserialize<Target>(File.ReadAllText(FilePath));
                    if (d != null && Valid(d))
                    {
                        _cache = d;
                        return _cache;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }

    public static void Save(Target t)
    {
        if (t == null || !Valid(t))
        {
            return;
        }

        lock (Gate)
        {
            t.SavedUtc = DateTime.UtcNow;
            _cache = t;
            try
            {
                // The directory is created first because an override directory may not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var path = FilePath;
                var tmp = path + ".tmp";
                File.WriteAllText(
                    tmp,
                    JsonSerializer.Serialize(t, new JsonSerializerOptions { WriteIndented = true }));
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(tmp, path);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Clears both the cache and the file, so the next Load returns null.
    /// </summary>
    internal static void ResetForTest()
    {
        lock (Gate)
        {
            _cache = null;
            try
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Host must be non-blank, port must be 1 to 65535 and rate 0 to 1000; a rate of 0 passes here,
    /// although PointerSettings replaces it with its default.
    /// </summary>
    private static bool Valid(Target? t)
    {
        if (t == null || string.IsNullOrWhiteSpace(t.Host))
        {
            return false;
        }

        if (t.Port is < 1 or > 65535)
        {
            return false;
        }

        if (t.RateHz is < 0 or > 1000)
        {
            return false;
        }

        return true;
    }
}
