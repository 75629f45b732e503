/*
 * Turns a SchemeModel into a pasteable share code or a plain JSON file and back again, with no
 * network involved. Export checks the name length and component count, renumbers the component
 * indexes, then serializes; share codes pass through UTF-8, Gzip and Base64 behind the KWMAP1:
 * prefix. Import runs in reverse: TryImport strips whitespace, checks the prefix, then decodes and
 * decompresses with an 8 MiB cap. Both TryImport and TryImportFromFile end in TryImportJson, which
 * checks the structure with LooksLikeScheme before deserializing and then applies the same limits
 * again. CheckName, MakeUniqueName and Describe are helpers for the UI around these paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using KeyMouseMapper.Models;

namespace KeyMouseMapper.Services
{
    /// <summary>
    /// 本地方案分享：把一份 SchemeModel 打包/还原成一段可粘贴的文本。
    /// 格式： KWMAP1: 前缀 + Base64(GZip(UTF-8 JSON))。
    ///
    /// 导出的码可以发给任何人，对方粘贴即可导入，全程不经过云端。
    /// </summary>
    public static class SchemeShare
    {
        /// <summary>版本前缀；解包时缺失/不匹配直接拒绝。</summary>
        public const string Prefix = "KWMAP1:";

        /// <summary>导入侧安全上限：防止被粘贴进来的异常/恶意数据撑爆内存。</summary>
        public const int MaxComponents = 512;
        /// <summary>
        /// Names are measured after trimming, in UTF-16 characters; CheckName applies the same
        /// limit.
        /// </summary>
        public const int MaxNameLength = 64;

        /// <summary>解压后 JSON 字节数上限（防解压炸弹）。</summary>
        private const int MaxJsonBytes = 8 * 1024 * 1024;

        /// <summary>打开/保存方案文件对话框的过滤器。</summary>
        public const string FileFilter = "可玩映射方案 (*.kwmap.json)|*.kwmap.json|JSON 文件 (*.json)|*.json|全部文件|*.*";

        // ------------------------------------------------------------------
        //  导出
        // ------------------------------------------------------------------

        /// <summary>
        /// 把方案导出为分享码文本（前缀 + Base64(GZip(JSON))）。
        /// </summary>
        public static bool TryExport(SchemeModel scheme, out string code, out string err)
        {
            code = "";
            err = "";
            if (scheme == null)
            {
                err = "方案为空，无法导出。";
                return false;
            }
            // The name is trimmed only for validation; the exported JSON keeps the name as stored.
            var name = (scheme.Name ?? "").Trim();
            if (name.Length == 0)
            {
                err = "方案名为空，请先给方案起个名字再导出。";
                return false;
            }
            if (name.Length > MaxNameLength)
            {
                err = $"方案名过长（{name.Length} 字，最多 {MaxNameLength} 字）。";
                return false;
            }
            // A null component list is treated as empty rather than rejected.
            var comps = scheme.Components ?? new List<ComponentModel>();
            if (comps.Count > MaxComponents)
            {
                err = $"组件数量 {comps.Count} 超过上限 {MaxComponents}，无法导出。";
                return false;
            }
            try
            {
                // Renumbers the caller's own components to their list positions before
                // serializing, e.g. three components become 0, 1, 2; this changes the scheme that
                // was passed in.
                for (int i = 0; i < comps.Count; i++) comps[i].Index = i;
                var json = scheme.ToJson();
                var raw = Encoding.UTF8.GetBytes(json);
                // The path is JSON text, then UTF-8 bytes, then Gzip, then Base64 with the prefix
                // in front; TryImport undoes these steps in reverse order.
                var packed = Gzip(raw);
                code = Prefix + Convert.ToBase64String(packed);
                return true;
            }
            catch (Exception ex)
            {
                err = "导出失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 把方案直接存成一个独立的方案文件（便于发给别人或备份）。
        /// 写入的是纯 JSON 文本，可由 TryImportFromFile 读回。
        /// </summary>
        public static string ExportToFile(SchemeModel scheme, string path)
        {
            // Returns an empty string on success and a message for the user otherwise; the checks
            // mirror TryExport.
            if (scheme == null) return "方案为空，无法导出。";
            if (string.IsNullOrWhiteSpace(path)) return "导出路径为空。";
            var name = (scheme.Name ?? "").Trim();
            if (name.Length == 0) return "方案名为空，请先给方案起个名字再导出。";
            if (name.Length > MaxNameLength) return $"方案名过长（{name.Length} 字，最多 {MaxNameLength} 字）。";
            var comps = scheme.Components ?? new List<ComponentModel>();
            if (comps.Count > MaxComponents) return $"组件数量 {comps.Count} 超过上限 {MaxComponents}，无法导出。";
            try
            {
                for (int i = 0; i < comps.Count; i++) comps[i].Index = i;
                var dir = Path.GetDirectoryName(path);
                // A path with no directory part, such as a bare file name, skips directory
                // creation and writes relative to the current directory.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // UTF8Encoding(false) writes no byte-order mark; the file holds plain JSON, not a
                // share code.
                File.WriteAllText(path, scheme.ToJson(), new UTF8Encoding(false));
                return "";
            }
            catch (Exception ex)
            {
                return "导出到文件失败：" + ex.Message;
            }
        }

        // ------------------------------------------------------------------
        //  导入
        // ------------------------------------------------------------------

        /// <summary>把分享码解回一份可用方案。复制时可能夹带空白、全角空格或换行。</summary>
        public static bool TryImport(string code, out SchemeModel scheme, out string err)
        {
            scheme = null;
            err = "";
            if (string.IsNullOrWhiteSpace(code))
            {
                err = "分享码为空，请先粘贴一段以 KWMAP1: 开头的分享码。";
                return false;
            }

            // 先剥掉各种空白（聊天软件常把换行、全角空格一起带上）
            var cleaned = StripWhitespace(code);

            // This loose, case-insensitive KWMAP check tells other text apart from share codes of
            // another version.
            if (!cleaned.StartsWith("KWMAP", StringComparison.OrdinalIgnoreCase))
            {
                err = "这不像是可玩映射的分享码（应以 KWMAP1: 开头）。";
                return false;
            }
            string b64;
            // The full prefix is matched ignoring case, so kwmap1: is accepted too.
            if (cleaned.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                b64 = cleaned.Substring(Prefix.Length);
            }
            else
            {
                // 版本不匹配：明确拒绝，而不是瞎猜格式
                int colon = cleaned.IndexOf(':');
                // Example: KWMAP2:abc gives the tag KWMAP2; with no colon, the whole cleaned text
                // is shown.
                var tag = colon > 0 ? cleaned.Substring(0, colon) : cleaned;
                err = $"不支持的分享码版本「{tag}」，当前仅支持 {Prefix.TrimEnd(':')}。";
                return false;
            }
            // Reached when the input is exactly the prefix, e.g. KWMAP1: followed only by
            // whitespace.
            if (b64.Length == 0)
            {
                err = "分享码只有前缀、没有内容，可能在复制时被截断了。";
                return false;
            }

            byte[] packed;
            try
            {
                // Whitespace is already gone, so any other invalid character or a wrong length
                // raises FormatException.
                packed = Convert.FromBase64String(b64);
            }
            catch (FormatException)
            {
                err = "分享码不是合法的 Base64 文本：可能在复制/粘贴时丢了字符或混入了其它内容，请重新完整复制一次。";
                return false;
            }
            catch (Exception ex)
            {
                err = "分享码解码失败：" + ex.Message;
                return false;
            }

            byte[] raw;
            try
            {
                // Ungzip raises InvalidDataException both for corrupt data and when the output
                // passes MaxJsonBytes, so both cases land in the first handler below.
                raw = Ungzip(packed);
            }
            catch (InvalidDataException)
            {
                err = "分享码解压失败：数据已损坏或不完整，请向分享者重新索取完整分享码。";
                return false;
            }
            catch (Exception ex)
            {
                err = "分享码解压失败：" + ex.Message;
                return false;
            }
            // An empty gzip stream decompresses to zero bytes and is refused here.
            if (raw == null || raw.Length == 0)
            {
                err = "分享码解压后为空。";
                return false;
            }
            if (raw.Length > MaxJsonBytes)
            {
                err = $"分享码解压后过大（超过 8MB），已拒绝导入。";
                return false;
            }

            // The bytes are decoded as UTF-8 and passed to the shared JSON checks, the same path a
            // plain JSON file takes.
            return TryImportJson(Encoding.UTF8.GetString(raw), out scheme, out err);
        }

        /// <summary>
        /// 从一个方案文件读入（「打开方案文件」导入路径）。文件可以是：
        /// ① 普通 JSON（SchemeModel 纯序列化），或者
        /// ② 本地分享码纯文本（KWMAP1:...）。
        /// 这样发给别人的文件和粘贴的码走同一套校验。
        /// </summary>
        public static bool TryImportFromFile(string path, out SchemeModel scheme, out string err)
        {
            scheme = null;
            err = "";
            if (string.IsNullOrWhiteSpace(path))
            {
                err = "文件路径为空。";
                return false;
            }
            // Existence is checked first to give a specific message; a file removed or locked
            // after this check is still caught by the read below.
            if (!File.Exists(path))
            {
                err = "文件不存在：" + path;
                return false;
            }
            string text;
            try
            {
                // ReadAllText honours a byte-order mark and otherwise reads UTF-8, so files
                // written by ExportToFile read back unchanged.
                text = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                err = "读取文件失败：" + ex.Message;
                return false;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                err = "文件是空的。";
                return false;
            }
            // 文件里可能直接放的是一段分享码
            if (StripWhitespace(text).StartsWith("KWMAP", StringComparison.OrdinalIgnoreCase))
                return TryImport(text, out scheme, out err);
            // Any text that doesn't start with KWMAP after whitespace removal is treated as plain
            // JSON; TryImport receives the original text and strips it again itself.
            return TryImportJson(text, out scheme, out err);
        }

        /// <summary>校验并规范化一段方案 JSON（两条导入路径共用）。</summary>
        private static bool TryImportJson(string json, out SchemeModel scheme, out string err)
        {
            scheme = null;
            err = "";
            if (string.IsNullOrWhiteSpace(json))
            {
                err = "方案内容为空。";
                return false;
            }
            // 先做一轮结构嗅探，给出比 JsonException 更友好的提示
            if (!LooksLikeScheme(json, out err)) return false;

            SchemeModel s;
            try
            {
                // LooksLikeScheme has already confirmed an object with Name and Components keys;
                // errors from FromJson itself are still caught and returned as messages.
                s = SchemeModel.FromJson(json);
            }
            catch (JsonException jex)
            {
                err = "方案 JSON 解析失败：" + jex.Message;
                return false;
            }
            catch (Exception ex)
            {
                err = "方案读取失败：" + ex.Message;
                return false;
            }
            if (s == null)
            {
                err = "方案内容无效（反序列化结果为空）。";
                return false;
            }
            // A Components value of null passes the structure check, since only the key's presence
            // is tested, so it is replaced with an empty list before counting.
            if (s.Components == null) s.Components = new List<ComponentModel>();
            var name = (s.Name ?? "").Trim();
            if (name.Length == 0)
            {
                err = "这份方案没有名字，无法导入。";
                return false;
            }
            if (name.Length > MaxNameLength)
            {
                err = $"方案名过长（{name.Length} 字，最多 {MaxNameLength} 字）。";
                return false;
            }
            if (s.Components.Count > MaxComponents)
            {
                err = $"组件数量 {s.Components.Count} 超过上限 {MaxComponents}，已拒绝导入。";
                return false;
            }
            s.Name = name;                          // 去掉首尾空白，别让差异只挂在空格上
            // Indexes are rewritten from list order, so any indexes the imported data carried are
            // discarded, e.g. 5 and 9 become 0 and 1.
            for (int i = 0; i < s.Components.Count; i++) s.Components[i].Index = i;
            scheme = s;
            return true;
        }

        /// <summary>结构嗅探：必须是带 Name 与 Components 的 JSON 对象。</summary>
        private static bool LooksLikeScheme(string json, out string err)
        {
            err = "";
            try
            {
                // The text is parsed here only to check its shape; the document is disposed before
                // FromJson parses the text again.
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    err = "方案内容不是一个 JSON 对象，无法导入。";
                    return false;
                }
                bool hasName = false, hasComps = false;
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    // Key names are compared ignoring case, so name and components also pass;
                    // duplicate keys don't matter, because only presence is recorded.
                    if (string.Equals(p.Name, "Name", StringComparison.OrdinalIgnoreCase)) hasName = true;
                    else if (string.Equals(p.Name, "Components", StringComparison.OrdinalIgnoreCase)) hasComps = true;
                }
                if (!hasComps || !hasName)
                {
                    err = "这份文件不是可玩映射的方案（缺少 Name / Components 字段），已拒绝导入。";
                    return false;
                }
                return true;
            }
            catch (JsonException jex)
            {
                err = "方案 JSON 解析失败：" + jex.Message;
                return false;
            }
        }

        /// <summary>
        /// 校验一个方案名是否可用。
        /// 返回空串表示可用；否则返回给界面直接显示的中文提示。
        /// </summary>
        public static string CheckName(string name)
        {
            // Applies the same trim and length rule as import and export.
            var n = (name ?? "").Trim();
            if (n.Length == 0) return "方案名不能为空。";
            if (n.Length > MaxNameLength) return $"方案名过长（{n.Length} 字，最多 {MaxNameLength} 字）。";
            // Path.GetInvalidFileNameChars gives the characters the operating system rejects in
            // file names; the first one found in the name is reported.
            foreach (var ch in Path.GetInvalidFileNameChars())
                if (n.IndexOf(ch) >= 0) return $"方案名不能包含字符「{ch}」。";
            return "";
        }

        /// <summary>
        /// 给导入的方案找一个不撞名的名字：已存在则追加 (1)、(2)…。
        /// 不静默覆盖用户自己的方案。
        /// </summary>
        public static string MakeUniqueName(string name, System.Collections.Generic.ICollection<string> existing)
        {
            var baseName = (name ?? "方案").Trim();
            if (baseName.Length == 0) baseName = "方案";
            // Matching ignores case: with existing {"a", "A(1)"}, the name A becomes A(2).
            if (existing == null || !Contains(existing, baseName)) return baseName;
            // Suffixes (1) to (999) are tried in order; if all are taken, six hex characters from
            // a new GUID are used instead, without checking them against existing.
            for (int i = 1; i < 1000; i++)
            {
                var cand = baseName + "(" + i + ")";
                if (!Contains(existing, cand)) return cand;
            }
            return baseName + "(" + Guid.NewGuid().ToString("N")[..6] + ")";
        }

        /// <summary>
        /// A linear scan with OrdinalIgnoreCase, independent of any comparer the collection itself
        /// uses.
        /// </summary>
        private static bool Contains(System.Collections.Generic.ICollection<string> set, string value)
        {
            foreach (var s in set)
                if (string.Equals(s, value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ------------------------------------------------------------------
        //  底层
        // ------------------------------------------------------------------

        private static string StripWhitespace(string s)
        {
            // Removes every character that char.IsWhiteSpace matches, line breaks and ideographic
            // spaces included, anywhere in the text and not only at the ends.
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                // 空白全砍掉：Base64 中间夹空行是传输常见伪影
                if (char.IsWhiteSpace(ch)) continue;
                // char.IsWhiteSpace treats U+200B as a format character rather than whitespace, so
                // it needs this explicit check.
                if (ch == '\u3000' || ch == '\u200b') continue;   // 全角空格、零宽空格
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>GZip 压缩。</summary>
        public static byte[] Gzip(byte[] raw)
        {
            using var ms = new MemoryStream();
            // leaveOpen keeps ms usable after gz is disposed; disposing gz first flushes the gzip
            // footer, so ToArray after the block returns a complete stream.
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                gz.Write(raw, 0, raw.Length);
            return ms.ToArray();
        }

        /// <summary>GZip 解压，带解压炸弹上限。</summary>
        public static byte[] Ungzip(byte[] packed)
        {
            using var input = new MemoryStream(packed, writable: false);
            using var gz = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            // Reads in 8 KiB chunks and checks the running total before each write, so the output
            // never passes MaxJsonBytes; e.g. 8,388,000 bytes already written plus an 8,192-byte
            // chunk makes 8,396,192 and throws.
            var buf = new byte[8192];
            int n;
            while ((n = gz.Read(buf, 0, buf.Length)) > 0)
            {
                if (output.Length + n > MaxJsonBytes)
                    throw new InvalidDataException("解压后数据超过上限");
                output.Write(buf, 0, n);
            }
            return output.ToArray();
        }

        // ------------------------------------------------------------------
        //  状态条辅助
        // ------------------------------------------------------------------

        /// <summary>给状态栏/确认框用的一行简介，例如「12 个组件 · 1920×1080」。</summary>
        public static string Describe(SchemeModel s)
        {
            // Null components count as zero.
            if (s == null) return "（无方案）";
            int comps = s.Components?.Count ?? 0;
            // The 0 format prints the reference size without decimals, e.g. 1920 and 1080 give
            // 1920×1080.
            return $"{comps} 个组件 · {s.RefWidth:0}×{s.RefHeight:0}";
        }
    }
}
