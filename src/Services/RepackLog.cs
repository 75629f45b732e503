using System.IO;

namespace KeyMouseMapper.Services;

/// <summary>重打包检测日志：%AppData%\可玩映射\logs\repack.log（诊断包会收集）。</summary>
public static class RepackLog
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
    private static readonly object Gate = new();
    private static readonly Dictionary<string, DateTime> _lastByKey = new();

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "可玩映射", "logs", "repack.log");

    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + Environment.NewLine);
            }
        }
        catch { }
    }

    /// <summary>同一 key 每个间隔内只写一次。</summary>
    public static void RateLimited(string key, string line)
    {
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            if (_lastByKey.TryGetValue(key ?? "", out var last) && now - last < Interval) return;
            _lastByKey[key ?? ""] = now;
        }
        Write(line);
    }
}
