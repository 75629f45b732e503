namespace KeyMouseMapper.Services;

/// <summary>重打包检测策略：单文件发布包（本程序即宿主入口）必须带清单，缺清单按异常处理；其余形态缺清单时跳过检测。</summary>
public static class RepackPolicy
{
    public static bool RequiredNow =>
        RepackGuard.IsSingleFilePackage && System.Reflection.Assembly.GetEntryAssembly() == typeof(RepackGuard).Assembly;
}
