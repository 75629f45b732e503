/*
 * Packs JSON text for cloud backup as base64 of a gzip stream of its UTF-8 bytes, and unpacks it
 * again. Unpacking applies its guards in order: a length cap on the base64 text, the two gzip
 * header bytes, a size cap checked while streaming the decompression, then UTF-8 decoding. Encode
 * and EncodeJson both go through GzipB64. TryDecode builds on TryDecodeToJson and only adds typed
 * deserialization. For the exception types it catches, a failed decode returns false with a
 * message in err. Sha256Hex hashes a string's UTF-8 bytes and does not depend on the packing.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace KeyMouseMapper.Services;

/// <summary>
/// 云端备份装箱 / 拆箱（纯函数，无 I/O、无状态）。
///
/// 线路格式：base64( gzip( UTF-8(JSON) ) )。
///
/// 拆箱侧是信任边界（载荷来自服务端/网络）：先查 base64 长度上限、再要求 gzip 魔数 1F 8B、再流式解压
/// （读到 2MB 即中止，挡解压炸弹）、最后才当 JSON 解析 —— 坏包一律返回 false，绝不抛到调用方。
/// </summary>
internal static class CloudBackupCodec
{
    /// <summary>解压后明文上限 2MB。</summary>
    internal const int MaxPlainBytes = 2 * 1024 * 1024;
    /// <summary>base64 字符串预检上限 8MB：超过直接拒，连 FromBase64String 都不调（挡超大串反复解码）。</summary>
    internal const long MaxBase64Len = 8L * 1024 * 1024;

    /// <summary>任意可序列化对象 → base64 字符串；入参 null 返回 null。</summary>
    internal static string? Encode(object data)
    {
        if (data is null) return null;
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(data);
        return GzipB64(json);
    }

    /// <summary>已是 JSON 的明文串 → base64；入参 null 返回 null。</summary>
    internal static string? EncodeJson(string plainJson)
    {
        if (plainJson is null) return null;
        return GzipB64(Encoding.UTF8.GetBytes(plainJson));
    }

    /// <summary>
    /// The gzip stream is disposed before ms.ToArray so that its final block and trailer are
    /// flushed into ms. leaveOpen keeps ms readable after that dispose.
    /// </summary>
    private static string GzipB64(byte[] json)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(json, 0, json.Length);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>base64 → 解压后的明文 JSON 串（含上限防护）。失败返回 false（err 为中文说明）。</summary>
    internal static bool TryDecodeToJson(string payloadB64, out string? plainJson, out string err)
    {
        plainJson = null;
        err = null!;
        if (string.IsNullOrWhiteSpace(payloadB64)) { err = "载荷为空"; return false; }
        // This compares the character count, not the decoded size. At the 8M-character cap the
        // text decodes to at most 6MB of gzip bytes.
        if (payloadB64.Length > MaxBase64Len) { err = $"载荷过大（base64 超过 {MaxBase64Len} 字符）"; return false; }

        byte[] gzBytes;
        try { gzBytes = Convert.FromBase64String(payloadB64); }
        catch (FormatException) { err = "载荷不是合法的 base64"; return false; }
        catch (ArgumentException) { err = "载荷不是合法的 base64"; return false; }

        // gzip 魔数 1F 8B —— 没有这俩字节就别往 GZipStream 送了
        if (gzBytes.Length < 2 || gzBytes[0] != 0x1F || gzBytes[1] != 0x8B)
        {
            err = "载荷不是 gzip 压缩流";
            return false;
        }

        using var src = new MemoryStream(gzBytes);
        try
        {
            // 流式解压 + 超过 MaxPlainBytes 就中止：解压炸弹最多只会吃 2MB 再被掐掉
            using var ms = new MemoryStream(MaxPlainBytes + 1);
            using (var gz = new GZipStream(src, CompressionMode.Decompress))
            {
                byte[] buf = new byte[64 * 1024];
                while (true)
                {
                    int n = gz.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    // The check runs before each write. Output of exactly 2,097,152 bytes is
                    // accepted and one more byte fails, so ms never holds more than MaxPlainBytes.
                    if (ms.Length + n > MaxPlainBytes)
                    {
                        err = $"解压后超过 {MaxPlainBytes / 1024 / 1024}MB 上限，已拒绝";
                        return false;
                    }
                    ms.Write(buf, 0, n);
                }
            }
            try { plainJson = Encoding.UTF8.GetString(ms.ToArray()); }
            catch (Exception) { err = "明文不是合法的 UTF-8"; return false; }
            return true;
        }
        catch (InvalidDataException) { err = "载荷 gzip 数据损坏"; return false; }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
        { err = "载荷解压失败"; return false; }
    }

    /// <summary>反解 + 类型反序列化。失败返回 false（err 为中文说明）。</summary>
    internal static bool TryDecode<T>(string payloadB64, out T? value, out string err)
    {
        value = default;
        // When TryDecodeToJson fails it has already filled err, which is passed straight through.
        if (!TryDecodeToJson(payloadB64, out string? json, out err)) return false;
        try
        {
            // json is non-null here because TryDecodeToJson sets it on success. A payload whose
            // JSON is the literal null still returns true, with value left at default.
            value = JsonSerializer.Deserialize<T>(json!);
            return true;
        }
        catch (JsonException) { err = "明文 JSON 解析失败"; return false; }
        catch (Exception ex) when (ex is NotSupportedException || ex is ArgumentException)
        { err = "明文 JSON 结构不符合预期"; return false; }
    }

    /// <summary>明文串的 SHA256（小写 hex）—— 供备份完整性校验用的摘要。</summary>
    internal static string Sha256Hex(string? plainText)
    {
        // null is hashed as an empty string, so null and "" produce the same digest.
        byte[] h = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(plainText ?? ""));
        var sb = new StringBuilder(h.Length * 2);
        // "x2" writes two lowercase hex digits per byte, giving 64 characters for the 32-byte
        // hash.
        foreach (byte b in h) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
