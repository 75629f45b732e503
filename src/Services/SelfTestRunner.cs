/*
 * Data holders for a self-test run. Each failure is flagged as either a known issue of unattended
 * environments or one that needs attention. The result collects the counts and renders a one-line
 * summary.
 */
namespace KeyMouseMapper.Services;

/// <summary>
/// 一条失败用例。KnownEnvIssue=true 表示「无人值守环境的已知失败」，不代表业务断。
/// </summary>
public sealed class SelfTestFailure
{
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
    public bool KnownEnvIssue { get; set; }
    /// <summary>
    /// Detail is appended only when it is non-empty, so a null Detail would throw on Length.
    /// </summary>
    public string Display => (KnownEnvIssue ? "[已知环境问题，可忽略] " : "[需关注] ")
                             + Name + (Detail.Length > 0 ? "  —— " + Detail : "");
}

/// <summary>
/// 自检的运行结论。
/// </summary>
public sealed class SelfTestResult
{
    public bool Started { get; set; }
    public bool TimedOut { get; set; }
    public bool SummaryParsed { get; set; }
    public int Passed { get; set; }
    public int Failed { get; set; }
    public List<SelfTestFailure> Failures { get; set; } = new();
    public int ExitCode { get; set; }
    public string Error { get; set; } = "";

    /// <summary>已知环境问题条数。</summary>
    public int KnownFailures => Failures.FindAll(f => f.KnownEnvIssue).Count;
    /// <summary>需关注的业务失败条数。</summary>
    public int RealFailures => Failures.FindAll(f => !f.KnownEnvIssue).Count;

    public string RawOutput { get; set; } = "";
    public TimeSpan Elapsed { get; set; }

    public string SummaryText
    {
        get
        {
            // States are checked in priority order: not started, then timed out, then summary not
            // parsed. Only a parsed run shows counts, and the known-issue count comes from the
            // Failures list, not from Failed.
            if (!Started) return "未能运行：" + Error;
            if (TimedOut) return "自检超时（已强制结束进程）";
            if (!SummaryParsed) return "自检已结束，但没解析到结果行（见原始输出）";
            string s = $"通过 {Passed} / 失败 {Failed}";
            if (KnownFailures > 0) s += $"（其中 {KnownFailures} 项为无人值守环境的已知失败）";
            s += $"\u3000用时 {Elapsed.TotalSeconds:F1}s";
            return s;
        }
    }
}
