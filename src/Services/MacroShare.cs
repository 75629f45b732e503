/*
 * Packs a named macro action list into a shareable text string and reads such strings back. Export
 * serializes to JSON, gzips it through SchemeShare, Base64-encodes it and adds the Prefix.
 * TryImport reverses those steps, or parses the input as plain JSON when the prefix is absent.
 * CheckPayload repeats the decoding checks on a string without parsing the JSON, returning an
 * error message or "" when it passes. The action-count and size limits are enforced on both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using KeyMouseMapper.Models;

namespace KeyMouseMapper.Services;

public static class MacroShare
{
    public const string Prefix = "KWMAP1:";
    public const int MaxActs = 256;
    /// <summary>
    /// UTF-8 JSON before compression may use up to 2 MB; after gzip, MaxPackedBytes allows 256 KB.
    /// </summary>
    public const int MaxRawBytes = 2 * 1024 * 1024;
    public const int MaxPackedBytes = 256 * 1024;

    /// <summary>
    /// Every failure returns "" with the reason in err; err stays "" only on success.
    /// </summary>
    public static string Export(string name, List<MacroActModel> acts, out string err)
    {
        err = "";
        if (string.IsNullOrWhiteSpace(name)) { err = "宏还没有名字，先在属性面板里给它起个名。"; return ""; }
        if (acts == null || acts.Count == 0) { err = "这个宏还没有任何动作，先编辑动作序列。"; return ""; }
        if (acts.Count > MaxActs) { err = $"动作数超过上限（{MaxActs}）。"; return ""; }

        try
        {
            var package = new MacroShareDto { Name = name.Trim(), Acts = acts };
            string json = JsonSerializer.Serialize(package);
            byte[] raw = Encoding.UTF8.GetBytes(json);
            // The raw limit is checked before compressing, so oversized JSON is never gzipped.
            if (raw.Length > MaxRawBytes)
            {
                err = $"宏内容过大（{raw.Length / 1024}KB，超过 2MB 上限），无法上传。";
                return "";
            }
            byte[] packed = SchemeShare.Gzip(raw);
            if (packed.Length > MaxPackedBytes)
            {
                err = $"宏压缩后过大（{packed.Length / 1024}KB，超过 256KB 上限），请精简动作后重试。";
                return "";
            }
            // The result is the prefix followed by Base64 of the gzipped JSON.
            return Prefix + Convert.ToBase64String(packed);
        }
        catch (Exception ex) { err = "导出失败：" + ex.Message; return ""; }
    }

    /// <summary>
    /// Leading whitespace before the prefix is allowed and the prefix match ignores case; input
    /// without the prefix goes whole to JSON parsing, so plain JSON imports too.
    /// </summary>
    public static bool TryImport(string payload, out string name, out List<MacroActModel> acts, out string err)
    {
        name = "";
        acts = null;
        if (string.IsNullOrWhiteSpace(payload)) { err = "云端返回的内容为空。"; return false; }

        string text = payload.TrimStart();
        if (text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            string b64 = text.Substring(Prefix.Length).Trim();
            if (b64.Length == 0) { err = "宏数据只有信封头、没有内容，可能下载不完整，请重试。"; return false; }

            byte[] packed;
            try { packed = Convert.FromBase64String(b64); }
            catch (FormatException) { err = "宏数据不是合法的 Base64：可能在传输中被截断或混入了其它内容，请重新下载。"; return false; }
            catch (Exception ex) { err = "宏数据解码失败：" + ex.Message; return false; }
            if (packed.Length == 0) { err = "宏数据为空。"; return false; }

            byte[] json;
            try { json = SchemeShare.Ungzip(packed); }
            catch (InvalidDataException) { err = "宏数据解压失败：内容已损坏或不完整，请重新下载。"; return false; }
            catch (Exception ex) { err = "宏数据解压失败：" + ex.Message; return false; }
            if (json == null || json.Length == 0) { err = "宏数据解压后为空。"; return false; }
            // This path checks the decompressed length; the packed-length limit is applied in
            // Export and CheckPayload.
            if (json.Length > MaxRawBytes) { err = $"宏解压后过大（{json.Length / 1024}KB，超过 2MB 上限），已拒绝导入。"; return false; }

            return TryImportJson(Encoding.UTF8.GetString(json), out name, out acts, out err);
        }

        return TryImportJson(payload, out name, out acts, out err);
    }

    /// <summary>
    /// Unlike TryImport, a missing prefix is rejected here, and the JSON is decompressed but never
    /// parsed.
    /// </summary>
    public static string CheckPayload(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return "上传内容为空。";
        string text = payload.TrimStart();
        if (!text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return "上传格式不正确（缺少 KWMAP1 信封头），请重新导出。";
        byte[] packed;
        try { packed = Convert.FromBase64String(text.Substring(Prefix.Length).Trim()); }
        catch { return "上传内容不是合法的 Base64，请重新导出。"; }
        if (packed.Length == 0) return "上传内容为空。";
        if (packed.Length > MaxPackedBytes) return $"宏压缩后 {packed.Length / 1024}KB，超过 256KB 上限，请精简动作后再上传。";
        byte[] json;
        try { json = SchemeShare.Ungzip(packed); }
        catch (InvalidDataException) { return "上传内容解压失败（数据损坏），请重新导出。"; }
        catch (Exception ex) { return "上传内容解压失败：" + ex.Message; }
        if (json == null || json.Length == 0) return "上传内容解压后为空。";
        if (json.Length > MaxRawBytes) return $"宏内容 {json.Length / 1024}KB，超过 2MB 上限，请精简动作后再上传。";
        return "";
    }

    /// <summary>
    /// Property names match case-insensitively; V and Kind are read but not checked.
    /// </summary>
    private static bool TryImportJson(string json, out string name, out List<MacroActModel> acts, out string err)
    {
        name = "";
        acts = null;
        MacroShareDto dto;
        try { dto = JsonSerializer.Deserialize<MacroShareDto>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (Exception ex) { err = "这不是一个可玩映射的宏（内容解析失败：" + ex.Message + "）。"; return false; }
        // Deserialize gives null for the JSON literal null.
        if (dto == null) { err = "云端返回的内容为空。"; return false; }
        if (dto.Acts == null || dto.Acts.Count == 0) { err = "这个云端宏没有任何动作。"; return false; }
        if (dto.Acts.Count > MaxActs) { err = $"动作数超过上限（{MaxActs}），已拒绝导入。"; return false; }

        // A blank name becomes a default name, and a longer one is cut to 60 characters, so a
        // 75-character name keeps its first 60.
        name = string.IsNullOrWhiteSpace(dto.Name) ? "云端宏" : dto.Name.Trim();
        if (name.Length > 60) name = name.Substring(0, 60);
        acts = dto.Acts;
        err = "";
        return true;
    }

    /// <summary>
    /// Export never sets V or Kind, so the initial values 1 and "macro" are what gets written.
    /// </summary>
    public class MacroShareDto
    {
        [JsonPropertyName("v")] public int V { get; set; } = 1;
        [JsonPropertyName("kind")] public string Kind { get; set; } = "macro";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("acts")] public List<MacroActModel> Acts { get; set; } = new();
    }
}
