/*
 * Talks to the account server over HTTPS and keeps the login token on disk. Each public request
 * method builds a path from ObfStr.Api and a body through Body, then goes through SendAsync.
 * SendAsync uses one shared HttpClient whose certificate check is TlsPinner's, sends JSON with an
 * optional Bearer token, and turns every failure into an error string instead of throwing.
 * Register, login and the me query also send the device id, device name and BuildId, a cached hash
 * of the program's own files. SaveToken, LoadToken and ClearToken share one DPAPI-encrypted file
 * under the roaming AppData folder and report IO or DPAPI failures through LastPersistenceError.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace KeyMouseMapper.Services;

/// <summary>
/// 卡密账号客户端 —— 可玩映射(WM)的「账号/授权」通道（.NET）
///
/// 真相源在服务端。本类只做三件事:
///   ① 调服务端接口（注册/登录/Token校验/兑换卡密/资料）
///   ② 把登录 token 用 Windows DPAPI 加密落盘（绑当前 Windows 账户，换账户解不开）
///   ③ 把网络错误翻译成人话
///
/// 设计要点：
///   · 全部 async
///   · 任何网络异常都不向上抛，统一返回带 Msg 的失败结果
/// </summary>
public static class AccountApi
{
    public const long PermanentEpoch = 4102444800L;

    /// <summary>
    /// Cache for BuildId: null means not computed yet. An empty string is cached too, so a failed
    /// hash is not retried.
    /// </summary>
    private static string? _buildId;

    /// <summary>
    /// When false, SendAsync returns the test-mode error at once and no request is made by any API
    /// method here.
    /// </summary>
    public static bool EnableNetwork = true;

    /// <summary>
    /// Requests do not read this; SendAsync takes its base URL from SchemeCloudClient.ReadServer.
    /// </summary>
    public static string DefaultServer => ObfStr.Api(0);

    public static Task<(NoticeEnvelope? Env, string Error)> NoticeAsync()
        => SendAsync<NoticeEnvelope>(HttpMethod.Get, ObfStr.Api(1), null);

    public static Task<(EmailCodeData? Data, string Error)> RegisterEmailCodeAsync(string email)
        => SendAsync<EmailCodeData>(HttpMethod.Post, ObfStr.Api(2),
            Body(("email", email)));

    /// <summary>
    /// Optional arguments left null are dropped by Body and so never sent, while the device fields
    /// and build id are always attached.
    /// </summary>
    public static Task<(AccountData? Data, string Error)> RegisterAsync(string username, string password,
            string? nickname = null, string? birth = null, string? email = null, string? emailCode = null)
        => SendAsync<AccountData>(HttpMethod.Post, ObfStr.Api(3),
            Body(("username", username), ("password", password), ("nickname", nickname), ("birth", birth),
                 ("device_id", DeviceId.Value), ("device_name", DeviceId.Name),
                 ("email", email), ("email_code", emailCode), ("client_build_id", BuildId)));

    public static Task<(AccountData? Data, string Error)> LoginAsync(string username, string password)
        => SendAsync<AccountData>(HttpMethod.Post, ObfStr.Api(4),
            Body(("username", username), ("password", password),
                 ("device_id", DeviceId.Value), ("device_name", DeviceId.Name), ("client_build_id", BuildId)));

    /// <summary>
    /// Builds the body as a plain dictionary rather than through Body and passes the token, which
    /// becomes a Bearer header.
    /// </summary>
    public static Task<(TouchResult? Data, string Error)> SessionTouchAsync(string token)
        => SendAsync<TouchResult>(HttpMethod.Post, ObfStr.Api(17),
            new Dictionary<string, object?> { ["device_id"] = DeviceId.Value }, token);

    /// <summary>
    /// The escaped device id is concatenated straight onto the Api(5) string, so that string has to
    /// end where the device-id value begins; the name and build id follow as further query
    /// parameters, each URL-escaped.
    /// </summary>
    public static Task<(AccountData? Data, string Error)> MeAsync(string token)
        => SendAsync<AccountData>(HttpMethod.Get, $"{ObfStr.Api(5)}{Uri.EscapeDataString(DeviceId.Value)}&device_name={Uri.EscapeDataString(DeviceId.Name)}&client_build_id={Uri.EscapeDataString(BuildId)}", null, token);

    /// <summary>
    /// Hashes KeyMouseMapper.dll and wm_engine.dll from the base directory and then the host
    /// executable, in that order, through one SHA-256, so the digest covers their bytes
    /// concatenated. The hex digest is cut to its first 16 characters (8 bytes) and lowercased,
    /// e.g. a digest starting 3F-A0-… gives "3fa0…". If none of the files exists, or any read
    /// throws, the id is the empty string.
    /// </summary>
    public static string BuildId
    {
        get
        {
            if (_buildId != null) return _buildId;
            try
            {
                var sha = SHA256.Create();
                void HashFile(string path)
                {
                    var b = File.ReadAllBytes(path);
                    // TransformBlock with a null output buffer only updates the running hash;
                    // nothing is finished until TransformFinalBlock below.
                    sha.TransformBlock(b, 0, b.Length, null, 0);
                }
                try
                {
                    var baseDir = AppContext.BaseDirectory;
                    var any = false;
                    foreach (var fn in new[] { "KeyMouseMapper.dll", "wm_engine.dll" })
                    {
                        var p = Path.Combine(baseDir, fn);
                        if (File.Exists(p)) { HashFile(p); any = true; }
                    }
                    var exe = Environment.ProcessPath; // 宿主 exe
                    if (!string.IsNullOrEmpty(exe) && File.Exists(exe)) { HashFile(exe); any = true; }
                    // The empty final block closes the hash so sha.Hash becomes readable; it runs
                    // even when no file was found.
                    sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    _buildId = any
                        ? BitConverter.ToString(sha.Hash ?? Array.Empty<byte>()).Replace("-", "")[..16].ToLowerInvariant()
                        : "";
                }
                finally { sha?.Dispose(); }
            }
            catch { _buildId = ""; }
            return _buildId;
        }
    }
    /// <summary>
    /// The card string is sent as given; server codes such as CARD_INVALID or REDEEMED come back in
    /// RedeemResult and can be turned into text with ErrText.
    /// </summary>
    public static Task<(RedeemResult? Data, string Error)> RedeemAsync(string token, string card)
        => SendAsync<RedeemResult>(HttpMethod.Post, ObfStr.Api(6),
            Body(("card", card)), token);

    /// <summary>
    /// Passing null for nickname or birth leaves that field out of the body, whereas an empty
    /// string is sent.
    /// </summary>
    public static Task<(AccountData? Data, string Error)> ProfileAsync(string token, string? nickname, string? birth)
        => SendAsync<AccountData>(HttpMethod.Post, ObfStr.Api(7),
            Body(("nickname", nickname), ("birth", birth)), token);

    /// <summary>上传会话级公钥，换取封印规则包。
    /// textCrcHex 可选，留空则不发送。</summary>
    public static Task<(SealData? Data, string Error)> SealSessionAsync(string token, string ephPubB64,
            string? textCrcHex = null)
    {
        var entries = new List<(string k, object? v)> { ("eph_pub", ephPubB64) };
        if (!string.IsNullOrEmpty(textCrcHex)) entries.Add(("text_crc", textCrcHex));
        return SendAsync<SealData>(HttpMethod.Post, ObfStr.Api(8),
            Body(entries.ToArray()), token);
    }

    // ---------------- 请求体 / 发送 ----------------

    private static Dictionary<string, object?> Body(params (string k, object? v)[] kv)
    {
        // Keys keep their given spelling because SendAsync serializes the dictionary with default
        // options; a repeated key keeps its last non-null value.
        var d = new Dictionary<string, object?>();
        foreach (var (k, v) in kv)
        {
            // null 视为"未提供此项"，服务端按可选处理。
            if (v is not null) d[k] = v;
        }
        return d;
    }

    /// <summary>
    /// Read by MakeClient during type initialization, so it must stay declared above SharedClient;
    /// an uninitialized zero TimeSpan would make the HttpClient.Timeout setter throw.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Used only for responses; case-insensitive matching lets JSON keys like ok or token fill the
    /// attribute-free Ok and Token properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        // 响应里偶尔有 null 字段（如 nickname=null），用可空属性吸收，反序列化不会因非法 null 而抛。
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>HttpClient 是重量级对象，全局复用一份而非每次请求都 new。</summary>
    private static readonly HttpClient SharedClient = MakeClient();

    /// <summary>
    /// Extra entropy for DPAPI: data protected with it unprotects only when the same bytes are
    /// passed, so changing it makes existing account.dat files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("KewanMapper.Account.Token.v1");

    // 证书校验交给 TlsPinner
    private static HttpClient MakeClient()
    {
        var handler = new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = TlsPinner.ValidationCallback }
        };
        // Requests slower than Timeout are cancelled and surface as TaskCanceledException, which
        // Friendly reports as a timeout.
        var client = new HttpClient(handler) { Timeout = Timeout };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("KewanMapper/1.1");
        return client;
    }

    /// <summary>
    /// The HTTP status code is not checked: any body, an error reply included, is deserialized into
    /// T, so callers read Ok, Code and Msg from the returned data. The error string is empty only
    /// when data is non-null.
    /// </summary>
    private static async Task<(T? Data, string Error)> SendAsync<T>(
        HttpMethod method, string path, object? body, string? token = null)
    {
        if (!EnableNetwork) return (default, "测试模式已禁网");
        // The base URL is read anew on each call and joined to path by plain concatenation, so one
        // side has to supply the slash.
        var baseUrl = SchemeCloudClient.ReadServer();
        var url = baseUrl + path;
        try
        {
            var http = SharedClient;
            using var req = new HttpRequestMessage(method, url);
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // A null body sends no content at all, as the GET requests do.
            if (body is not null)
                req.Content = new StringContent(
                    JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            using var resp = await http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            T? data;
            try
            {
                // A body that is not JSON matching T, such as an HTML error page, throws here and
                // is reported as a format error rather than a network error.
                data = JsonSerializer.Deserialize<T>(text, JsonOpts);
            }
            catch
            {
                return (default, "服务端响应格式异常");
            }
            // A literal JSON null deserializes to null without throwing.
            if (data is null) return (default, "服务端返回为空");
            return (data, "");
        }
        catch (Exception ex)
        {
            return (default, Friendly(ex));
        }
    }

    /// <summary>把服务端返回的 code 翻译成给用户看的中文。msg 非空时直接返回 msg。</summary>
    public static string ErrText(string? code, string? msg, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(msg)) return msg; // 服务端已下发友好的中文消息
        // Fallback is used only when both msg and code are blank; an unrecognized code is shown
        // raw through the default arm.
        if (string.IsNullOrWhiteSpace(code)) return fallback;
        return code switch
        {
            "UNAUTHORIZED"        => "用户名或密码错误",
            "CARD_INVALID"       => "卡密无效（不存在 / 已吊销 / 已过期）",
            "REDEEMED"           => "这张卡密已被核销过",
            "ENGINE_VERSION_UNTRUSTED" => "客户端版本不受支持，请重新下载安装",
            "EMAIL_CODE_INVALID" => "邮箱验证码错误或已过期，请重新获取后重试",
            "EMAIL_FORMAT_INVALID" => "邮箱格式不正确",
            "EMAIL_TAKEN"          => "该邮箱已被其它账号使用",
            "EMAIL_LIMIT"          => "该邮箱今日验证码发送次数已达上限，请明天再试",
            "RATE_LIMITED"       => "操作过于频繁，请稍后再试",
            _ => code
        };
    }

    /// <summary>
    /// HttpClient's own timeout arrives as TaskCanceledException; DNS, connection and TLS failures
    /// arrive as HttpRequestException.
    /// </summary>
    private static string Friendly(Exception ex) => ex switch
    {
        TaskCanceledException => "连接超时（网络不稳或服务端无响应）",
        HttpRequestException => "连不上服务端，请检查网络后重试",
        _ => "网络请求失败：" + ex.Message
    };

    /// <summary>最近一次持久化/读取时的底层错误。</summary>
    public static string? LastPersistenceError { get; private set; }

    /// <summary>
    /// 保存登录 token + 到期时间(session_exp, Unix 秒)。
    ///
    /// 写入语义：先写 .tmp，删除旧 account.dat 后再 File.Move 到位。
    /// DPAPI/IO 异常记录到 <see cref="LastPersistenceError"/>；Load 亦然。
    /// </summary>
    public static void SaveToken(string token, string username, long sessionExp = -1L)
    {
        // Cleared first, so a null value after the call means this save succeeded.
        LastPersistenceError = null;
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "可玩映射");
            Directory.CreateDirectory(dir);
            var obj = new Dictionary<string, string>
            {
                ["token"] = token ?? "",
                ["username"] = username ?? ""
            };
            // Any non-negative value is written, zero included; only a negative one triggers the
            // carry-over below. E.g. SaveToken(t, u) with a stored session_exp of 12345 writes
            // 12345 again, while a stored 0 or an unreadable file writes none.
            if (sessionExp >= 0L) obj["session_exp"] = sessionExp.ToString();
            else
            {
                // 调用方未传入到期时间(sessionExp<0)时,保留既有的过期时间,不写 0。
                var (_, _, existing) = LoadToken();
                // A failed read of the old file only loses its expiry; it is not this save's error.
                LastPersistenceError = null;
                if (existing > 0L) obj["session_exp"] = existing.ToString();
            }
            var json = JsonSerializer.Serialize(obj);
            // Serialized as a string-to-string map, matching what LoadToken deserializes;
            // session_exp is stored as decimal text.
            var enc = Dpapi.Protect(Encoding.UTF8.GetBytes(json), Entropy);
            var tmp = Path.Combine(dir, "account.dat.tmp");
            File.WriteAllBytes(tmp, enc);
            var final = Path.Combine(dir, "account.dat");
            // File.Move in this form does not overwrite an existing target, so the old file is
            // deleted first.
            if (File.Exists(final)) File.Delete(final);
            File.Move(tmp, final);
        }
        catch (Exception ex)
        {
            LastPersistenceError = "保存登录态失败：" + ex.Message;
            // 不向上抛 — 上层通过 LastPersistenceError 取得根因
        }
    }

    /// <summary>
    /// Every failure path yields ("", "", 0) rather than nulls. A missing file returns that without
    /// touching LastPersistenceError, and a successful read does not clear an earlier error.
    /// </summary>
    public static (string? Token, string? Username, long SessionExp) LoadToken()
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "可玩映射", "account.dat");
            if (!File.Exists(path)) return ("", "", 0);
            var data = File.ReadAllBytes(path);
            var plain = Dpapi.Unprotect(data, Entropy);
            var obj = JsonSerializer.Deserialize<Dictionary<string, string>>(
                Encoding.UTF8.GetString(plain));
            string? token = "", user = "";
            long exp = 0;
            if (obj is not null)
            {
                // TryGetValue sets the out value to null when the key is absent; the ?? "" on
                // return turns that back into an empty string.
                obj.TryGetValue("token", out token);
                obj.TryGetValue("username", out user);
                // A missing or non-numeric session_exp leaves exp at 0.
                if (obj.TryGetValue("session_exp", out var se) && long.TryParse(se, out var v)) exp = v;
            }
            return (token ?? "", user ?? "", exp);
        }
        catch (Exception ex)
        {
            // 留下根因而不是静默
            LastPersistenceError = "读取登录态失败：" + ex.Message;
            return ("", "", 0);
        }
    }

    /// <summary>
    /// Deletes the token file and swallows any error, so a failed delete is not reported anywhere.
    /// </summary>
    public static void ClearToken()
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "可玩映射", "account.dat");
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// Wraps CryptProtectData and CryptUnprotectData from crypt32. Each call copies its inputs into
    /// unmanaged memory, and every buffer, including the one DPAPI returns, is released with
    /// LocalFree.
    /// </summary>
    private static class Dpapi
    {
        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref Blob pDataIn, nint szDataDescr, ref Blob pOptionalEntropy,
            nint pvReserved, nint pPromptStruct, uint dwFlags, ref Blob pDataOut);

        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref Blob pDataIn, nint ppszDataDescr, ref Blob pOptionalEntropy,
            nint pvReserved, nint pPromptStruct, uint dwFlags, ref Blob pDataOut);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint LocalFree(nint h);

        private const uint CRYPTPROTECT_UI_FORBIDDEN = 0x01;

        /// <summary>
        /// Same layout as the Win32 DATA_BLOB: a byte count followed by a pointer.
        /// </summary>
        private struct Blob { public int cbData; public nint pbData; }

        /// <summary>
        /// Marshal.AllocHGlobal allocates with LocalAlloc on Windows, which makes LocalFree the
        /// matching release for these buffers.
        /// </summary>
        private static Blob ToBlob(byte[] data)
        {
            var p = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length);
            System.Runtime.InteropServices.Marshal.Copy(data, 0, p, data.Length);
            return new Blob { cbData = data.Length, pbData = p };
        }

        /// <summary>
        /// The output buffer is allocated by DPAPI; it is freed even if the copy throws.
        /// </summary>
        private static byte[] FromBlobAndFree(ref Blob b)
        {
            try
            {
                var bytes = new byte[b.cbData];
                System.Runtime.InteropServices.Marshal.Copy(b.pbData, bytes, 0, b.cbData);
                return bytes;
            }
            finally
            {
                LocalFree(b.pbData);
            }
        }

        public static byte[] Protect(byte[] plain, byte[] entropy)
        {
            var inBlob = ToBlob(plain);
            var entBlob = ToBlob(entropy);
            var outBlob = new Blob();
            try
            {
                // CRYPTPROTECT_UI_FORBIDDEN makes the call fail instead of showing a prompt. The
                // error code is read right after the failed call, before another call can
                // overwrite it.
                if (!CryptProtectData(ref inBlob, 0, ref entBlob, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, ref outBlob))
                    throw new System.ComponentModel.Win32Exception(
                        System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "DPAPI 加密失败");
                return FromBlobAndFree(ref outBlob);
            }
            finally
            {
                // The input buffers are freed on both paths, including after the throw above.
                LocalFree(inBlob.pbData);
                LocalFree(entBlob.pbData);
            }
        }

        public static byte[] Unprotect(byte[] prot, byte[] entropy)
        {
            var inBlob = ToBlob(prot);
            var entBlob = ToBlob(entropy);
            var outBlob = new Blob();
            try
            {
                // A file written under another Windows account or with different Entropy fails
                // here; LoadToken turns the exception into LastPersistenceError.
                if (!CryptUnprotectData(ref inBlob, 0, ref entBlob, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, ref outBlob))
                    throw new System.ComponentModel.Win32Exception(
                        System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "DPAPI 解密失败");
                return FromBlobAndFree(ref outBlob);
            }
            finally
            {
                LocalFree(inBlob.pbData);
                LocalFree(entBlob.pbData);
            }
        }
    }

    /// <summary>
    /// Snake_case keys need explicit names because case-insensitive matching does not map
    /// underscores.
    /// </summary>
    public class RedeemRec
    {
        [JsonPropertyName("card_no")] public string? CardNo { get; set; }
        [JsonPropertyName("added_secs")] public long AddedSecs { get; set; }
        [JsonPropertyName("redeemed_at")] public long RedeemedAt { get; set; }
    }

    /// <summary>
    /// Code and Msg can be passed to ErrText to get user-facing text, as with the other result
    /// types.
    /// </summary>
    public class TouchResult
    {
        public bool Ok { get; set; }
        [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
        [JsonPropertyName("server_time")] public long ServerTime { get; set; }
        public string? Code { get; set; }
        public string? Msg { get; set; }
    }

    public class AccountData
    {
        public bool Ok { get; set; }
        public string? Token { get; set; }
        public string? Username { get; set; }
        public string? Nickname { get; set; }
        public string? Birth { get; set; }
        [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
        public bool Permanent { get; set; }
        public string? Status { get; set; }
        [JsonPropertyName("server_time")] public long ServerTime { get; set; }
        [JsonPropertyName("agent_contact")] public string? AgentContact { get; set; }
        /// <summary>
        /// Starts as an empty list, so a reply without redeems still gives callers a list to
        /// enumerate.
        /// </summary>
        public List<RedeemRec> Redeems { get; set; } = new();
        public string? Code { get; set; }
        public string? Msg { get; set; }
    }

    public class RedeemResult
    {
        public bool Ok { get; set; }
        [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
        public bool Permanent { get; set; }
        [JsonPropertyName("added_days")] public int AddedDays { get; set; }
        [JsonPropertyName("card_no")] public string? CardNo { get; set; }
        public string? Username { get; set; }
        [JsonPropertyName("server_time")] public long ServerTime { get; set; }
        public string? Code { get; set; }
        public string? Msg { get; set; }
    }

    public class EmailCodeData
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("expires_in")]   public int ExpiresIn   { get; set; }
        [JsonPropertyName("resend_after")] public int ResendAfter { get; set; }
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("msg")]  public string? Msg  { get; set; }
    }

    /// <summary>远程公告（notice 的 data 部分）。</summary>
    public class NoticeData
    {
        [JsonPropertyName("id")]         public long    Id        { get; set; }
        [JsonPropertyName("content")]    public string? Content   { get; set; }
        [JsonPropertyName("updated_at")] public long    UpdatedAt { get; set; }
    }
    /// <summary>
    /// Notice stays null when the reply carries no notice object.
    /// </summary>
    public class NoticeEnvelope
    {
        [JsonPropertyName("ok")]     public bool        Ok      { get; set; }
        [JsonPropertyName("notice")] public NoticeData? Notice  { get; set; }
        [JsonPropertyName("code")]   public string?     Code    { get; set; }
        [JsonPropertyName("msg")]    public string?     Msg     { get; set; }
    }

    public class SealData
    {
        public bool Ok { get; set; }
        public string? Ticket { get; set; }
        public string? Vault { get; set; }
        [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
        public string? Code { get; set; }
        public string? Msg { get; set; }
    }
}
