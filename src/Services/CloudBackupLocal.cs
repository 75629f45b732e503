/*
 * Connects local schemes to the cloud backup codec. The export methods load a scheme through
 * SchemeStore and serialize either the whole scheme via ToJson or one macro component wrapped in
 * MacroBackupDto. They enforce the codec's plaintext cap and return the packed payload, its
 * SHA-256 and its UTF-8 byte count. The restore methods take JSON that has already been unpacked,
 * validate it, write it back through SchemeStore.Save and log a UI event. Failures they catch come
 * back as false with a message in err.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using KeyMouseMapper.Models;

namespace KeyMouseMapper.Services;

/// <summary>
/// 云端备份的本地数据层（纯本地、无网络）—— 把「这一个方案 / 这一个宏」序列化成压缩装箱载荷，
/// 以及把云端拿回来的明文还原进本地。
///
/// 载荷只走 base64(gzip(JSON)) 装箱。
/// </summary>
internal static class CloudBackupLocal
{
    // DTO 字段名 Scheme/Name/Macro 一字不动（契约）。
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, IncludeFields = false };

    /// <summary>功能开关：%AppData%\可玩映射\cloud_backup_enabled.flag 存在即开启；读失败视为关闭。</summary>
    internal static bool FeatureEnabled
    {
        get
        {
            try
            {
                // Only the file's existence is checked and its contents are ignored. Any exception
                // from the folder lookup or the check makes the feature read as off.
                return File.Exists(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "可玩映射", "cloud_backup_enabled.flag"));
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// 把本地一个方案装箱：返回 base64 载荷 + 明文 SHA256 + 明文字节数。
    /// 读不到 / 序列化失败 / 超上限一律返回 false（err 中文说明），绝不抛到调用方。
    /// </summary>
    internal static bool ExportScheme(string schemeName, out string payloadB64,
        out string plainSha256, out int plainBytes, out string err)
    {
        payloadB64 = null!;
        plainSha256 = null!;
        plainBytes = 0;
        err = null!;
        if (string.IsNullOrWhiteSpace(schemeName)) { err = "方案名为空"; return false; }

        SchemeModel s;
        string text;
        try
        {
            s = SchemeStore.Load(schemeName);          // 用户级统一 SchemeStore（不碰 Engine）
        }
        catch (Exception ex)
        {
            err = "读取方案失败：" + ex.Message; return false;
        }
        // A null result from SchemeStore.Load is handled separately from Load throwing, but both
        // stop the export.
        if (s is null) { err = "方案不存在或无法读取（未登录/会话失效也会导致读取失败）"; return false; }
        try
        {
            text = s.ToJson();
            // Empty text counts as a failure. The cap is measured in UTF-8 bytes, so 1,000,000
            // three-byte characters (3,000,000 bytes) are rejected even though the character count
            // is under 2,097,152.
            if (string.IsNullOrEmpty(text) || Encoding.UTF8.GetByteCount(text) > CloudBackupCodec.MaxPlainBytes)
            {
                err = text is null ? "方案序列化失败" : "方案明文超过 2MB 上限";
                return false;
            }
        }
        catch (Exception ex) { err = "方案序列化失败：" + ex.Message; return false; }

        // The hash and byte count come from the same plaintext that was packed, so the receiver
        // can check the digest against the output of TryDecodeToJson.
        payloadB64 = CloudBackupCodec.EncodeJson(text);   // 装箱：gzip+base64
        plainSha256 = CloudBackupCodec.Sha256Hex(text);
        plainBytes = Encoding.UTF8.GetByteCount(text);
        return true;
    }

    /// <summary>把本地一个方案里的一个宏装箱（DTO 字段名 Scheme/Name/Macro）。</summary>
    internal static bool ExportMacro(string schemeName, string macroName,
        out string payloadB64, out string plainSha256, out int plainBytes, out string err)
    {
        payloadB64 = null!;
        plainSha256 = null!;
        plainBytes = 0;
        err = null!;
        if (string.IsNullOrWhiteSpace(schemeName) || string.IsNullOrWhiteSpace(macroName))
        { err = "方案名或宏名为空"; return false; }

        SchemeModel s;
        ComponentModel? m;
        string json;
        try
        {
            s = SchemeStore.Load(schemeName);
        }
        catch (Exception ex)
        {
            err = "读取方案失败：" + ex.Message; return false;
        }
        if (s is null) { err = "方案不存在或无法读取（未登录/会话失效也会导致读取失败）"; return false; }
        // A null Components list is treated as empty. A match needs Type Macro and an exact
        // ordinal name match, and the first match wins; a non-macro component with the same name
        // is skipped.
        m = (s.Components ?? new()).FirstOrDefault(c =>
            c.Type == ComponentType.Macro && string.Equals(c.Name, macroName, StringComparison.Ordinal));
        if (m is null) { err = $"方案「{schemeName}」里没有名为「{macroName}」的宏"; return false; }

        try
        {
            // The DTO records the source scheme name next to the macro. RestoreMacro reads only
            // Macro, so the recorded scheme does not decide where the macro is restored.
            json = JsonSerializer.Serialize(
                new MacroBackupDto { Scheme = s.Name, Name = m.Name, Macro = m }, JsonOpts);
            if (Encoding.UTF8.GetByteCount(json) > CloudBackupCodec.MaxPlainBytes) { err = "宏明文超过 2MB 上限"; return false; }
        }
        catch (Exception ex) { err = "宏序列化失败：" + ex.Message; return false; }

        payloadB64 = CloudBackupCodec.EncodeJson(json);
        plainSha256 = CloudBackupCodec.Sha256Hex(json);
        plainBytes = Encoding.UTF8.GetByteCount(json);
        return true;
    }

    /// <summary>
    /// 把明文 JSON 还原成一个方案保存进本地（按方案名覆盖同名方案文件）。
    /// 反序列化 → SchemeStore.Save，绝不走 Engine。
    /// </summary>
    internal static bool RestoreScheme(string plainJson, out string restoredName, out string err)
    {
        restoredName = null!;
        err = null!;
        SchemeModel? s;
        try
        {
            // null input is parsed as an empty string. Whether FromJson then throws, returns null
            // or returns a scheme without a Name, the method returns false.
            s = SchemeModel.FromJson(plainJson ?? "");
        }
        catch (Exception ex) { err = "方案 JSON 解析失败：" + ex.Message; return false; }
        if (s is null || string.IsNullOrWhiteSpace(s.Name)) { err = "方案 JSON 缺少 Name 字段，拒绝恢复"; return false; }

        bool ok;
        try
        {
            // The save key is s.Name taken from the JSON, not a caller argument, so an existing
            // scheme with that name is overwritten.
            ok = SchemeStore.Save(s);
        }
        catch (Exception ex) { err = "方案保存失败：" + ex.Message; return false; }
        if (!ok) { err = "方案保存失败（未登录/会话失效时无法落盘）"; return false; }
        restoredName = s.Name;
        // The logged size is the string length in characters, not bytes.
        EngineService.UiEvent($"CloudBackupRestore kind=scheme 方案={s.Name} 明文B={plainJson?.Length ?? 0}");
        return true;
    }

    /// <summary>
    /// 把明文 JSON（单个宏）还原进「目标方案」。覆盖同名宏 / 不存在则追加 / 目标方案不存在则返回 false
    /// （目标方案读不出来时不擅自替用户新建一个）。
    /// </summary>
    internal static bool RestoreMacro(string plainJson, string targetSchemeName,
        out string restoredName, out string err)
    {
        restoredName = null!;
        err = null!;
        if (string.IsNullOrWhiteSpace(targetSchemeName)) { err = "目标方案名为空"; return false; }

        MacroBackupDto? dto;
        try
        {
            // Uses the same options as ExportMacro so the property names line up.
            dto = JsonSerializer.Deserialize<MacroBackupDto>(plainJson ?? "", JsonOpts);
        }
        catch (JsonException) { err = "宏 JSON 解析失败"; return false; }
        catch (Exception ex) when (ex is NotSupportedException || ex is ArgumentException)
        { err = "宏 JSON 结构不符合预期"; return false; }
        if (dto?.Macro is null || string.IsNullOrWhiteSpace(dto.Macro.Name))
        { err = "宏 JSON 缺少 Name/Macro 字段，拒绝恢复"; return false; }
        // Rejecting other component types keeps a non-macro component out of the target scheme's
        // list.
        if (dto.Macro.Type != ComponentType.Macro) { err = "载荷不是宏组件，拒绝恢复"; return false; }

        SchemeModel s;
        try
        {
            s = SchemeStore.Load(targetSchemeName);
        }
        catch (Exception ex) { err = "读取目标方案失败：" + ex.Message; return false; }
        if (s is null) { err = "目标方案不存在或无法读取"; return false; }

        // When Components is null, a new list is stored back on the scheme so that an appended
        // macro is included when the scheme is saved.
        var comps = s.Components ?? (s.Components = new());
        bool replaced = false;
        // Only the first macro with the same ordinal name is replaced; any later duplicates stay.
        // If none matches, the macro is appended at the end.
        for (int i = 0; i < comps.Count; i++)
        {
            if (comps[i].Type == ComponentType.Macro &&
                string.Equals(comps[i].Name, dto.Macro.Name, StringComparison.Ordinal))
            { comps[i] = dto.Macro; replaced = true; break; }
        }
        if (!replaced) comps.Add(dto.Macro);

        bool ok;
        try
        {
            ok = SchemeStore.Save(s);
        }
        catch (Exception ex) { err = "方案保存失败：" + ex.Message; return false; }
        // At this point the in-memory scheme has already been changed, but on a false or failed
        // save nothing is persisted.
        if (!ok) { err = "方案保存失败（未登录/会话失效时无法落盘）"; return false; }
        restoredName = dto.Macro.Name;
        EngineService.UiEvent($"CloudBackupRestore kind=macro 宏={dto.Macro.Name} 方案={s.Name} 方式={(replaced ? "替换" : "追加")} 明文B={plainJson?.Length ?? 0}");
        return true;
    }

    /// <summary>
    /// The property names become the JSON keys of a macro backup. Renaming one means payloads
    /// written with the old key would deserialize without that value.
    /// </summary>
    private sealed class MacroBackupDto
    {
        public string? Scheme { get; set; }
        public string? Name { get; set; }
        public ComponentModel? Macro { get; set; }
    }
}
