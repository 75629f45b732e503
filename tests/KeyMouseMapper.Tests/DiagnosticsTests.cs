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
        Assert.DoesNotContain(zip.Entries, e => e.Name == "license.dat");
    }

    private static string Read(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name) ?? throw new Xunit.Sdk.XunitException("zip 里没有 " + name);
        using var reader = new StreamReader(entry.Open());
        return reader.ReadToEnd();
    }
}
