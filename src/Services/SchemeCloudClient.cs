/*
 * Talks to the scheme-sharing server over HTTP: it lists and fetches schemes, uploads one, and
 * posts a rating or a report for a scheme id. Each request method first resolves the base address
 * through ReadServer, which uses the registry value or else DefaultServer. It then builds a fresh
 * HttpClient from MakeClient, with the 15-second timeout and the certificate callback, and writes
 * JSON with the shared JsonOpts. Errors inside a request come back as values rather than
 * exceptions: transport failures become short messages through Friendly, and non-success responses
 * take their text from ServerMsg. Upload, rate and report check CloudDataDegraded first; list and
 * detail do not.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace KeyMouseMapper.Services
{
    /// <summary>
    /// Holds no state apart from CloudDataDegraded: each request method creates and disposes its
    /// own client, request and response.
    /// </summary>
    public static class SchemeCloudClient
    {
        /// <summary>
        /// 客户端文件自检未通过时置位：云端上传 / 评价 / 举报直接拒绝。
        /// </summary>
        public static bool CloudDataDegraded { get; set; }

        /// <summary>
        /// Used by ReadServer when the registry holds no usable address.
        /// </summary>
        public static string DefaultServer => ObfStr.Api(0);

        /// <summary>
        /// Key under HKEY_CURRENT_USER that ReadServer reads; RegServerValue names the string value
        /// inside it.
        /// </summary>
        public const string RegPath = "Software\\可玩映射";
        public const string RegServerValue = "CloudServer";

        // ===== DTO =====
        public class CloudScheme
        {
            public int Id { get; set; }
            public string Title { get; set; }
            /// <summary>
            /// Snake-case server keys are mapped explicitly; the other properties rely on
            /// PropertyNameCaseInsensitive in JsonOpts, so a key such as title fills Title.
            /// </summary>
            [JsonPropertyName("author_key")] public string AuthorKey { get; set; }
            [JsonPropertyName("author_name")] public string AuthorName { get; set; }
            public string Game { get; set; }
            public List<string> Tags { get; set; } = new List<string>();
            public string Status { get; set; }
            public int Downloads { get; set; }
            public int Likes { get; set; }
            [JsonPropertyName("raw_size")] public int RawSize { get; set; }
            [JsonPropertyName("created_at")] public long CreatedAt { get; set; }
            public string Payload { get; set; }
        }
        public class SchemeList
        {
            /// <summary>
            /// Paging envelope that ListAsync deserializes; Rows starts as an empty list, so a
            /// response with no rows key still gives a usable list.
            /// </summary>
            public int Total { get; set; }
            public int Page { get; set; }
            public int Size { get; set; }
            public List<CloudScheme> Rows { get; set; } = new List<CloudScheme>();
        }
        public class CloudResult
        {
            /// <summary>
            /// Filled from the response body by ParseResult; only fields present in the JSON are
            /// set, and the rest keep their defaults.
            /// </summary>
            public bool Ok { get; set; }
            public string Error { get; set; }
            public int SchemeId { get; set; }
            public string Status { get; set; }
            public string Sha256 { get; set; }
            public bool Notified { get; set; }

            /// <summary>
            /// Used for local refusals and caught exceptions, where no response exists.
            /// </summary>
            public static CloudResult Fail(string err) => new CloudResult { Ok = false, Error = err };
            public static CloudResult Good() => new CloudResult { Ok = true };
        }

        /// <summary>
        /// 从 CurrentUser\Software\可玩映射 读服务器地址；没有则回退默认。
        /// </summary>
        public static string ReadServer()
        {
            // Any registry error, such as a denied read, falls through to the default address.
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegPath);
                // Only a non-blank string value counts; a missing key, another value type or
                // whitespace falls back. Trimming turns " host// " into "host", because TrimEnd
                // removes every trailing slash.
                if (key?.GetValue(RegServerValue) is string s && !string.IsNullOrWhiteSpace(s))
                    return s.Trim().TrimEnd('/');
            }
            catch { }
            return DefaultServer;
        }

        /// <summary>
        /// Each call gets a new client and handler, and disposing the client also disposes the
        /// handler; the certificate callback and the 15-second Timeout field apply to every
        /// request.
        /// </summary>
        private static HttpClient MakeClient()
        {
            // TLS 证书固定：由 TlsPinner 校验服务端证书。
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = TlsPinner.ValidationCallback,
            };
            var http = new HttpClient(handler) { Timeout = Timeout };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("KewanMapper/1.1");
            return http;
        }

        // ===== 列表 =====
        public static async Task<(SchemeList data, string err)> ListAsync(
            string sort = "new", string game = "", string q = "", int page = 1, int size = 20,
            string kind = "scheme", string? token = null)
        {
            // The address is read on every call, so a registry change takes effect on the next
            // request.
            var baseUrl = ReadServer();
            // Text parameters are escaped, and a null game, q or kind becomes empty or the default
            // kind; page and size go in as plain numbers, e.g. page 2 and size 20 give
            // &page=2&size=20.
            var url = $"{baseUrl}{ObfStr.Api(14)}?sort={Uri.EscapeDataString(sort)}" +
                      $"&game={Uri.EscapeDataString(game ?? "")}&q={Uri.EscapeDataString(q ?? "")}" +
                      $"&kind={Uri.EscapeDataString(kind ?? "scheme")}&page={page}&size={size}";
            try
            {
                using var http = MakeClient();
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // The bearer header is added only for a non-empty token; otherwise the list is
                // requested without authorization.
                if (!string.IsNullOrEmpty(token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await http.SendAsync(req);
                var body = await resp.Content.ReadAsStringAsync();
                // On error, the message is the body's msg or code text, or else "HTTP " plus the
                // status number.
                if (!resp.IsSuccessStatusCode) return (null, ServerMsg(body, "", resp.StatusCode));
                // A success body of null deserializes to null data with an empty error, so callers
                // should check the data as well as err.
                return (JsonSerializer.Deserialize<SchemeList>(body, JsonOpts), "");
            }
            catch (Exception ex) { return (null, Friendly(ex)); }
        }

        // ===== 详情（含 payload）=====
        public static async Task<(CloudScheme scheme, string err)> DetailAsync(int id)
        {
            var baseUrl = ReadServer();
            try
            {
                using var http = MakeClient();
                // Uses the same base path followed by the numeric id, and sends no authorization
                // header.
                using var resp = await http.GetAsync($"{baseUrl}{ObfStr.Api(14)}/{id}");
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return (null, ServerMsg(body, "", resp.StatusCode));
                // The scheme sits inside a wrapper object under the scheme key. A body that parses
                // but lacks that key gets its own message, while malformed JSON is reported
                // through Friendly.
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("scheme", out var node))
                    return (null, "响应缺少 scheme 字段");
                return (JsonSerializer.Deserialize<CloudScheme>(node, JsonOpts), "");
            }
            catch (Exception ex) { return (null, Friendly(ex)); }
        }

        // ===== 上传 =====
        public static async Task<CloudResult> UploadAsync(
            string title, string game, List<string> tags, string authorName, string payload, string cardKey,
            string? token = null, string kind = "scheme")
        {
            // 防篡改：客户端云端调用禁用（文件自检未通过）
            if (CloudDataDegraded) return CloudResult.Fail("客户端文件路径自检未通过：云端上传已降级禁用");
            // A null game, kind, tags, author name or card key is replaced with an empty or
            // default value, so the server receives every key.
            var baseUrl = ReadServer();
            var reqObj = new Dictionary<string, object>
            {
                ["title"] = title,
                ["game"] = game ?? "",
                ["kind"] = kind ?? "scheme",
                ["tags"] = tags ?? new List<string>(),
                ["author_name"] = authorName ?? "",
                ["payload"] = payload,
                ["card_key"] = cardKey ?? "",
            };
            var json = JsonSerializer.Serialize(reqObj, JsonOpts);
            try
            {
                using var http = MakeClient();
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // kind is sent both in the JSON body and as a query parameter.
                using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + ObfStr.Api(14) + "?kind=" + Uri.EscapeDataString(kind ?? "scheme")) { Content = content };
                if (!string.IsNullOrEmpty(token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await http.SendAsync(req);
                var body = await resp.Content.ReadAsStringAsync();
                // The body is parsed whatever the status. A non-JSON or empty body yields an
                // empty result. Ok always follows the HTTP status, never the body.
                var r = ParseResult(body);
                // ServerMsg gets the parsed error as its fallback, so the body's msg or code wins
                // over its error field, and that error field wins over the plain HTTP status.
                if (!resp.IsSuccessStatusCode) { r.Ok = false; r.Error = ServerMsg(body, r.Error, resp.StatusCode); }
                else r.Ok = true;
                return r;
            }
            catch (Exception ex) { return CloudResult.Fail(Friendly(ex)); }
        }


        // ===== 评价（好评/差评）=====

        /// <summary>对一份方案提交评价（好评/差评）。</summary>
        public static async Task<CloudResult> RateAsync(int id, int value, string userKey = "")
        {
            // 防篡改：客户端云端调用禁用（文件自检未通过）
            if (CloudDataDegraded) return CloudResult.Fail("客户端文件路径自检未通过：云端评价已降级禁用");
            var baseUrl = ReadServer();
            // Serialized without JsonOpts, so the anonymous member names value and user_key become
            // the JSON keys exactly as written.
            var reqObj = new { value, user_key = userKey ?? "" };
            var json = JsonSerializer.Serialize(reqObj);
            try
            {
                using var http = MakeClient();
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // The endpoint is the scheme path, then the id, then the suffix from
                // ObfStr.Api(15).
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}{ObfStr.Api(14)}/{id}{ObfStr.Api(15)}");
                req.Content = content;
                // Unlike ListAsync and UploadAsync, the token comes from AccountSession rather
                // than from a parameter; a null or empty token sends no header.
                var tk = AccountSession.Token ?? "";
                if (tk != "") req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tk);
                using var resp = await http.SendAsync(req);
                return await DecodeResult(resp);
            }
            catch (Exception ex) { return CloudResult.Fail(Friendly(ex)); }
        }

        // ===== 举报 =====

        /// <summary>提交一条公共方案违规举报。</summary>
        public static async Task<CloudResult> ReportAsync(int id, string reason, string reporterKey = "")
        {
            // 防篡改：客户端云端调用禁用（文件自检未通过）
            if (CloudDataDegraded) return CloudResult.Fail("客户端文件路径自检未通过：云端举报已降级禁用");
            var baseUrl = ReadServer();
            // A null reason or reporter key becomes an empty string before serialization.
            var reqObj = new { reason = reason ?? "", reporter_key = reporterKey ?? "" };
            var json = JsonSerializer.Serialize(reqObj);
            try
            {
                using var http = MakeClient();
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // Same layout as RateAsync, with the suffix from ObfStr.Api(16).
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}{ObfStr.Api(14)}/{id}{ObfStr.Api(16)}");
                req.Content = content;
                var tk = AccountSession.Token ?? "";
                if (tk != "") req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tk);
                using var resp = await http.SendAsync(req);
                return await DecodeResult(resp);
            }
            catch (Exception ex) { return CloudResult.Fail(Friendly(ex)); }
        }

        // ===== 工具 =====

        private static async Task<CloudResult> DecodeResult(HttpResponseMessage resp)
        {
            var body = await resp.Content.ReadAsStringAsync();
            // Same rule as uploads: Ok comes only from the HTTP status, and a non-JSON or empty
            // body yields an empty result.
            var p = ParseResult(body);
            p.Ok = resp.IsSuccessStatusCode;
            if (!p.Ok) p.Error = ServerMsg(body, p.Error, resp.StatusCode);
            return p;
        }

        private static CloudResult ParseResult(string body)
        {
            // A body of null yields a fresh result, and invalid or empty text throws JsonException
            // and also yields a fresh result, so callers always get an object to set Ok on.
            try { return JsonSerializer.Deserialize<CloudResult>(body, JsonOpts) ?? new CloudResult(); }
            catch (JsonException) { return new CloudResult(); }
        }

        /// <summary>读出后端 {"msg":"..."} 的文案，读不到才退回 code / fallback / HTTP 状态。</summary>
        private static string ServerMsg(string text, string fallback, System.Net.HttpStatusCode code)
        {
            try
            {
                // Parse failures, such as an HTML error page, are swallowed so the fallback chain
                // below still runs.
                using var doc = JsonDocument.Parse(text);
                // Only string values count: with {"msg":5}, msg is skipped and code is tried next.
                if (doc.RootElement.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String)
                    return m.GetString()!;
                if (doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                    return c.GetString()!;
            }
            catch { }
            // Example: a 502 with a non-JSON body and no fallback returns "HTTP 502".
            return string.IsNullOrWhiteSpace(fallback) ? "HTTP " + ((int)code) : fallback;
        }

        private static string Friendly(Exception ex)
        {
            // A TaskCanceledException here comes from the 15-second Timeout expiring; any other
            // exception type keeps its own message after the prefix.
            return ex switch
            {
                TaskCanceledException => "连接云端超时",
                HttpRequestException => "无法连接云端（网络不可达或服务端未开启）",
                _ => "云端请求失败：" + ex.Message
            };
        }

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Case-insensitive matching lets lower-case server keys such as total and rows fill the
        /// PascalCase properties; null properties are left out when writing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
    }

}
