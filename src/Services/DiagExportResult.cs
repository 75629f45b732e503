namespace KeyMouseMapper.Services;

/// <summary>
/// 诊断包导出结果 —— 给 UI 的结构化回执。
/// 仅作数据载体，不做业务判定；失败信息走 Message（中文短句）。
/// </summary>
public sealed class DiagExportResult
{
    /// <summary>是否成功落出 ZIP。</summary>
    public bool Success { get; set; }

    /// <summary>成功写入 ZIP 的文件数。</summary>
    public int FileCount { get; set; }

    /// <summary>输出 ZIP 的绝对路径 —— 仅 Success=true 时有意义。</summary>
    public string ZipPath { get; set; } = "";

    /// <summary>失败/部分成功的中文说明。</summary>
    public string Message { get; set; } = "";

    /// <summary>因异常被跳过的条目列表（正常情况为空）。</summary>
    public List<string> Skipped { get; set; } = new();

    /// <summary>最终输出的 ZIP 字节数。</summary>
    public long ZipBytes { get; set; }
}
