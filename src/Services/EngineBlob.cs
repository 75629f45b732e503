/*
 * Manages temporary on-disk copies of an engine image. Each copy goes into a fixed folder under
 * the system temp directory, with the writing process's id in its file name, and is tracked in a
 * locked list. A copy is deleted right after loading, at exit, or by a later process once the
 * writer has exited. TryDecrypt only reports why no image can be produced and keeps that reason in
 * LastError.
 */
using System.IO;

namespace KeyMouseMapper.Services;

/// <summary>
/// 加密引擎映像 wm_engine.blob 的处理。本构建不带解码 .blob 的实现：<see cref="TryDecrypt"/> 一律失败并写明原因，
/// 有明文 wm_engine.dll 时照常装载。临时映像写在系统临时目录（包目录之外），用完删除。
/// </summary>
public static class EngineBlob
{
    private const string TempPrefix = "wm_engine_";
    private static readonly object Gate = new();
    /// <summary>
    /// Paths this process wrote and has not yet managed to delete; guarded by Gate.
    /// </summary>
    private static readonly List<string> _written = new();

    public static string LastError { get; private set; } = "";

    private static string TempDir => Path.Combine(Path.GetTempPath(), "可玩映射_engine");

    public static bool TryDecrypt(string blobPath, out byte[] plain, out string err)
    {
        plain = Array.Empty<byte>();
        err = File.Exists(blobPath)
            ? "本构建不包含 wm_engine.blob 的解码实现，请使用明文 wm_engine.dll"
            : "wm_engine.blob 不存在：" + blobPath;
        LastError = err;
        return false;
    }

    /// <summary>把映像写进临时目录，返回完整路径（文件名带进程号，供 <see cref="CleanStale"/> 识别）。</summary>
    public static string WriteTempDll(byte[] plain)
    {
        Directory.CreateDirectory(TempDir);
        // Example name: wm_engine_1234_<32 hex digits>.dll. The process id comes first so that
        // CleanStale can parse it back.
        string path = Path.Combine(TempDir, TempPrefix + Environment.ProcessId + "_" + Guid.NewGuid().ToString("N") + ".dll");
        File.WriteAllBytes(path, plain);
        lock (Gate) _written.Add(path);
        return path;
    }

    /// <summary>映像已装载后删掉磁盘副本；系统仍占用（Windows）时留到 <see cref="CleanupAll"/>。</summary>
    public static void TryDeleteLoaded(string path)
    {
        try
        {
            File.Delete(path);
            // A path leaves tracking only after Delete succeeds; a locked file throws and stays
            // listed for CleanupAll.
            lock (Gate) _written.Remove(path);
        }
        catch { }
    }

    /// <summary>清掉已退出进程留下的临时映像。</summary>
    public static void CleanStale()
    {
        if (!Directory.Exists(TempDir)) return;
        foreach (var f in Directory.GetFiles(TempDir, TempPrefix + "*.dll"))
        {
            // For wm_engine_1234_ab….dll the remainder is "1234_ab…" and parts[0] is "1234". Names
            // that do not parse as a number are skipped.
            var parts = Path.GetFileNameWithoutExtension(f).Substring(TempPrefix.Length).Split('_');
            if (int.TryParse(parts[0], out int pid) && pid != Environment.ProcessId && !ProcessAlive(pid))
                try { File.Delete(f); } catch { }
        }
    }

    /// <summary>退出时删除本进程写过的临时映像。</summary>
    public static void CleanupAll()
    {
        lock (Gate)
        {
            // Iterates a snapshot because entries are removed inside the loop.
            foreach (var f in _written.ToArray())
                try { File.Delete(f); _written.Remove(f); } catch { }
        }
    }

    private static bool ProcessAlive(int pid)
    {
        // GetProcessById throws for a pid that is not running, which counts as not alive; so does
        // any other failure.
        try { using var p = System.Diagnostics.Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }
}
