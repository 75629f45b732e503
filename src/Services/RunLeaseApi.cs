/*
 * Sends lease and v2 ticket requests as JSON POST bodies through one shared HttpClient and reads
 * replies into typed data classes. Each public call builds a dictionary body, turning null strings
 * into empty ones, and passes it to SendAsync. SendAsync adds the bearer token and device id as
 * headers. Request, transport and parse failures come back as a tuple with null data and an
 * explanatory err, where httpStatus is 0 if no response arrived. ErrText turns a server code and
 * message into text for the player, preferring the server's own message.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace KeyMouseMapper.Services
{
    /// <summary>
    /// 运行租约接口：取租约、释放租约，以及 v2 运行票据的开始 / 完成 / 续期。
    /// </summary>
    public static class RunLeaseApi
    {
        /// <summary>
        /// This applies to the whole request through HttpClient.Timeout. When it expires, the
        /// request fails with TaskCanceledException, which Friendly reports as a timeout.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(12);
        /// <summary>
        /// These options are passed only to Deserialize, so they govern reading responses; property
        /// names match regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        /// <summary>
        /// A single client is created at type initialization and reused by every call, so
        /// connections can be reused.
        /// </summary>
        private static readonly HttpClient SharedClient = MakeClient();

        private static HttpClient MakeClient()
        {
            // Every request this client makes has its server certificate judged by
            // TlsPinner.ValidationCallback.
            var c = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = TlsPinner.ValidationCallback,
            }) { Timeout = Timeout };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("BrisatiaMapper/1.1-R56");
            return c;
        }

        /// <summary>
        /// Reply to the lease call. When Ok is false, Code and Msg carry the reason that ErrText
        /// renders. RenewAfter is read by RunLeaseClient to schedule the next renewal.
        /// </summary>
        public class LeaseData
        {
            [JsonPropertyName("ok")] public bool Ok { get; set; }
            [JsonPropertyName("lease")] public string? Lease { get; set; }
            [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
            [JsonPropertyName("renew_after")] public int RenewAfter { get; set; }
            [JsonPropertyName("ttl")] public int Ttl { get; set; }
            [JsonPropertyName("server_time")] public long ServerTime { get; set; }
            [JsonPropertyName("code")] public string? Code { get; set; }
            [JsonPropertyName("msg")] public string? Msg { get; set; }
        }

        /// <summary>
        /// Reply to the release call; it has the same ok/code/msg shape as the other replies.
        /// </summary>
        public class ReleaseData
        {
            [JsonPropertyName("ok")] public bool Ok { get; set; }
            [JsonPropertyName("code")] public string? Code { get; set; }
            [JsonPropertyName("msg")] public string? Msg { get; set; }
        }

        public static Task<(LeaseData data, string err, int httpStatus)> LeaseAsync(
            string token, string reqB64, string deviceId, string buildId, string engineSha256,
            string[]? features = null)
        {
            var body = new System.Collections.Generic.Dictionary<string, object> {
                ["req"] = reqB64 ?? "",
                ["device_id"] = deviceId ?? "",
                ["build_id"] = buildId ?? "",
                ["engine_sha256"] = engineSha256 ?? "",
            };
            // The key is added only when at least one feature is given, so null and an empty array
            // produce the same body.
            if (features != null && features.Length > 0) body["features"] = features;
            return SendAsync<LeaseData>(HttpMethod.Post, ObfStr.Api(9), body, token, deviceId);
        }

        public static Task<(ReleaseData data, string err, int httpStatus)> ReleaseAsync(string token, string deviceId)
        {
            var body = new System.Collections.Generic.Dictionary<string, object>
            {
                ["device_id"] = deviceId ?? "",
            };
            // The device id travels both in the body and in the X-Device-Id header.
            return SendAsync<ReleaseData>(HttpMethod.Post, ObfStr.Api(10), body, token, deviceId);
        }

        // ----- v2 票据 -----
        public class V2StartData
        {
            /// <summary>
            /// Reply to the v2 start step. SessionId and Nonce from it are what V2CompleteAsync
            /// sends back.
            /// </summary>
            [JsonPropertyName("ok")] public bool Ok { get; set; }
            [JsonPropertyName("session_id")] public string? SessionId { get; set; }
            [JsonPropertyName("nonce")] public string? Nonce { get; set; }
            [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
            [JsonPropertyName("server_time")] public long ServerTime { get; set; }
            [JsonPropertyName("alg")] public string? Alg { get; set; }
            [JsonPropertyName("code")] public string? Code { get; set; }
            [JsonPropertyName("msg")] public string? Msg { get; set; }
        }
        /// <summary>
        /// Shared by the complete and renew steps, both of which return a ticket with its lifetime.
        /// </summary>
        public class V2TicketData
        {
            [JsonPropertyName("ok")] public bool Ok { get; set; }
            [JsonPropertyName("ticket")] public string? Ticket { get; set; }
            [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
            [JsonPropertyName("renew_after")] public int RenewAfter { get; set; }
            [JsonPropertyName("server_time")] public long ServerTime { get; set; }
            [JsonPropertyName("code")] public string? Code { get; set; }
            [JsonPropertyName("msg")] public string? Msg { get; set; }
        }

        public static Task<(V2StartData data, string err, int httpStatus)> V2StartAsync(
            string token, string deviceId, string account, string buildId, string engineSha, string uiSha, string clientVersion)
        {
            var body = new System.Collections.Generic.Dictionary<string, object>
            {
                ["account"] = account ?? "", ["device_id"] = deviceId ?? "",
                ["build_id"] = buildId ?? "", ["engine_sha"] = engineSha ?? "",
                ["ui_sha"] = uiSha ?? "", ["client_version"] = clientVersion ?? "",
            };
            // First v2 step. It only opens a session; no ticket is issued yet.
            return SendAsync<V2StartData>(HttpMethod.Post, ObfStr.Api(11), body, token, deviceId);
        }

        public static Task<(V2TicketData data, string err, int httpStatus)> V2CompleteAsync(
            string token, string deviceId, string sessionId, string nonce, string buildId, string engineSha,
            string uiSha, long clientTime, string signature)
        {
            var body = new System.Collections.Generic.Dictionary<string, object>
            {
                ["session_id"] = sessionId ?? "", ["nonce"] = nonce ?? "",
                ["device_id"] = deviceId ?? "", ["build_id"] = buildId ?? "",
                ["engine_sha"] = engineSha ?? "", ["ui_sha"] = uiSha ?? "",
                ["client_time"] = clientTime, ["signature"] = signature ?? "",
            };
            // Second v2 step. clientTime is serialized as a JSON number, and signature is sent as
            // given.
            return SendAsync<V2TicketData>(HttpMethod.Post, ObfStr.Api(12), body, token, deviceId);
        }

        public static Task<(V2TicketData data, string err, int httpStatus)> V2RenewAsync(
            string token, string deviceId, string ticket, string buildId, string engineSha, string uiSha, long clientTime)
        {
            var body = new System.Collections.Generic.Dictionary<string, object>
            {
                ["ticket"] = ticket ?? "", ["device_id"] = deviceId ?? "",
                ["build_id"] = buildId ?? "", ["engine_sha"] = engineSha ?? "",
                ["ui_sha"] = uiSha ?? "", ["client_time"] = clientTime,
            };
            // Renewal presents the existing ticket instead of repeating the start/complete
            // exchange.
            return SendAsync<V2TicketData>(HttpMethod.Post, ObfStr.Api(13), body, token, deviceId);
        }

        private static async Task<(T? data, string err, int httpStatus)> SendAsync<T>(
            HttpMethod method, string path, object? body, string token, string deviceId) where T : class
        {
            // No request is made here. Status 0 is the same value a transport failure returns, so
            // only err tells the two apart.
            if (!AccountApi.EnableNetwork)
                return (null, "测试模式已禁网", 0);

            // The base address from ReadServer and the path are simply concatenated. This line
            // sits outside the try, so an exception from ReadServer reaches the caller.
            var url = SchemeCloudClient.ReadServer() + path;
            try
            {
                using var req = new HttpRequestMessage(method, url);
                if (!string.IsNullOrEmpty(token))
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                if (!string.IsNullOrEmpty(deviceId))
                    req.Headers.Add("X-Device-Id", deviceId);
                if (body != null)
                    req.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");

                using HttpResponseMessage resp = await SharedClient.SendAsync(req);
                // The body is read whatever the status code. A 401 carrying JSON still returns
                // data along with 401, so callers must check both httpStatus and Ok.
                string text = await resp.Content.ReadAsStringAsync();
                T? data;
                try { data = System.Text.Json.JsonSerializer.Deserialize<T>(text, JsonOpts); }
                catch { return (null, "服务端响应格式异常", (int)resp.StatusCode); }
                // A literal JSON null deserializes to null and ends up here.
                if (data == null) return (null, "服务端返回为空", (int)resp.StatusCode);
                return (data, "", (int)resp.StatusCode);
            }
            catch (Exception ex)
            {
                return (null, Friendly(ex), 0);
            }
        }

        /// <summary>
        /// Cancellation is tested first because timeouts arrive as TaskCanceledException. Any other
        /// exception's own message is passed through.
        /// </summary>
        private static string Friendly(Exception ex) => ex switch
        {
            TaskCanceledException or OperationCanceledException => "请求超时（服务端没有及时响应）",
            HttpRequestException => "网络不可用或服务端连不上",
            _ => ex.Message,
        };

        /// <summary>租约服务端错误码转玩家话术。</summary>
        public static string ErrText(string? code, string? msg)
        {
            // A non-blank server message always wins. A blank code gives generic text, and an
            // unknown code is returned as it is.
            if (!string.IsNullOrWhiteSpace(msg)) return msg;
            return code switch
            {
                "LEASE_OFF" => "服务端未开启运行租约通道，请联系管理员",
                "LEASE_MALFORMED" => "客户端请求参数异常（请重新下载安装）",
                "LEASE_DENIED_BUILD_UNKNOWN" => "客户端版本不受支持，请重新下载安装",
                "LEASE_DENIED_BUILD_REVOKED" => "该版本已停止服务，请下载最新版本",
                "LEASE_DENIED_ENGINE_HASH" => "客户端引擎校验失败，请重新下载安装",
                "LEASE_DENIED_FEATURES" => "该版本未授权部分功能，请更新到最新版",
                "LEASE_DENIED_DEVICE" => "设备指纹不一致，请重新登录",
                "UNAUTHORIZED" => "登录已过期，请重新登录",
                "NOT_CARD_USER" => "账号无权限或已到期，请续时",
                "LEASE_INTERNAL" => "服务端内部错误，请稍后重试",
                _ => string.IsNullOrWhiteSpace(code) ? "取运行租约失败" : code,
            };
        }
    }
}
