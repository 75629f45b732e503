/*
 * Starts the shared pointer UDP sender when mapping begins, aiming it at the last target that
 * connected successfully, and stops it when mapping ends. Engine events, subscribed once by
 * Initialize, route into OnMappingStarted and OnMappingStopped. A start claims the in-flight flag
 * under _sync, loads the saved target and queues ConnectWorker on the thread pool; FinishAttempt
 * releases the flag when that attempt ends. The counter _gen, bumped by a mapping stop and by a
 * manual stop, cancels workers started earlier, and the manual-stop flag blocks automatic restarts
 * until the session ends or NotifyManualStart runs.
 */
namespace KeyMouseMapper.Services;

public static class PointerAutoConnectService
{
    public const bool AlwaysOn = true;

    /// <summary>
    /// _sync guards the session flags, the in-flight flag and _gen, while _senderSync guards only
    /// lazy creation of the sender. So GetOrCreateSender can run while _sync is held, as it does
    /// when ConnectWorker records a target.
    /// </summary>
    private static readonly object _sync = new();
    private static readonly object _senderSync = new();
    private static PointerUdpSender? _sender;
    private static bool _initialized;
    private static bool _connectInFlight;
    /// <summary>
    /// Each stop increments this, and each worker keeps the value it captured; a mismatch means the
    /// worker belongs to a cancelled session. Example: a worker captures 3, a manual stop makes it
    /// 4, and the worker's check returns without starting the sender.
    /// </summary>
    private static int _gen;

    private static bool _sessionActive;
    private static bool _manualStoppedThisSession;

    internal static int ConnectAttemptsForTest;
    internal static ManualResetEventSlim ConnectDoneForTest = new(false);

    /// <summary>
    /// The decision is made under the lock and the subscription outside it, so concurrent callers
    /// attach the handler at most once. A failed subscription is not retried because _initialized
    /// is already true.
    /// </summary>
    public static void Initialize()
    {
        var hook = false;
        lock (_sync)
        {
            if (!_initialized)
            {
                _initialized = true;
                hook = true;
            }
        }

        if (!hook)
        {
            return;
        }

        try
        {
            EngineService.Instance.EngineEvent += OnEngineEvent;
        }
        catch
        {
        }
    }

    public static void OnMappingStarted(string source = "未知")
    {
        Initialize();
        lock (_sync)
        {
            _sessionActive = true;
        }

        var sender = GetOrCreateSender();
        if (sender.IsRunning)
        {
            Log($"自动连接：发送器已在运行，跳过（{source}）");
            return;
        }

        int gen;
        lock (_sync)
        {
            if (_manualStoppedThisSession)
            {
                Log($"自动连接：本轮用户已手动停止发送，不再自动拉起（{source}）");
                return;
            }

            if (_connectInFlight)
            {
                Log($"自动连接：已有连接任务进行中，跳过重复触发（{source}）");
                return;
            }

            // Only one connect worker per generation. A stop clears this flag, since it cancels
            // the worker, and FinishAttempt clears it for a worker of the current generation.
            // Without that, no later session could connect.
            _connectInFlight = true;
            gen = _gen;
            Interlocked.Increment(ref ConnectAttemptsForTest);
        }

        // A null result means no valid saved target, so the claimed flag must be released here or
        // later starts would be refused.
        var target = PointerTargetStore.Load();
        if (target == null)
        {
            FinishAttempt(gen);
            Log($"自动连接：没有上次成功连接的设备，不自动发送（不阻塞映射）（{source}）");
            return;
        }

        var queued = false;
        try
        {
            // Connecting runs off the calling thread; if queueing throws or returns false, the
            // flag is released below instead of by the worker.
            queued = ThreadPool.QueueUserWorkItem(_ => ConnectWorker(gen, target, sender));
        }
        catch
        {
            queued = false;
        }

        if (!queued)
        {
            FinishAttempt(gen);
            Log("自动连接：任务排队失败，放弃本轮（不阻塞映射）");
        }
    }

    public static void OnMappingStopped(string source = "未知")
    {
        Initialize();
        lock (_sync)
        {
            // The generation is bumped before Stop, so a worker that has not reached its start
            // check sees the mismatch, and one that already started is stopped by the call below.
            _gen++;
            _connectInFlight = false;
            _manualStoppedThisSession = false;
            _sessionActive = false;
        }

        try
        {
            GetOrCreateSender().Stop();
        }
        catch
        {
        }

        Log($"映射停止：指针发送器已停止（BYE/Hidden），上次成功设备保留（{source}）");
    }

