using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeyMouseMapper.Tests;

/// <summary>
/// Runs before any test: the program's AppData folder (XDG_CONFIG_HOME on Linux) moves to a fresh
/// temporary folder, and the engine stand-in is told which serial port exists.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "kmm-tests-" + Guid.NewGuid().ToString("N"));
    public const string Port = "COM7";

    public static string AppData => Path.Combine(Root, "可玩映射");

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        // The stand-in reads the native environment, which Environment.SetEnvironmentVariable does not change.
        if (!OperatingSystem.IsWindows()) SetEnv("WM_STANDIN_PORTS", Port, 1);
        Services.EngineService.Instance.Init();
    }
}
