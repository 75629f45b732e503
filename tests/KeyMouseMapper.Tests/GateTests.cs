/*
 * Tests the repack guard's manifest checks and the run gate's refusals. NewPackage gives each test
 * its own folder holding two small files, so manifests and extra files never leak between tests.
 * The run-gate tests expect a refusal before or inside the engine, and the one that closes the
 * lease entry reopens and disarms it afterwards.
 */
using KeyMouseMapper.Interop;
using KeyMouseMapper.Services;
using Xunit;

namespace KeyMouseMapper.Tests;

public class GateTests
{
    private static string NewPackage()
    {
        string root = Path.Combine(TestEnvironment.Root, "pkg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "KeyMouseMapper.dll"), "ui");
        File.WriteAllText(Path.Combine(root, "wm_engine.dll"), "engine");
        return root;
    }

    [Fact]
    public void Repack_WithoutManifest_IsOffAndAllowsRun()
    {
        string root = NewPackage();
        // The manifest path does not exist: the guard is off, running is allowed, a warning is
        // recorded and the log file is still written.
        var r = RepackGuard.Evaluate(root, Path.Combine(root, RepackGuard.ManifestFileName));
        Assert.False(r.Enabled);
        Assert.True(r.Ok);
        Assert.Contains(r.Warnings, w => w.Contains("未找到发布清单"));
        Assert.True(File.Exists(RepackLog.FilePath));
    }

    [Fact]
    public void Repack_UnparsableManifest_Fails()
    {
        string root = NewPackage();
        string manifest = Path.Combine(root, RepackGuard.ManifestFileName);
        // A manifest that exists but is not JSON turns the guard on and fails it.
        File.WriteAllText(manifest, "{ not json");
        var r = RepackGuard.Evaluate(root, manifest);
        Assert.True(r.Enabled);
        Assert.False(r.Ok);
        Assert.StartsWith("发布清单无法解析", r.Failures[0]);
    }

    [Fact]
    public void Repack_WellFormedManifest_FailsFirstOnTheUnverifiableSignature()
    {
        string root = NewPackage();
        string manifest = Path.Combine(root, RepackGuard.ManifestFileName);
        string engineSha = RepackGuard.Sha256(Path.Combine(root, "wm_engine.dll"))!;
        // The engine hash matches and the *.pdb rule is present; the signature cannot be verified,
        // so that failure must come first.
        File.WriteAllText(manifest, "{\"build_id\":\"b1\",\"package_type\":\"multi-file\",\"algorithm\":\"ed25519\"," +
            "\"signature\":\"c2ln\",\"engine_sha\":\"" + engineSha + "\",\"file_count\":2,\"forbidden_files\":[\"*.pdb\"]}");
        // This extra file must be reported as forbidden alongside the signature failure.
        File.WriteAllText(Path.Combine(root, "hook.pdb"), "x");

        var r = RepackGuard.Evaluate(root, manifest);

        Assert.True(r.Enabled);
        Assert.False(r.Ok);
        Assert.Equal("b1", r.BuildId);
        Assert.StartsWith("发布清单签名无法验证", r.Failures[0]);
        Assert.Contains("出现禁止文件：hook.pdb", r.Failures);
        // A matching engine hash must produce no hash failure.
        Assert.DoesNotContain(r.Failures, f => f.StartsWith("引擎哈希"));
        Assert.Contains("发布清单签名无法验证", r.ToDisplay());
        Assert.Contains("b1", r.Summary);
    }

    [Fact]
    public async Task RunGate_SignedOut_EndsInTheEnginesLicenceRefusal()
    {
        // Relies on no earlier test leaving a session signed in.
        Assert.False(AccountSession.LoggedOn);
        var res = await RunGateNative.RequestStartAsync(true);
        Assert.Equal(WmErrorCode.AUTH, res.Code);
        Assert.Equal(RunGateNative.Outcome.DeniedNoLease, res.Kind);
        Assert.StartsWith("无法开始映射：运行许可不可用。", res.Message);
        Assert.Contains("无运行租约（替身引擎不签发）", res.Message);
        Assert.False(EngineService.Instance.IsRunning());
    }

    [Fact]
    public async Task RunGate_WithV2EntryClosed_RefusesBeforeTheEngine()
    {
        // With the new lease entry closed, the request is refused before reaching the engine; the
        // finally block reopens and disarms it for later tests.
        RunLeaseV2.SetEnabled(false);
        try
        {
            var res = await RunGateNative.RequestStartAsync(true);
            Assert.Equal(RunGateNative.Outcome.DeniedNoLease, res.Kind);
            Assert.Contains("新版授权入口已被临时关闭", res.Message);
        }
        finally { RunLeaseV2.SetEnabled(true); RunLeaseV2.Disarm(); }
    }
}
