/*
 * Tests the diagnostics export package and the self-test runner. The export test writes a log line
 * stamped thirty minutes back, a fresh UI event and a licence file, then checks the zip keeps
 * system info and recent events only. The self-test test first expects a clear not-found result,
 * then on non-Windows hosts plants a shell script under the tool's name and checks the parsed
 * counts and failures.
 */
using System.IO.Compression;
using KeyMouseMapper.Services;
using Xunit;

namespace KeyMouseMapper.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void ExportPackage_HoldsSystemInfoAndOnlyTheLastTenMinutesOfUiEvents()
    {
        string logs = Path.Combine(TestEnvironment.AppData, "logs");
        Directory.CreateDirectory(logs);
        // Thirty minutes old, so the ten-minute window of the export must drop this line.
        string old = DateTime.Now.AddMinutes(-30).ToString("yyyy-MM-dd HH:mm:ss.fff");
        File.WriteAllText(Path.Combine(logs, "ui_events.log"), old + " 很久以前的一行\n");
        EngineService.UiEvent("刚刚发生的一行");
        File.WriteAllText(Path.Combine(TestEnvironment.AppData, "license.dat"), "secret");

        string outDir = Path.Combine(TestEnvironment.Root, "diag");
        var r = DiagnosticsService.ExportPackage(outDir);

        Assert.True(r.Success, r.Message);
        using var zip = ZipFile.OpenRead(r.ZipPath);
        string sys = Read(zip, "系统信息.txt");
        Assert.Contains("引擎版本　：1.2.0-standin", sys);
        Assert.Contains("Wm_LastError()", sys);
        string ui = Read(zip, "logs/ui_events.log");
        Assert.Contains("刚刚发生的一行", ui);
        Assert.DoesNotContain("很久以前的一行", ui);
        // The licence file must stay out of the zip, and the raw appdata logs folder must not be
        // copied in alongside the filtered log.
        Assert.DoesNotContain(zip.Entries, e => e.Name == "license.dat");
        Assert.DoesNotContain(zip.Entries, e => e.FullName.StartsWith("appdata/logs/"));
    }

    private static string Read(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name) ?? throw new Xunit.Sdk.XunitException("zip 里没有 " + name);
        using var reader = new StreamReader(entry.Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public async Task SelfTest_ReportsMissingToolAndParsesItsOutput()
    {
        var missing = await DiagnosticsService.RunSelfTestAsync();
        Assert.False(missing.Started);
        Assert.StartsWith("未能运行：没找到 wm_selftest.exe", missing.SummaryText);
        // Windows cannot run the shell script, so the parsing half runs only on other systems.
        if (OperatingSystem.IsWindows()) return;

        string exe = Path.Combine(DiagnosticsService.AppBaseDir, "wm_selftest.exe");
        // The script prints one pass, two fails and a 1 pass / 2 fail summary, then exits 1; the
        // hotkey-stop failure must count as a known environment issue, leaving 触点回显 as the only
        // real failure.
        File.WriteAllText(exe, "#!/bin/sh\necho '[PASS] 串口'\necho '  [FAIL] 按下热键后引擎自行停止  无人值守'\n" +
            "echo '  [FAIL] 触点回显  超时'\necho '=== 结果：1 通过 / 2 失败 ==='\nexit 1\n");
        // The execute bit is needed for the runner to start the script as a process.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var r = await DiagnosticsService.RunSelfTestAsync(10_000);
            Assert.True(r.Started, r.Error);
            Assert.True(r.SummaryParsed);
            Assert.Equal((1, 2), (r.Passed, r.Failed));
            Assert.Equal(1, r.KnownFailures);
            Assert.Equal("触点回显", Assert.Single(r.Failures, f => !f.KnownEnvIssue).Name);
            Assert.Contains("结果：1 通过", DiagnosticsService.LastSelfTestOutput);
        }
        finally { File.Delete(exe); }
    }
}
