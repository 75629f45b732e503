/*
 * Embeds a JSON manifest in a fixed-size, marker-delimited block inside a byte array and hashes
 * byte arrays with that block blanked out. Wrap pads the JSON with spaces to PayloadBytes so the
 * block always has the same length. TryFindRange finds the first begin marker and the first end
 * marker after it; Unwrap reads the text between them and Normalize zeroes the whole span. Because
 * the span is zeroed before hashing, inputs that differ only inside the block give the same hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace KeyMouseMapper.Services;

public static class ManifestBlob
{
    /// <summary>
    /// 0x8000 = 32768 bytes of room for the JSON.
    /// </summary>
    public const int PayloadBytes = 0x00008000;

    public const string BeginMarker = "<<<WM-MANIFEST-BEGIN>>>";
    public const string EndMarker = "<<<WM-MANIFEST-END>>>";

    private static readonly byte[] BeginBytes = Encoding.ASCII.GetBytes(BeginMarker);
    private static readonly byte[] EndBytes = Encoding.ASCII.GetBytes(EndMarker);

    /// <summary>
    /// The result is always the marker lengths plus 32768 bytes; JSON longer than that throws
    /// instead of being cut.
    /// </summary>
    public static byte[] Wrap(byte[] jsonUtf8)
    {
        if (jsonUtf8 == null) throw new ArgumentNullException(nameof(jsonUtf8));
        if (jsonUtf8.Length > PayloadBytes)
            throw new InvalidOperationException(
                "清单超过信封容量（" + jsonUtf8.Length + " > " + PayloadBytes + " 字节）");

        // 信封占位：全 ASCII 空格（0x20）
        byte[] payload = new byte[PayloadBytes];
        for (int i = 0; i < payload.Length; i++) payload[i] = 0x20;
        // JSON 左对齐写入，尾部保持空格
        Buffer.BlockCopy(jsonUtf8, 0, payload, 0, jsonUtf8.Length);

        // Layout: begin marker, padded payload, end marker, with no separators.
        byte[] result = new byte[BeginBytes.Length + PayloadBytes + EndBytes.Length];
        Buffer.BlockCopy(BeginBytes, 0, result, 0, BeginBytes.Length);
        Buffer.BlockCopy(payload, 0, result, BeginBytes.Length, PayloadBytes);
        Buffer.BlockCopy(EndBytes, 0, result, BeginBytes.Length + PayloadBytes, EndBytes.Length);
        return result;
    }

    /// <summary>
    /// A null string wraps as an empty payload, a block of spaces only.
    /// </summary>
    public static byte[] Wrap(string jsonText) => Wrap(Encoding.UTF8.GetBytes(jsonText ?? ""));

    public static bool TryFindRange(byte[] data, out int begin, out int end)
    {
        begin = end = -1;
        // Input shorter than both markers together can't hold a block.
        if (data == null || data.Length < BeginBytes.Length + EndBytes.Length) return false;

        begin = IndexOf(data, BeginBytes, 0);
        if (begin < 0) return false;

        int afterBegin = begin + BeginBytes.Length;
        // The search begins after the begin marker, so the end marker is never matched inside it.
        int found = IndexOf(data, EndBytes, afterBegin);
        if (found < 0) return false;

        end = found + EndBytes.Length;  // [begin, end) 覆盖整段信封
        return true;
    }

    public static string Unwrap(byte[] data)
    {
        if (!TryFindRange(data, out int begin, out int end)) return null;

        int jsonStart = begin + BeginBytes.Length;
        int jsonEnd = end - EndBytes.Length;
        if (jsonEnd < jsonStart) return null;

        // Trims only trailing padding spaces, NULs and newlines; the JSON's start is left as
        // found.
        return Encoding.UTF8.GetString(data, jsonStart, jsonEnd - jsonStart)
            .TrimEnd(' ', '\0', '\r', '\n');
    }

    public static byte[] Normalize(byte[] data)
    {
        if (data == null) return null;
        // Without a block the input array itself is returned, not a copy.
        if (!TryFindRange(data, out int begin, out int end)) return data;

        // The clone keeps the caller's array unchanged; the zeroed span includes both markers.
        byte[] copy = (byte[])data.Clone();
        for (int i = begin; i < end; i++) copy[i] = 0;
        return copy;
    }

    public static string NormalizedSha256(byte[] data)
    {
        if (data == null) return null;
        using var sha = SHA256.Create();
        // Lowercase hex, 64 characters.
        return Convert.ToHexString(sha.ComputeHash(Normalize(data))).ToLowerInvariant();
    }

    // Zero-length file yields SHA-256 of empty input — a valid value.
    public static string NormalizedFileSha256(string path)
    {
        try
        {
            // The share flags let the file be read while another handle has it open for writing or
            // deletion; any error, such as a missing file, returns null.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return NormalizedSha256(ms.ToArray());
        }
        catch
        {
            return null;
        }
    }

    private static int IndexOf(byte[] hay, byte[] needle, int start)
    {
        // If the needle doesn't fit between start and the end, the loop doesn't run and -1 comes
        // back.
        int last = hay.Length - needle.Length;
        for (int i = Math.Max(0, start); i <= last; i++)
        {
            int j = 0;
            while (j < needle.Length && hay[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }
}