    /// <summary>
    /// Cancels any pending worker by bumping the generation but does not stop the sender itself.
    /// The manual-stop mark is set only while a mapping session is active, so it never outlives
    /// OnMappingStopped.
    /// </summary>
    public static void NotifyManualStop()
    {
        lock (_sync)
        {
            _gen++;
            _connectInFlight = false;
            if (_sessionActive)
            {
                _manualStoppedThisSession = true;
            }
        }
    }

    public static void NotifyManualStart()
    {
        lock (_sync)
        {
            _manualStoppedThisSession = false;
        }
    }

    private static void ConnectWorker(int gen, PointerTargetStore.Target t, PointerUdpSender sender)
    {
        var ok = false;
        try
        {
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    sender.SetTarget(t.Host, t.Port);
                    sender.SetRate(t.RateHz);
                    sender.SetVisible(DesiredVisible());
                    // The generation check and Start share the lock that stops take, so no stop
                    // can fall between them; returning here still runs the finally block.
                    lock (_sync)
                    {
                        if (gen != _gen || _manualStoppedThisSession)
                        {
                            return;
                        }

                        sender.Start();
                    }

                    ok = true;
                    break;
                }
                catch (Exception ex)
                {
                    Log($"自动连接：第 {attempt} 次尝试失败（{t.Host}:{t.Port}）：{ex.Message}");
                }
            }

            if (ok)
            {
                // Only a still-current worker records the target, and RecordSuccessfulTarget saves
                // only while the sender is running.
                lock (_sync)
                {
                    if (gen == _gen && !_manualStoppedThisSession)
                    {
                        RecordSuccessfulTarget(t.Host, t.Port, t.RateHz, t.DeviceId);
                    }
                }

                Log($"自动连接：已连接上次设备 {t.Host}:{t.Port} @ {(t.RateHz <= 0 ? "自动" : t.RateHz + "Hz")} · visible={DesiredVisible()}");
            }
            else
            {
                Log("自动连接：连接失败已放弃（不阻塞映射、不覆盖上次成功设备）");
            }
        }
        catch (Exception ex)
        {
            Log($"自动连接：任务异常 {ex.Message}");
        }
        finally
        {
            FinishAttempt(gen);
        }
    }

    private static bool DesiredVisible()
    {
        var r = EngineService.Instance;
        if (!r.IsAvailable || !r.IsRunning())
        {
            return false;
        }

        return r.GetPointerMode() == KeyMouseMapper.Models.PointerMode.Pointer;
    }

    private static void FinishAttempt(int gen)
    {
        lock (_sync)
        {
            // A cancelled worker finishing late leaves the flag to the worker of the new session.
            if (gen == _gen) _connectInFlight = false;
        }

        try
        {
            ConnectDoneForTest.Set();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Saves only while the shared sender is running and stores a blank device id as null. It
    /// relies on PointerTargetStore.Save to drop invalid values, and errors are swallowed.
    /// </summary>
    public static void RecordSuccessfulTarget(string host, int port, int rateHz, string? deviceId = null)
    {
        try
        {
            if (!GetOrCreateSender().IsRunning)
            {
                return;
            }

            PointerTargetStore.Save(new PointerTargetStore.Target
            {
                Host = host,
                Port = port,
                RateHz = rateHz,
                DeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId
            });
            Log($"已记录上次成功设备 {host}:{port} @ {(rateHz <= 0 ? "自动" : rateHz + "Hz")}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Created once from the PointerSettings host and port; later settings changes do not recreate
    /// it, and ConnectWorker retargets it through SetTarget.
    /// </summary>
    public static PointerUdpSender GetOrCreateSender()
    {
        lock (_senderSync)
        {
            if (_sender == null)
            {
                var s = PointerSettings.Load();
                _sender = new PointerUdpSender(s.Host, s.Port);
            }

            return _sender;
        }
    }

    public static bool IsSenderRunning => GetOrCreateSender().IsRunning;

    private static void OnEngineEvent(int evt, int a, int b)
    {
        const int EVT_MAP_JUST_BEGAN = 1;
        const int EVT_MAP_JUST_STOPPED = 2;
        if (evt == EVT_MAP_JUST_BEGAN)
        {
            OnMappingStarted("引擎事件(F12/直启)");
        }
        else if (evt == EVT_MAP_JUST_STOPPED)
        {
            OnMappingStopped("引擎事件(F12/直启)");
        }
    }

    private static void Log(string what)
    {
        try
        {
            EngineService.UiEvent("[PointerAutoConnect] " + what);
        }
        catch
        {
        }
    }

    internal static void TestPrepare()
    {
        Interlocked.Exchange(ref ConnectAttemptsForTest, 0);
        ConnectDoneForTest.Reset();
    }
}
