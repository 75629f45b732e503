/*
 * Lazily gathers a build id and an engine hash from EngineApiLease, plus a SHA-256 of the UI
 * assembly file, under a lock. Every getter calls Ensure, which fills all three values on first
 * use. Invalidate clears the loaded flag so that the next getter read recomputes them. Failures
 * leave empty strings instead of throwing. Complete is true only when the build id is non-empty
 * and both hashes have 64 characters, the length of a hex SHA-256.
 */
using System.IO;
using System.Security.Cryptography;
using KeyMouseMapper.Interop;

namespace KeyMouseMapper.Services;

/// <summary>
/// 运行态身份：build_id、引擎与界面代码指纹。
/// 引擎侧身份经 EngineApiLease.Wm_Lease_Identity 读取（key=value&amp;… 文本）；失败则保持空串（可诊断）。
/// </summary>
public static class UiIdentity
{
    static readonly object Gate = new();
    /// <summary>
    /// These stay null until Ensure has run; the getters never return them before that point.
    /// </summary>
    static string _buildId, _engineSha, _uiSha;
    static bool _loaded;

    /// <summary>
    /// 界面程序集最近一次计算指纹所用文件的文件名。
    ///   ReadUiSha 取 Location 优先、ProcessPath 兜底——现实中两者通常一致，仅在某些发布方式下
    ///   （Location 为空或文件不存在）会走兜底路径。诊断用：说明 UiSha256 校验的究竟是哪个文件。
    ///   尚未读取时为空串，不做预取。
    /// </summary>
    public static string UiSource { get; private set; } = "";
    public static string BuildId { get { Ensure(); return _buildId; } }
    public static string EngineSha256 { get { Ensure(); return _engineSha; } }
    public static string UiSha256 { get { Ensure(); return _uiSha; } }
    public static bool Complete => !string.IsNullOrEmpty(BuildId) && EngineSha256.Length == 64 && UiSha256.Length == 64;

    /// <summary>测试：强制下次读取重算（模拟刷新）。</summary>
    public static void Invalidate() { lock (Gate) _loaded = false; }

    static void Ensure()
    {
        if (_loaded) return;
        // The flag is checked again inside the lock and is set only after both reads, so
        // concurrent first callers run the reads once.
        lock (Gate) { if (_loaded) return; ReadEngineIdentity(); ReadUiSha(); _loaded = true; }
    }

    static void ReadEngineIdentity()
    {
        _buildId = ""; _engineSha = "";
        try
        {
            // A fixed 256-byte buffer is passed together with its length.
            var buf = new byte[256];
            int rc = EngineApiLease.Wm_Lease_Identity(buf, buf.Length);
            // A nonzero return code leaves both values as empty strings.
            if (rc != 0) return;   // 非 0 即失败：保持 '' 诊断
            string s = EngineApiLease.Utf8Z(buf);
            foreach (var kv in s.Split('&'))
            {
                int eq = kv.IndexOf('=');
                // Pairs without '=' or with an empty key are skipped. For example,
                // "build_id=abc&engine_sha256=AB12" gives a build id of "abc" and a hash of
                // "ab12".
                if (eq <= 0) continue;
                string k = kv[..eq], v = kv[(eq + 1)..];
                if (k == "build_id") _buildId = v;
                else if (k == "engine_sha256") _engineSha = v.ToLowerInvariant();
            }
        }
        catch { /* 保持 '' */ }
    }

    static void ReadUiSha()
    {
        _uiSha = ""; UiSource = "";
        try
        {
            string? path = typeof(UiIdentity).Assembly.Location;
            // The process executable is used when Location is empty or points to a file that does
            // not exist.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            // These sharing flags let the file be hashed while other handles have it open for
            // writing or deletion.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sha = SHA256.Create();
            // Convert.ToHexString returns uppercase, so the result is lowercased to match the
            // casing of the engine hash.
            _uiSha = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
            UiSource = Path.GetFileName(path);   // 写明身份来源文件
        }
        catch { _uiSha = ""; UiSource = ""; }
    }
}
