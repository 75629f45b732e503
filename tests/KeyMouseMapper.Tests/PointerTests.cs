/*
 * Tests the phone-pointer UDP sender, the auto-connect service and the screen-to-tablet mapping
 * bridge. A loopback UdpClient on a system-chosen port acts as the phone, and the sender's cursor
 * sample is fixed at the centre of a 1920x1080 screen. Packets are "PTR … x y visible" lines, an
 * "HZ n" reply from the phone, and "BYE" when the sender stops. Because the sender streams without
 * pause, the tests scan forward until a matching packet appears.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using KeyMouseMapper.Services;
using Xunit;

namespace KeyMouseMapper.Tests;

/// <summary>A loopback UDP socket plays the phone; nothing is sent anywhere else.</summary>
public sealed class PointerTests : IDisposable
{
    private readonly UdpClient _phone = new(new IPEndPoint(IPAddress.Loopback, 0));
    /// <summary>
    /// Port 0 at bind time lets the system pick a free port, read back here.
    /// </summary>
    private int PhonePort => ((IPEndPoint)_phone.Client.LocalEndPoint!).Port;

    /// <summary>
    /// Receive throws after three seconds of silence, so a sender that stops sending fails the test
    /// rather than hanging it.
    /// </summary>
    public PointerTests() => _phone.Client.ReceiveTimeout = 3000;

    public void Dispose() => _phone.Dispose();

    private string Receive(out IPEndPoint from)
    {
        from = new IPEndPoint(IPAddress.Any, 0);
        return Encoding.UTF8.GetString(_phone.Receive(ref from));
    }

    private string ReceiveUntil(Func<string, bool> match)
    {
        // Up to 500 packets are skipped, because packets sent before a state change can still be
        // queued.
        for (int i = 0; i < 500; i++)
        {
            var text = Receive(out _);
            if (match(text)) return text;
        }
        throw new Xunit.Sdk.XunitException("no matching packet");
    }

    private PointerUdpSender NewSender()
    {
        var s = new PointerUdpSender("127.0.0.1", PhonePort);
        // Fixed sample: cursor at 960,540 on a 1920x1080 screen.
        s.SampleOverride = () => new PointerUdpSender.PointerSample(true, 960, 540, 1920, 1080);
        return s;
    }

    [Fact]
    public void Sender_SendsMappedPointAndHidesWhenMapGivesNothing()
    {
        var s = NewSender();
        // 960/2000 gives 0.4800 and 540/1000 gives 0.5400, which are sent with four decimals.
        s.ScreenXYMap = (x, y) => (x / 2000, y / 1000);
        s.SetVisible(true);
        s.SetRate(200);
        s.Start();
        try
        {
            var parts = ReceiveUntil(t => t.EndsWith(" 1")).Split(' ');
            Assert.Equal("PTR", parts[0]);
            Assert.Equal("0.4800", parts[2]);
            Assert.Equal("0.5400", parts[3]);

            // A null mapping must switch the trailing visible flag to 0.
            s.ScreenXYMap = (_, _) => null;
            ReceiveUntil(t => t.StartsWith("PTR ") && t.EndsWith(" 0"));
        }
        finally { s.Stop(); }
        Assert.True(s.SentCount > 1);
    }

    [Fact]
    public void Sender_WithoutMap_DividesByScreenAndStopSaysBye()
    {
        var s = NewSender();
        s.SetVisible(true);
        s.Start();
        // Without a map the cursor is divided by the screen size: 960/1920 and 540/1080 both give
        // 0.5000.
        Assert.EndsWith(" 0.5000 0.5000 1", ReceiveUntil(t => t.StartsWith("PTR ")));
        s.Stop();
        // The second Stop must be harmless.
        s.Stop();
        Assert.False(s.IsRunning);
        // BYE does not end in " 0", so this match proves a hidden packet arrives before BYE.
        Assert.EndsWith(" 0", ReceiveUntil(t => t.EndsWith(" 0") || t == "BYE"));
        Assert.Equal("BYE", ReceiveUntil(t => t == "BYE"));
    }

    [Fact]
    public void Sender_PhoneRateReplySetsAutoRate()
    {
        var s = NewSender();
        // Rate 0 means the send rate follows the phone's reported refresh rate.
        s.SetRate(0);
        s.Start();
        try
        {
            Receive(out var from);
            // The reply goes to the address the first packet came from.
            _phone.Send(Encoding.UTF8.GetBytes("HZ 90"), from);
            for (int i = 0; i < 100 && s.PhoneRefreshHz != 90; i++) Thread.Sleep(10);
            Assert.Equal(90, s.PhoneRefreshHz);

            // After 200 ms of settling, sends are counted over about one second; 90 Hz must land
            // between 60 and 105.
            Thread.Sleep(200);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long before = s.SentCount;
            Thread.Sleep(1000);
            double perSecond = (s.SentCount - before) / clock.Elapsed.TotalSeconds;
            Assert.InRange(perSecond, 60, 105);
        }
        finally { s.Stop(); }
    }

    [Fact]
    public void Sender_RejectsBadTargets()
    {
        var s = new PointerUdpSender("127.0.0.1", 1);
        Assert.ThrowsAny<Exception>(() => s.SetTarget("", 28457));
        Assert.ThrowsAny<Exception>(() => s.SetTarget("127.0.0.1", 0));
        Assert.ThrowsAny<Exception>(() => s.SetTarget("not a host", 28457));
        // An empty host is accepted by the constructor but rejected once Start is called.
        Assert.ThrowsAny<Exception>(() => new PointerUdpSender("", 28457).Start());
    }

    [Fact]
    public void AutoConnect_StartsOnMappingWithTheSavedTargetAndStopsWithIt()
    {
        PointerTargetStore.Save(new PointerTargetStore.Target { Host = "127.0.0.1", Port = PhonePort, RateHz = 100 });
        // Resets the service's static state so an earlier test does not affect this one.
        PointerAutoConnectService.TestPrepare();

        PointerAutoConnectService.OnMappingStarted("test");
        // Waits until the connect worker signals it has finished.
        Assert.True(PointerAutoConnectService.ConnectDoneForTest.Wait(3000));
        Assert.True(PointerAutoConnectService.IsSenderRunning);
        // Not mapping for real (the stand-in refuses run start), so the phone's pointer stays hidden.
        Assert.EndsWith(" 0", ReceiveUntil(t => t.StartsWith("PTR ")));

        PointerAutoConnectService.OnMappingStopped("test");
        Assert.False(PointerAutoConnectService.IsSenderRunning);
        Assert.Equal("BYE", ReceiveUntil(t => t == "BYE"));
    }

    [Fact]
    public void AutoConnect_QuickRestartWhileTheOldConnectIsPendingStillConnects()
    {
        PointerTargetStore.Save(new PointerTargetStore.Target { Host = "127.0.0.1", Port = PhonePort, RateHz = 100 });
        // Holding the service's lock keeps the first connect worker from finishing before the restart.
        var sync = typeof(PointerAutoConnectService).GetField("_sync", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        lock (sync)
        {
            // Start, stop and start again while the lock is held; after release the second start
            // must still leave the sender running.
            PointerAutoConnectService.OnMappingStarted("test");
            PointerAutoConnectService.OnMappingStopped("test");
            PointerAutoConnectService.OnMappingStarted("test");
        }
        try
        {
            for (int i = 0; i < 300 && !PointerAutoConnectService.IsSenderRunning; i++) Thread.Sleep(10);
            Assert.True(PointerAutoConnectService.IsSenderRunning);
        }
        finally { PointerAutoConnectService.OnMappingStopped("test"); }
    }

    [Fact]
    public void Bridge_MapsNothingUntilTheScreenSizeIsSet()
    {
        // Both mappings return null until a screen size is set.
        Assert.Null(CaptureFitBridge.MapScreenToTablet(100, 100));
        Assert.Null(CaptureFitBridge.MapScreenXY(100, 100));
        CaptureFitBridge.SetScreenRect(1000, 500, "test");
        // 100/1000 gives 0.1 and 100/500 gives 0.2.
        Assert.Equal((0.1, 0.2), CaptureFitBridge.MapScreenToTablet(100, 100));
    }
}
