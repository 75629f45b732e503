/*
 * Checks the persistence and sharing paths for schemes and macros. SchemeStore writes encrypted
 * files under BaseDir. SchemeShare turns a scheme into a pasteable code or a file, and MacroShare
 * does the same for one macro's action list. CloudBackupLocal, together with CloudBackupCodec,
 * packs a saved scheme or macro into a backup payload and restores it. Tests that save end with
 * SchemeStore.Delete so later runs find no leftover files.
 */
using System.Text;
using KeyMouseMapper.Models;
using KeyMouseMapper.Services;
using Xunit;

namespace KeyMouseMapper.Tests;

public class SchemeStorageTests
{
    [Fact]
    public void Store_SaveListLoadBackupDelete()
    {
        var s = EngineServiceTests.SampleScheme("存取");
        s.DynRecoils.Add(new DynRecoilConfig { Name = "AK", Shots = { new DynRecoilShot { Dx = 0.01f, Dy = 0.02f } } });
        s.DynRecoilActiveId = s.DynRecoils[0].Id;
        Assert.True(SchemeStore.Save(s));
        Assert.Contains("存取", SchemeStore.ListSchemes());

        string path = Path.Combine(SchemeStore.BaseDir, "存取.json");
        string onDisk = Encoding.UTF8.GetString(File.ReadAllBytes(path));
        // The file begins with ArchiveCrypto.Magic and a sample text does not appear in it, so the
        // stored body is not plain JSON.
        Assert.StartsWith(ArchiveCrypto.Magic, onDisk);
        Assert.DoesNotContain("开火键", onDisk);

        var loaded = SchemeStore.Load("存取")!;
        // Load returns the normalized form, so the expected value is the original passed once
        // through FromJson rather than the original itself.
        Assert.Equal(SchemeModel.FromJson(s.ToJson()).ToJson(), loaded.ToJson());

        Assert.True(SchemeStore.Save(loaded));
        // Saving over an existing file first keeps a copy named with a .bak_ suffix, and exactly
        // one such copy exists after the second save.
        Assert.Single(Directory.GetFiles(SchemeStore.BaseDir, "存取.json.bak_*"));

        SchemeStore.Delete("存取");
        Assert.DoesNotContain("存取", SchemeStore.ListSchemes());
        Assert.Null(SchemeStore.Load("存取"));
    }

    [Fact]
    public void Store_TamperedOrPlainFileDoesNotLoad()
    {
        Assert.True(SchemeStore.Save(new SchemeModel { Name = "篡改" }));
        string path = Path.Combine(SchemeStore.BaseDir, "篡改.json");
        var raw = File.ReadAllBytes(path);
        // Flipping every bit of the last byte leaves the header intact but corrupts the content,
        // and Load must return null rather than a partly decoded scheme.
        raw[^1] ^= 0xFF;
        File.WriteAllBytes(path, raw);
        Assert.Null(SchemeStore.Load("篡改"));

        // A plain-JSON legacy file is only read back with a live engine session, which the stand-in never grants.
        File.WriteAllText(path, new SchemeModel { Name = "篡改" }.ToJson());
        Assert.Null(SchemeStore.Load("篡改"));
        SchemeStore.Delete("篡改");
    }

    [Fact]
    public void Share_CodeAndFileRoundTrip()
    {
        // The padded name checks that the share round trip trims it, as the later assertion on
        // back.Name shows.
        var s = EngineServiceTests.SampleScheme("  分享  ");
        Assert.True(SchemeShare.TryExport(s, out var code, out var err), err);
        Assert.StartsWith(SchemeShare.Prefix, code);

        // Chat apps add line breaks and full-width spaces; the code still imports.
        string pasted = code.Insert(20, "\r\n\u3000").Insert(10, " ");
        // The insert at 20 runs first, so the later insert at 10 cannot shift its position.
        Assert.True(SchemeShare.TryImport(pasted, out var back, out err), err);
        Assert.Equal("分享", back.Name);
        Assert.Equal(s.Components.Count, back.Components.Count);
        Assert.Equal(3, back.Components[2].MacroActs.Count);

        string file = Path.Combine(TestEnvironment.Root, "out", "分享.kwmap.json");
        // ExportToFile returns an empty string on success.
        Assert.Equal("", SchemeShare.ExportToFile(back, file));
        Assert.True(SchemeShare.TryImportFromFile(file, out var fromFile, out err), err);
        Assert.Equal(back.ToJson(), fromFile.ToJson());
    }

