/*
 * Tests the shared EngineService singleton: version reporting, scheme push and pull, macros,
 * licence refusal, gamepad settings, the serial port life cycle, and handling of the encrypted
 * engine file. SampleScheme builds one scheme with almost every component field set, so a field
 * lost on the way through the engine shows up in a JSON comparison. Event and log handlers are
 * detached in finally blocks because the singleton outlives each test.
 */
using KeyMouseMapper.Interop;
using KeyMouseMapper.Models;
using KeyMouseMapper.Services;
using Xunit;

namespace KeyMouseMapper.Tests;

public class EngineServiceTests
{
    private static EngineService Engine => EngineService.Instance;

    /// <summary>
    /// Every field gets a distinct non-default value, and the fire name runs past 63 UTF-8 bytes to
    /// exercise truncation; it is internal so other test classes can reuse it.
    /// </summary>
    internal static SchemeModel SampleScheme(string name)
    {
        var fire = new ComponentModel
        {
            Type = ComponentType.Fire, Name = "开火键·超长名字用来检验截断" + new string('字', 30), KeyVk = 1, KeyVk2 = 2,
            TriggerMode = TriggerMode.DoubleTap, X = 0.8f, Y = 0.6f, W = 0.1f, H = 0.12f, Shape = 1, Param1 = 3,
            Sensitivity = 1.5f, Option1 = 0.25f, Option2 = 0.75f, Mode = 2, WheelSteps = 4, WheelSpeed = 2.5f,
            WheelJitter = 0.1f, WheelJitterMs = 9, WheelJitterRange = 0.2f, WheelCurve = 0.3f, WheelArc = 0.4f,
            WheelSmooth = 0.5f, WheelRebound = 0.6f, WheelReboundSpeed = 0.7f, WheelReboundRange = 0.8f,
            WheelReboundCount = 5, WheelStartRange = 0.9f, WheelAngleOffset = 12f, WheelTargetRange = 0.15f,
            WheelRadius = 0.35f, WheelBoostRadius = 0.45f, TouchRandomMode = 1, TouchRandomRadius = 0.02f,
            TouchRandomDelay = 7, WheelBoostEnable = 1, WheelBoostMode = 2, Enabled = false, DynTargetId = "#none",
        };
        // Setting the first and last wheel points checks that both ends of the array survive.
        fire.WheelPoints[0] = 0.1f; fire.WheelPoints[31] = 0.9f;
        var macro = new ComponentModel
        {
            Type = ComponentType.Macro, Name = "连招", KeyVk = 0x51, KeyVk2 = 0x1B, Param2 = 3,
            MacroActs = { MacroActModel.CreateDefault(MacroOp.Tap), MacroActModel.CreateDefault(MacroOp.Wait), MacroActModel.CreateDefault(MacroOp.Swipe) },
        };
        var s = new SchemeModel
        {
            Name = name, RefWidth = 2400, RefHeight = 1080, Rotation = 90, SendHz = 500, PointerSpeed = 1.25f,
            Components = { new ComponentModel { Type = ComponentType.Joystick, Name = "移动摇杆", X = 0.2f, Y = 0.7f, W = 0.2f, H = 0.3f }, fire, macro },
        };
        // The macro is the third component, which is why the SetMacro log line below calls it #2.
        s.NormalizeIndexes();
        return s;
    }

    [Fact]
    public void Init_LoadsStandInAndReportsVersion()
    {
        Engine.Init();
        Assert.True(Engine.IsAvailable, Engine.LoadError);
        Assert.Equal("1.2.0-standin", Engine.VersionString);
    }

    [Fact]
    public void PushThenPull_KeepsEveryComponentFieldAndMacroActs()
    {
        var pushed = SampleScheme("往返");
        Assert.True(Engine.PushScheme(pushed));

        var pulled = Engine.PullScheme();

        Assert.Equal(2400, pulled.RefWidth);
        Assert.Equal(90, pulled.Rotation);
        Assert.Equal(500, pulled.SendHz);
        Assert.Equal(1.25f, pulled.PointerSpeed);
        Assert.Equal(pushed.Components.Count, pulled.Components.Count);
        var fire = pulled.Components[1];
        // Every engine field survives; the name is cut to 63 UTF-8 bytes without splitting a character.
        var expected = pushed.Components[1];
        while (System.Text.Encoding.UTF8.GetByteCount(expected.Name) > 63) expected.Name = expected.Name[..^1];
        // DynTargetId does not come back from the engine, so the expected copy drops it before
        // comparing.
        expected.DynTargetId = null;
        // Comparing the whole component as JSON also covers fields added later without changing
        // the test.
        Assert.Equal(Json(expected), Json(fire));
        Assert.Equal(3, pulled.Components[2].MacroActs.Count);
        Assert.Equal(MacroOp.Swipe, pulled.Components[2].MacroActs[2].Op);
    }

    private static string Json(ComponentModel c) => System.Text.Json.JsonSerializer.Serialize(c);

