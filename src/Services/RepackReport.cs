using System.Text;

namespace KeyMouseMapper.Services;

/// <summary>重打包检测的一次结论（由 <see cref="RepackGuard"/> 填写）。只有 Failures 决定 Ok。</summary>
public sealed class RepackReport
{
    public string Root { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public string ManifestSource { get; set; } = "none";
    public string BuildId { get; set; } = "";
    public string PackageType { get; set; } = "";
    public string SignaturePolicy { get; set; } = "";
    public string SignatureState { get; set; } = "";
    public string DetectedUiSha { get; set; } = "";
    public string DetectedEngineSha { get; set; } = "";
    public string DetectedResourceHash { get; set; } = "";
    public bool Enabled { get; set; }
    public bool Ok { get; set; }
    public int FileCount { get; set; }
    public int ExpectedFileCount { get; set; }
    public int SkippedTempFiles { get; set; }
    public List<string> Failures { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> ForbiddenHits { get; } = new();
    public List<string> ExtraExecutables { get; } = new();

    /// <summary>一行摘要（日志用）。</summary>
    public string Summary =>
        $"清单 {ManifestSource} · 构建 {(string.IsNullOrEmpty(BuildId) ? "-" : BuildId)} · 文件 {FileCount}/{ExpectedFileCount}" +
        $" · 失败 {Failures.Count} · 警告 {Warnings.Count}" + (Failures.Count > 0 ? " · 首项：" + Failures[0] : "");

    /// <summary>给消息框看的多行文字：先列异常，再列提示。</summary>
    public string ToDisplay()
    {
        var sb = new StringBuilder();
        foreach (var f in Failures) sb.Append("· ").AppendLine(f);
        if (Warnings.Count > 0)
        {
            sb.AppendLine("提示：");
            foreach (var w in Warnings) sb.Append("· ").AppendLine(w);
        }
        return sb.Length == 0 ? (Enabled ? "检测通过" : "检测未启用") : sb.ToString().TrimEnd();
    }
}