    /// <summary>
    /// Each bad code fails at a different stage: empty input, missing prefix, unknown version tag,
    /// invalid Base64, and valid Base64 that does not decompress.
    /// </summary>
    [Theory]
    [InlineData("", "分享码为空")]
    [InlineData("hello", "不像是可玩映射的分享码")]
    [InlineData("KWMAP2:abc", "不支持的分享码版本「KWMAP2」")]
    [InlineData("KWMAP1:@@@", "不是合法的 Base64")]
    [InlineData("KWMAP1:AAAA", "解压失败")]
    public void Share_RejectsBadCodes(string code, string message)
    {
        Assert.False(SchemeShare.TryImport(code, out _, out var err));
        Assert.Contains(message, err);
    }

    [Fact]
    public void Share_RejectsJsonThatIsNotAScheme()
    {
        string file = Path.Combine(TestEnvironment.Root, "not-a-scheme.json");
        // Valid JSON is not enough; the file must carry Name and Components to be read as a
        // scheme.
        File.WriteAllText(file, "{\"Title\":\"x\"}");
        Assert.False(SchemeShare.TryImportFromFile(file, out _, out var err));
        Assert.Contains("缺少 Name / Components", err);
    }

    [Fact]
    public void MacroShare_ExportImportAndRejects()
    {
        var acts = EngineServiceTests.SampleScheme("m").Components[2].MacroActs;
        string payload = MacroShare.Export("连招", acts, out var err);
        // CheckPayload returns an empty string for a well-formed payload.
        Assert.Equal("", MacroShare.CheckPayload(payload));
        Assert.True(MacroShare.TryImport(payload, out var name, out var back, out err), err);
        Assert.Equal("连招", name);
        Assert.Equal(acts.Select(a => a.Summary), back.Select(a => a.Summary));

        // An empty acts list, a bare envelope prefix and a nameless export are each refused with
        // their own message, and a payload without the KWMAP1 envelope fails CheckPayload.
        Assert.False(MacroShare.TryImport("{\"name\":\"空\",\"acts\":[]}", out _, out _, out err));
        Assert.Contains("没有任何动作", err);
        Assert.False(MacroShare.TryImport(MacroShare.Prefix, out _, out _, out err));
        Assert.Contains("只有信封头", err);
        Assert.Equal("", MacroShare.Export("", acts, out err));
        Assert.Contains("没有名字", err);
        Assert.Contains("缺少 KWMAP1", MacroShare.CheckPayload("{\"acts\":[]}"));
    }

    [Fact]
    public void CloudBackupLocal_ExportThenRestoreScheme()
    {
        var s = EngineServiceTests.SampleScheme("备份");
        Assert.True(SchemeStore.Save(s));
        Assert.True(CloudBackupLocal.ExportScheme("备份", out var payload, out var sha, out var bytes, out var err), err);
        // The scheme is deleted right after export, so the restore has to recreate it from the
        // payload alone.
        SchemeStore.Delete("备份");

        Assert.True(CloudBackupCodec.TryDecodeToJson(payload, out var json, out err), err);
        // The hash and byte count returned by export describe the decoded UTF-8 JSON, not the
        // encoded payload.
        Assert.Equal(sha, CloudBackupCodec.Sha256Hex(json));
        Assert.Equal(bytes, Encoding.UTF8.GetByteCount(json!));
        Assert.True(CloudBackupLocal.RestoreScheme(json!, out var restored, out err), err);
        Assert.Equal("备份", restored);
        Assert.Equal(3, SchemeStore.Load("备份")!.Components.Count);

        Assert.True(CloudBackupLocal.ExportMacro("备份", "连招", out var macroPayload, out _, out _, out err), err);
        Assert.True(CloudBackupCodec.TryDecodeToJson(macroPayload, out var macroJson, out err), err);
        Assert.True(CloudBackupLocal.RestoreMacro(macroJson!, "备份", out var macroName, out err), err);
        Assert.Equal("连招", macroName);
        // A macro backup is restored into a named scheme, and restoring into a scheme that does
        // not exist fails.
        Assert.False(CloudBackupLocal.RestoreMacro(macroJson!, "不存在", out _, out err));
        // Base64 that decodes to plain JSON is rejected because the payload must be a gzip stream.
        Assert.False(CloudBackupCodec.TryDecodeToJson(Convert.ToBase64String(Encoding.UTF8.GetBytes("{}")), out _, out err));
        Assert.Equal("载荷不是 gzip 压缩流", err);
        SchemeStore.Delete("备份");
    }
}