    [Fact]
    public void SetMacro_ReachesTheEngine()
    {
        var lines = new List<string>();
        void OnLog(int level, string msg) => lines.Add(msg);
        Engine.LogReceived += OnLog;
        try
        {
            var macro = SampleScheme("宏").Components[2];
            Engine.SetMacro(macro);
        }
        finally { Engine.LogReceived -= OnLog; }
        // 3 acts from MacroActs, loops 3 from Param2, stop key 27 from KeyVk2 0x1B, and trigger 0.
        Assert.Contains("macro #2 set: 3 acts, loops 3, stop key 27, trigger 0", lines);
    }

    [Fact]
    public void RunStart_IsRefusedWithoutLicence()
    {
        // Without a licence RunStart returns AUTH and the engine does not run.
        Assert.Equal(WmErrorCode.AUTH, Engine.RunStart());
        Assert.False(Engine.IsRunning());
        Assert.Contains("授权", Engine.ErrorText(WmErrorCode.AUTH));
    }

    [Fact]
    public void GamepadSettings_ReachTheEngine()
    {
        Assert.True(GamepadMode.SetAndSave(true));
        Assert.True(GamepadMode.GetEnabledFromEngine());
        Assert.True(GamepadMode.SetInvertLYAndSave(0));
        Assert.Equal(0, GamepadMode.GetInvertLYFromEngine());
        var map = new int[GamepadMode.ButtonNames.Length];
        // Only button 10 is mapped, to 0x20; every other entry stays 0.
        map[10] = 0x20;
        Assert.True(GamepadMode.SetKeyMapAndSave(map));
        Assert.Equal(0x20, GamepadMode.GetKeyMapFromEngine(10));
        // Gamepad mode is switched back off so later tests see it disabled.
        GamepadMode.SetAndSave(false);
        Assert.False(GamepadMode.GetEnabledFromEngine());
    }

    [Fact]
    public void Serial_ListOpenInfoAndUnknownPort()
    {
        var events = new List<int>();
        void OnEvent(int evt, int a, int b) => events.Add(evt);
        Engine.EngineEvent += OnEvent;
        try
        {
            // The engine lists exactly the test port and nothing else.
            Assert.Equal(new[] { TestEnvironment.Port }, Engine.SerialList());
            Assert.Equal(WmErrorCode.OK, Engine.SerialOpen(TestEnvironment.Port));
            Assert.True(Engine.SerialGetInfo(out var info));
            Assert.Equal(1, info.connected);
            Assert.Equal(TestEnvironment.Port, info.port);
            Assert.Contains(WmEvent.SERIAL_CONNECTED, events);
            Assert.True(Engine.GetStats(out var stats));
            Assert.Equal(1, stats.serialConnected);
            Assert.Equal(0, stats.running);

            Engine.SerialClose();
            Assert.True(Engine.SerialGetInfo(out info));
            Assert.Equal(0, info.connected);
            Assert.Contains(WmEvent.SERIAL_DISCONNECTED, events);

            // A name not in the list fails with SERIAL_OPEN and also raises an ERROR event.
            int rc = Engine.SerialOpen("COM99");
            Assert.Equal(WmErrorCode.SERIAL_OPEN, rc);
            Assert.Contains("串口打开失败", Engine.ErrorText(rc));
            Assert.Contains(WmEvent.ERROR, events);
        }
        finally { Engine.EngineEvent -= OnEvent; }
    }

    [Fact]
    public void EngineBlob_DecodesNothingAndCleansItsTempImages()
    {
        string blob = Path.Combine(TestEnvironment.Root, "wm_engine.blob");
        File.WriteAllBytes(blob, new byte[] { 1, 2, 3 });
        // A three-byte file cannot be decrypted; the output is empty and the error is also kept in
        // LastError.
        Assert.False(EngineBlob.TryDecrypt(blob, out var plain, out var err));
        Assert.Empty(plain);
        Assert.Equal(err, EngineBlob.LastError);
        Assert.Contains("明文 wm_engine.dll", err);

        // The temporary copy lives outside the app directory, and TryDeleteLoaded removes it.
        string temp = EngineBlob.WriteTempDll(new byte[] { 7 });
        Assert.False(temp.StartsWith(AppContext.BaseDirectory));
        EngineBlob.TryDeleteLoaded(temp);
        Assert.False(File.Exists(temp));

        // A copy left by a process that no longer exists is removed; this process's own copies stay until exit.
        string stale = Path.Combine(Path.GetDirectoryName(temp)!, "wm_engine_999999999_x.dll");
        File.WriteAllBytes(stale, new byte[] { 7 });
        string mine = EngineBlob.WriteTempDll(new byte[] { 8 });
        EngineBlob.CleanStale();
        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(mine));
        // CleanupAll also removes the copies this process made, which CleanStale keeps.
        EngineBlob.CleanupAll();
        Assert.False(File.Exists(mine));
    }
}
