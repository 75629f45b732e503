/*
 * Loads the native engine into the process and installs a DllImport resolver on the assembly
 * holding EngineApi, so its P/Invoke calls bind to that engine. TryLoad and Resolve walk the same
 * candidate directories, checked in the same order. If any directory holds the blob, the blob path
 * is the only one tried: it is decrypted, written to a temporary DLL, loaded, and the temporary
 * file is then handed to EngineBlob.TryDeleteLoaded. Only when no blob exists are plain DLLs
 * tried, and TryLoad also falls back to a search by bare name. ResolvedPath and LoadMode are
 * static state shared by both paths, so after an encrypted load Resolve reopens ResolvedPath
 * instead of decrypting again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using KeyMouseMapper.Models;
using KeyMouseMapper.Services;

namespace KeyMouseMapper.Interop;

/// <summary>
/// [DllImport] 解析：在 .blob 解密后的临时映像 / 磁盘 DLL / 系统搜索
/// 三路里把引擎装进进程。<see cref="EngineApi"/> 的 P/Invoke 都经本类解析。
/// </summary>
public static class NativeEngineLoader
{
    /// <summary>诊断：实际装载的路径。</summary>
    public static string ResolvedPath { get; private set; }

    /// <summary>"" / "encrypted" / "plain"，详见 <see cref="TryLoad"/> 各分支。</summary>
    public static string LoadMode { get; private set; } = "";

    /// <summary><see cref="TryLoad"/> 的探针汇总。</summary>
    public static string LastProbe { get; private set; } = "";
    private const string DllFileName = "wm_engine.dll";
    private const string BlobFileName = "wm_engine.blob";

    /// <summary>
    /// Set once EnsureResolverRegistered has run, even if registration threw, so registration is
    /// never retried.
    /// </summary>
    private static bool s_resolverRegistered;
    private static readonly object s_lock = new();

    /// <summary>诊断：.blob 解密并装载的耗时(ms)。</summary>
    public static long BlobLoadMs { get; private set; }

    /// <summary>诊断：.blob 解密或装载失败。</summary>
    public static bool BlobFailed { get; private set; }

    /// <summary>
    /// 注册 P/Invoke 解析钩子（只做一次）。
    /// </summary>
    public static void EnsureResolverRegistered()
    {
        // Lock-free fast path; the second check inside the lock stops two threads from both
        // reaching SetDllImportResolver.
        if (s_resolverRegistered) return;

        lock (s_lock)
        {
            if (s_resolverRegistered) return;

            try
            {
                // SetDllImportResolver throws if the assembly already has a resolver, which the
                // catch absorbs.
                NativeLibrary.SetDllImportResolver(typeof(EngineApi).Assembly, Resolve);
            }
            catch
            {
                // 已注册过 → 吞掉。
            }

            s_resolverRegistered = true;
        }
    }

    /// <summary>
    /// 优先 <c>wm_engine.blob</c>；各候选目录都没有 .blob 时再装 <c>wm_engine.dll</c>，
    /// 最后按库名交给系统搜索。每次尝试都把探针记进 <see cref="LastProbe"/>。
    /// </summary>
    public static bool TryLoad(out nint handle)
    {
        // Registering first means later EngineApi calls resolve through Resolve, which sees the
        // ResolvedPath and LoadMode set here.
        EnsureResolverRegistered();
        var probe = new StringBuilder();
        // The first directory that holds a blob decides the outcome. Every directory checked
        // before it is recorded in the probe, e.g. "blob@<dir>=False; ".
        foreach (var dir in CandidateDirs())
        {
            if (string.IsNullOrEmpty(dir)) continue;

            string file;
            try { file = Path.Combine(dir, BlobFileName); }
            catch { continue; }

            bool hasBlob = false;
            try { hasBlob = File.Exists(file); } catch { }
            probe.Append("blob@").Append(dir).Append('=').Append(hasBlob).Append("; ");
            if (hasBlob)
            {
                // A blob that fails to decrypt or load makes TryLoad return false without trying
                // any DLL or the system search.
                LastProbe = probe.ToString();
                // 有 .blob 时只走 .blob，不回退 .dll。
                return TryLoadFromBlob(file, out handle);
            }
        }

        // 无 .blob → 找 .dll。
        foreach (var dir in CandidateDirs())
        {
            if (string.IsNullOrEmpty(dir)) continue;

            string file;
            try { file = Path.Combine(dir, DllFileName); }
            catch { continue; }

            bool exists = false;
            try { exists = File.Exists(file); } catch { }
            if (exists)
            {
                probe.Append("dll@").Append(dir).Append("=True; ");
                // A DLL that exists but fails to load adds "loadfail; ", and the loop moves on to
                // the next directory.
                if (NativeLibrary.TryLoad(file, out handle))
                {
                    ResolvedPath = file;
                    LoadMode = "plain";
                    LastProbe = probe.ToString();
                    return true;
                }
                probe.Append("loadfail; ");
            }
        }

        // 最后按库名交给系统搜索。
        if (NativeLibrary.TryLoad("wm_engine", out handle))
        {
            ResolvedPath = "wm_engine";
            LoadMode = "plain";
            LastProbe = probe.ToString();
            return true;
        }

        LastProbe = probe.ToString();
        handle = IntPtr.Zero;
        return false;
    }

    private static bool TryLoadFromBlob(string blobPath, out nint handle)
    {
        handle = IntPtr.Zero;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The decryption error detail is discarded; callers only see BlobFailed.
        if (!EngineBlob.TryDecrypt(blobPath, out var plain, out _))
        {
            BlobFailed = true;
            return false;
        }

        string? temp = null;
        try
        {
            // If WriteTempDll throws, temp stays null and the catch attempts no deletion.
            temp = EngineBlob.WriteTempDll(plain);
            if (!NativeLibrary.TryLoad(temp, out handle))
            {
                BlobFailed = true;
                // The plain image is not left on disk when it does not load.
                EngineBlob.TryDeleteLoaded(temp);
                return false;
            }

            // ResolvedPath keeps the temporary path even after deletion is attempted, and Resolve
            // later passes that same path to NativeLibrary.TryLoad.
            ResolvedPath = temp;
            LoadMode = "encrypted";
            // The timing covers decryption, the temporary write and the load, and is recorded only
            // on success.
            BlobLoadMs = sw.ElapsedMilliseconds;
            // 映像已装载，删除磁盘临时副本。
            EngineBlob.TryDeleteLoaded(temp);
            return true;
        }
        catch
        {
            BlobFailed = true;
            if (temp != null) EngineBlob.TryDeleteLoaded(temp);
            return false;
        }
    }

    /// <summary>
    /// Returning IntPtr.Zero tells the runtime to fall back to its default probing for that import.
    /// </summary>
    private static nint Resolve(string libraryName, Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        if (!IsEngineName(libraryName)) return IntPtr.Zero;

        // 已通过 .blob 装入 → 单例句柄
        if (!string.IsNullOrEmpty(ResolvedPath) && string.Equals(LoadMode, "encrypted", StringComparison.Ordinal))
        {
            return NativeLibrary.TryLoad(ResolvedPath, out var h) ? h : IntPtr.Zero;
        }

        // 有 .blob 时只走 .blob，不回退 .dll。
        foreach (var dir in CandidateDirs())
        {
            if (string.IsNullOrEmpty(dir)) continue;
            string blob;
            try { blob = Path.Combine(dir, BlobFileName); }
            catch { continue; }

            if (File.Exists(blob))
            {
                // Reached when TryLoad never ran or its blob load failed, so this decrypts the
                // blob again.
                if (TryLoadFromBlob(blob, out var handle))
                    return handle;

                return IntPtr.Zero;
            }
        }

        foreach (var dir in CandidateDirs())
        {
            if (string.IsNullOrEmpty(dir)) continue;

            string file;
            try { file = Path.Combine(dir, DllFileName); }
            catch { continue; }

            // A success here updates ResolvedPath and LoadMode, but not LastProbe.
            if (File.Exists(file) && NativeLibrary.TryLoad(file, out var handle))
            {
                ResolvedPath = file;
                LoadMode = "plain";
                return handle;
            }
        }

        return IntPtr.Zero;
    }

    private static bool IsEngineName(string name) =>
        string.Equals(name, "wm_engine", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, DllFileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 候选目录（去重）：程序目录、AppContext 原生库探针目录、进程目录、单文件解包目录。
    /// </summary>
    private static IEnumerable<string> CandidateDirs()
    {
        // Comparison ignores case but is otherwise literal, so the same directory written with and
        // without a trailing separator is yielded twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (YieldDedup(seen, AppContext.BaseDirectory, out var baseDir)) yield return baseDir!;

        string? probe = null;
        // The runtime stores this value as one string separated by the platform path separator.
        try { probe = AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string; } catch { }
        if (!string.IsNullOrEmpty(probe))
        {
            foreach (var part in probe.Split(Path.PathSeparator))
            {
                // Surrounding spaces and quotes are stripped from each entry; empty entries are
                // dropped by YieldDedup.
                var d = part?.Trim().Trim('"');
                if (YieldDedup(seen, d, out var pd)) yield return pd!;
            }
        }

        string? procDir = null;
        // If ProcessPath is null, procDir stays null and YieldDedup skips it.
        try { procDir = Path.GetDirectoryName(Environment.ProcessPath); } catch { }
        if (YieldDedup(seen, procDir, out var pdir)) yield return pdir!;

        // 单文件解包目录：%TEMP%\.net\<进程名>\ 下的各子目录。
        var procName = "";
        try { procName = Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? ""; }
        catch { }

        string? bundleBase = null;
        if (!string.IsNullOrEmpty(procName))
            bundleBase = Path.Combine(Path.GetTempPath(), ".net", procName);

        // Every subdirectory under the extraction base is yielded, in the order
        // Directory.GetDirectories returns them.
        if (!string.IsNullOrEmpty(bundleBase) && Directory.Exists(bundleBase))
        {
            string[]? siblings = null;
            try { siblings = Directory.GetDirectories(bundleBase); } catch { }
            if (siblings != null)
            {
                foreach (var d in siblings)
                {
                    if (YieldDedup(seen, d, out var pd)) yield return pd!;
                }
            }
        }
    }

    /// <summary>
    /// Returns true with value set only for a non-empty directory not seen before; the directory is
    /// added to seen in the same step.
    /// </summary>
    private static bool YieldDedup(HashSet<string> seen, string? dir, out string? value)
    {
        value = null;
        if (string.IsNullOrEmpty(dir)) return false;
        if (!seen.Add(dir)) return false;
        value = dir;
        return true;
    }
}
