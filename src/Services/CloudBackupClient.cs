/*
 * Client for per-slot backup storage on a remote server. Each public call builds a path from
 * ObfStr.Api, adds a kind/slot query string or a JSON body, and passes it to SendAsync. SendAsync
 * refuses a blank token locally, makes a new HttpClient per request with TlsPinner's certificate
 * callback and the configured Timeout, sends the request with a Bearer header, and turns transport
 * exceptions into failed results. DecodeAsync maps the HTTP status and JSON envelope onto a
 * BackupResult, filling a single backup, a list or a deleted count depending on which fields the
 * server returns. Exceptions do not reach callers; every failure comes back as Ok=false with a
 * message and a status code.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace KeyMouseMapper.Services
{
    /// <summary>
    /// 配置云端备份 / 恢复客户端。
    /// 请求/响应均为 JSON，鉴权 Bearer token；服务器地址取自 SchemeCloudClient.ReadServer()。
    /// 数据形态：按 kind + slot 定位备份；payload 为 Base64 文本。
    /// </summary>
    internal static class CloudBackupClient
    {
        /// <summary>每次请求的网络超时（单次 HTTP 请求上限）。</summary>
        internal static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Read on every request, so a changed server setting applies from the next call.
        /// </summary>
        private static string BaseUrl => SchemeCloudClient.ReadServer();

        /// <summary>单槽备份的元信息：versions / sha256 / raw_size / updated_at；
        /// 下载时额外带 payload（Base64 内容）。服务端未给出的字段保持默认值。</summary>
        public sealed class BackupMeta
        {
            public string? Kind { get; set; }
            public string? Slot { get; set; }
            public string? Sha256 { get; set; }
            /// <summary>
            /// Filled from the raw_size field.
            /// </summary>
            public long SizeBytes { get; set; }
            public long Versions { get; set; }
            /// <summary>UpdatedAt 可能以 Unix 秒整数或字符串到达，两面都收；UpdatedAtUnix 为
            /// 归一化后的 Unix 秒（无法解析则为 0），方便排序/时间显示。</summary>
            public long UpdatedAtUnix { get; set; }
            public string? UpdatedAt { get; set; }
            /// <summary>
            /// Filled only when the response carries a payload string, as downloads do.
            /// </summary>
            public string? Payload { get; set; }
        }

        /// <summary>一次备份接口的返回结果：成功则 Ok=true（可能是 null 备份 / 空列表）；失败则
        /// Ok=false 且 StatusCode = HTTP 状态码（0 表示网络错误）、Error = 人类可读原因。</summary>
        public sealed class BackupResult
        {
            public bool Ok { get; set; }
            public string? Error { get; set; }
            public int StatusCode { get; set; }
            /// <summary>
            /// Set when the server returned backup: null, which tells an empty slot apart from a
            /// response with no backup field.
            /// </summary>
            public bool BackupNull { get; set; }
            public BackupMeta? Backup { get; set; }
            public List<BackupMeta>? Items { get; set; }
            /// <summary>
            /// Filled from a numeric deleted field; stays 0 otherwise.
            /// </summary>
            public long DeletedCount { get; set; }

            /// <summary>
            /// Code defaults to 0, the value used for network failures.
            /// </summary>
            public static BackupResult Fail(string err, int code = 0)
                => new BackupResult { Ok = false, Error = err, StatusCode = code };
        }

        /// <summary>
        /// Null arguments become empty strings so the body always has all three keys.
        /// </summary>
        public static Task<BackupResult> UploadAsync(string kind, string slot, string payloadB64, string token)
        {
            var body = new Dictionary<string, object?>
            {
                ["kind"] = kind ?? "",
                ["slot"] = slot ?? "",
                ["payload"] = payloadB64 ?? "",
            };
            // Each operation uses its own ObfStr.Api index for the path; upload and delete send
            // JSON bodies via POST, the others use GET with a query string.
            return SendAsync(HttpMethod.Post, ObfStr.Api(18), body, token);
        }

        public static Task<BackupResult> DownloadAsync(string kind, string slot, string token)
            => SendAsync(HttpMethod.Get, ObfStr.Api(19) + Query(kind, slot), null, token);

        public static Task<BackupResult> InfoAsync(string kind, string slot, string token)
            => SendAsync(HttpMethod.Get, ObfStr.Api(20) + Query(kind, slot), null, token);

        public static Task<BackupResult> DeleteAsync(string kind, string slot, string token)
        {
            var body = new Dictionary<string, object?>
            {
                ["kind"] = kind ?? "",
                ["slot"] = slot ?? "",
            };
            return SendAsync(HttpMethod.Post, ObfStr.Api(21), body, token);
        }

        public static Task<BackupResult> ListAsync(string token)
            => SendAsync(HttpMethod.Get, ObfStr.Api(22), null, token);

        // ---------------- 内部：组 QueryString ----------------
        private static string Query(string kind, string slot)
            => "?kind=" + Uri.EscapeDataString(kind ?? "")
               + "&slot=" + Uri.EscapeDataString(slot ?? "");

        /// <summary>
        /// Makes a fresh handler and client per request; certificate checks go to
        /// TlsPinner.ValidationCallback instead of the default validation.
        /// </summary>
        private static HttpClient MakeClient()
        {
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (Func<HttpRequestMessage, System.Security.Cryptography.X509Certificates.X509Certificate2?, System.Security.Cryptography.X509Certificates.X509Chain?, System.Net.Security.SslPolicyErrors, bool>)TlsPinner.ValidationCallback
            };
            // Timeout is read when the client is made, so changing it affects later requests only.
            var c = new HttpClient(handler) { Timeout = Timeout };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("BrisatiaMapper/1.1");
            return c;
        }

        // ---------------- 内部：统一发送 + 解码 ----------------
        private static async Task<BackupResult> SendAsync(HttpMethod method, string apiPathWithQuery,
                                                          Dictionary<string, object?>? body, string token)
        {
            // A blank token returns a 401 result with no network traffic, matching the text given
            // for the server's own 401.
            if (string.IsNullOrWhiteSpace(token))
                return BackupResult.Fail("未登录（需要先登录账号）", 401);
            try
            {
                // The using declarations dispose the client, its handler, the request and the
                // response after each call.
                using var http = MakeClient();
                using var req = new HttpRequestMessage(method, BaseUrl + apiPathWithQuery);
                if (body != null)
                {
                    var json = JsonSerializer.Serialize(body);
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await http.SendAsync(req);
                return await DecodeAsync(resp);
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its Timeout as TaskCanceledException, so timeouts end up here
                // with status 0.
                return BackupResult.Fail("连接云端超时", 0);
            }
            catch (HttpRequestException)
            {
                // Transport errors such as DNS or connection failures map to status 0.
                return BackupResult.Fail("无法连接云端（网络不可达或服务端未开启）", 0);
            }
            catch (Exception ex)
            {
                return BackupResult.Fail("云端备份请求失败：" + ex.Message, 0);
            }
        }

        private static async Task<BackupResult> DecodeAsync(HttpResponseMessage resp)
        {
            // The body is read before the status is checked so the error branches can take a msg
            // from it.
            var text = await resp.Content.ReadAsStringAsync();
            var code = (int)resp.StatusCode;
            var result = new BackupResult { StatusCode = code };

            // Status branches run in order: 401, 413, 400, any 5xx, then other non-2xx; each
            // returns with Ok false and the status kept.
            if (code == 401) { result.Error = "未登录或登录已过期，请重新登录"; return result; }
            if (code == 413) { result.Error = "备份内容过大（超过服务端限制）"; return result; }
            if (code == 400)
            {
                result.Error = "请求参数错误" + (string.IsNullOrWhiteSpace(text) ? "" : "：" + ServerMsg(text));
                return result;
            }
            if (code >= 500) { result.Error = $"服务端错误（HTTP {code}），请稍后重试"; return result; }
            if (!resp.IsSuccessStatusCode)
            {
                // ServerMsg gives null when there is no msg field, and appending null adds
                // nothing.
                result.Error = $"云端备份失败（HTTP {code}）" + ServerMsg(text);
                return result;
            }

            try
            {
                // An empty body is parsed as {}, so a bare 2xx counts as success with nothing
                // filled.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                var root = doc.RootElement;
                // A 2xx with ok:false is still a failure, keeping the HTTP status code.
                if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False)
                {
                    result.Error = ServerMsg(text, "服务端返回失败");
                    return result;
                }
                // Numbers outside the long range fail TryGetInt64 and leave DeletedCount at 0.
                if (root.TryGetProperty("deleted", out var delEl) && delEl.ValueKind == JsonValueKind.Number
                    && delEl.TryGetInt64(out var deleted))
                {
                    result.DeletedCount = deleted;
                }
                // A backup key takes precedence; otherwise a root carrying sha256 or raw_size is
                // read as the metadata itself.
                if (root.TryGetProperty("backup", out var backupEl))
                {
                    if (backupEl.ValueKind == JsonValueKind.Null) result.BackupNull = true;
                    else result.Backup = ParseMeta(backupEl);
                }
                else if (root.TryGetProperty("sha256", out _) || root.TryGetProperty("raw_size", out _))
                {
                    // download：信封上层即是备份元信息
                    result.Backup = ParseMeta(root);
                }
                // Items stays null unless items is a JSON array, so an empty array gives an empty
                // list, not null.
                if (root.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
                {
                    result.Items = new List<BackupMeta>();
                    foreach (var el in itemsEl.EnumerateArray())
                        result.Items.Add(ParseMeta(el));
                }
                // Reached for any successful status whose JSON did not say ok:false, whether or
                // not any field was found.
                result.Ok = true;
                return result;
            }
            catch (JsonException)
            {
                // A body that is not valid JSON on a successful status becomes a failure that
                // keeps the status code.
                return BackupResult.Fail("服务端响应不是合法 JSON", code);
            }
        }

        private static BackupMeta ParseMeta(JsonElement e)
        {
            var m = new BackupMeta();
            // A non-object element yields an empty BackupMeta rather than failing.
            if (e.ValueKind != JsonValueKind.Object) return m;
            if (e.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String) m.Kind = kind.GetString();
            if (e.TryGetProperty("slot", out var slot) && slot.ValueKind == JsonValueKind.String) m.Slot = slot.GetString();
            if (e.TryGetProperty("sha256", out var sha) && sha.ValueKind == JsonValueKind.String) m.Sha256 = sha.GetString();
            // Each numeric field keeps its default 0 when missing, of another JSON kind, or
            // outside the long range.
            if (e.TryGetProperty("raw_size", out var size) && size.ValueKind == JsonValueKind.Number
                && size.TryGetInt64(out var sz)) m.SizeBytes = sz;
            if (e.TryGetProperty("versions", out var ver) && ver.ValueKind == JsonValueKind.Number
                && ver.TryGetInt64(out var n)) m.Versions = n;
            if (e.TryGetProperty("updated_at", out var u))
            {
                // A numeric updated_at fills both fields; a string is kept as text and fills
                // UpdatedAtUnix only if it parses as an integer, so "12345" does but text with
                // other characters leaves it 0.
                if (u.ValueKind == JsonValueKind.Number && u.TryGetInt64(out var secs))
                {
                    m.UpdatedAtUnix = secs;
                    m.UpdatedAt = secs.ToString();
                }
                else if (u.ValueKind == JsonValueKind.String)
                {
                    m.UpdatedAt = u.GetString();
                    if (long.TryParse(m.UpdatedAt, out var parsed)) m.UpdatedAtUnix = parsed;
                }
            }
            if (e.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.String) m.Payload = p.GetString();
            return m;
        }

        private static string? ServerMsg(string text, string? fallback = null)
        {
            try
            {
                // A body that fails to parse, a non-object root, or a missing or non-string msg
                // all lead to the fallback.
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.TryGetProperty("msg", out var msg)
                    && msg.ValueKind == JsonValueKind.String)
                    return msg.GetString();
            }
            catch { }
            // Fallback is null unless the caller passed one, as the ok:false branch does.
            return fallback;
        }
    }
}
