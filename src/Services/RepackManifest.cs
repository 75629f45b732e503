using System.Text.Json;

namespace KeyMouseMapper.Services;

/// <summary>发布清单 build_manifest.json（snake_case 键），由发布方签名。</summary>
public sealed class RepackManifest
{
    public string? BuildId { get; set; }
    /// <summary>"single-file" 或多文件包。</summary>
    public string? PackageType { get; set; }
    /// <summary>"signed-required" / "unsigned-allowed"。</summary>
    public string? SignaturePolicy { get; set; }
    public string? SignatureSubject { get; set; }
    public string? Algorithm { get; set; }
    public string? Signature { get; set; }
    public string? Carrier { get; set; }
    public string? UiDll { get; set; }
    public string? UiSha { get; set; }
    public string? EngineSha { get; set; }
    public string? EngineBlobSha { get; set; }
    public string? ResourceHash { get; set; }
    public int FileCount { get; set; }
    public int RuntimeFileCount { get; set; }
    public int FileCountTolerance { get; set; }
    public List<string> ForbiddenFiles { get; set; } = new();
    public List<string> ForbiddenKeywords { get; set; } = new();
    public List<string> AllowedFiles { get; set; } = new();

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>空白或解析不了返回 null。</summary>
    public static RepackManifest? TryLoadText(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var m = JsonSerializer.Deserialize<RepackManifest>(json, JsonOpts);
            if (m == null) return null;
            m.ForbiddenFiles ??= new();
            m.ForbiddenKeywords ??= new();
            m.AllowedFiles ??= new();
            return m;
        }
        catch { return null; }
    }

    /// <summary>
    /// 校验发布方签名。本构建不含发布方的验证公钥，签名无从验证，因此一律判为不通过并说明原因。
    /// </summary>
    public bool VerifySignature(out string error)
    {
        error = string.IsNullOrWhiteSpace(Signature)
            ? "发布清单没有签名"
            : "发布清单签名无法验证：本构建不含发布方的验证公钥（算法 " + (string.IsNullOrEmpty(Algorithm) ? "未声明" : Algorithm) + "）";
        return false;
    }
}
