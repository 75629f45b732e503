using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace KeyMouseMapper.Services;

/// <summary>
/// 局域网指针发送器：按频率把电脑指针位置发给手机端，手机据此画出指针。
///
/// 报文（UTF-8 文本，每包一行，数字用不变区域性）：
///   电脑 → 手机：<c>PTR &lt;seq&gt; &lt;x01&gt; &lt;y01&gt; &lt;visible 0|1&gt;</c>（x01/y01 保留 4 位小数）；
///                 停止时先发一包隐藏的 PTR，再发 <c>BYE</c>。
///   手机 → 电脑：<c>HZ &lt;n&gt;</c> 上报手机刷新率，写入 <see cref="PhoneRefreshHz"/>。
/// 频率 0 = 自动：手机报了刷新率就用它，否则用 <see cref="PointerSettings.DefaultRateHz"/>。
/// 默认目标是广播地址，所以套接字开了广播。收发各在一条后台线程上；Stop 可在任何线程调用、可重复调用。
/// </summary>
public sealed class PointerUdpSender
{
    /// <summary>一次取样：屏幕像素坐标与所在屏尺寸；default = 没有位置。</summary>
    public readonly struct PointerSample
    {
        public readonly bool Valid;
        public readonly double X, Y;
        public readonly int ScreenW, ScreenH;

        public PointerSample(bool valid, double x, double y, int screenW, int screenH)
        {
            Valid = valid; X = x; Y = y; ScreenW = screenW; ScreenH = screenH;
        }
    }

    private readonly object _gate = new();
    private string _host;
    private int _port;
    private IPEndPoint? _target;
    private UdpClient? _udp;
    private Thread? _sendThread, _recvThread;
    private volatile bool _running;
    private volatile bool _visible;
    private volatile int _rateHz;
    private volatile int _phoneHz;
    private long _seq, _sent;

    public event Action<int, double>? OnSent;
    public event Action<string>? OnError;

    public Func<PointerSample>? SampleOverride { get; set; }
    public Func<double, double, (double x, double y)?>? ScreenXYMap { get; set; }

    public bool IsRunning => _running;
    public long SentCount => Interlocked.Read(ref _sent);
    public int PhoneRefreshHz => _phoneHz;
    public double MeasuredJitterMs { get; private set; }
    public double LastX01 { get; private set; }
    public double LastY01 { get; private set; }
    public string? LastMonitorDesc { get; private set; }

    public PointerUdpSender(string host, int port)
    {
        _host = host;
        _port = port;
    }

    /// <summary>改目标；主机解析不了或端口越界时抛异常，原目标不变。</summary>
    public void SetTarget(string? host, int port)
    {
        var ep = Resolve(host, port);
        lock (_gate) { _host = host!; _port = port; _target = ep; }
    }

    public void SetRate(int hz) => _rateHz = Math.Max(0, hz);

    public void SetVisible(bool visible) => _visible = visible;

    public void Start()
    {
        lock (_gate)
        {
            if (_running) return;
            _target ??= Resolve(_host, _port);
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
            udp.Client.ReceiveTimeout = 500;
            _udp = udp;
            _phoneHz = 0;
            _running = true;
            _sendThread = new Thread(SendLoop) { IsBackground = true, Name = "PointerUdpSender.Send" };
            _recvThread = new Thread(() => ReceiveLoop(udp)) { IsBackground = true, Name = "PointerUdpSender.Receive" };
            _sendThread.Start();
            _recvThread.Start();
        }
    }

    public void Stop()
    {
        Thread? sender;
        UdpClient? udp;
        lock (_gate)
        {
            if (!_running) return;
            _running = false;
            sender = _sendThread;
            udp = _udp;
            _sendThread = _recvThread = null;
            _udp = null;
        }
        if (sender != null && sender != Thread.CurrentThread) sender.Join(1000);
        if (udp == null) return;
        try
        {
            Send(udp, Packet(LastX01, LastY01, false));
            Send(udp, "BYE");
        }
        catch (Exception ex) { OnError?.Invoke("停止时发送失败：" + ex.Message); }
        finally { udp.Dispose(); }
    }

    private void SendLoop()
    {
        var sw = Stopwatch.StartNew();
        double next = 0, lastAt = -1, avgInterval = 0, jitter = 0;
        while (_running)
        {
            var udp = _udp;
            if (udp == null) break;
            try
            {
                var (x, y, vis) = Locate();
                int bytes = Send(udp, Packet(x, y, vis));
                Interlocked.Increment(ref _sent);
                double now = sw.Elapsed.TotalMilliseconds;
                if (lastAt >= 0)
                {
                    double iv = now - lastAt;
                    avgInterval = avgInterval <= 0 ? iv : avgInterval * 0.9 + iv * 0.1;
                    jitter = jitter * 0.9 + Math.Abs(iv - avgInterval) * 0.1;
                    MeasuredJitterMs = jitter;
                }
                lastAt = now;
                OnSent?.Invoke(bytes, avgInterval > 0 ? 1000.0 / avgInterval : 0);
            }
            catch (Exception ex) when (_running)
            {
                OnError?.Invoke("发送失败：" + ex.Message);
            }
            catch { break; }

            int hz = _rateHz > 0 ? _rateHz : (_phoneHz > 0 ? _phoneHz : PointerSettings.DefaultRateHz);
            double interval = 1000.0 / hz;
            double t = sw.Elapsed.TotalMilliseconds;
            next = next + interval < t ? t + interval : next + interval;
            double wait = next - t;
            if (wait > 2) Thread.Sleep((int)(wait - 1));
            while (_running && sw.Elapsed.TotalMilliseconds < next) Thread.SpinWait(50);
        }
    }

    private void ReceiveLoop(UdpClient udp)
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (_running)
        {
            try
            {
                var data = udp.Receive(ref from);
                var parts = Encoding.UTF8.GetString(data).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && parts[0] == "HZ" &&
                    int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hz) && hz is > 0 and <= 1000)
                    _phoneHz = hz;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut) { }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { }
            catch { if (!_running) break; }
        }
    }

    /// <summary>取样 → 归一化。映射返回 null、没有样本或设为隐藏时发隐藏包（坐标沿用上一次）。</summary>
    private (double x, double y, bool visible) Locate()
    {
        var s = SampleOverride != null ? SampleOverride() : SampleCursor();
        if (!s.Valid) return (LastX01, LastY01, false);
        (double x, double y)? p;
        var map = ScreenXYMap;
        if (map != null) p = map(s.X, s.Y);
        else p = s.ScreenW > 0 && s.ScreenH > 0 ? (s.X / s.ScreenW, s.Y / s.ScreenH) : null;
        if (p == null) return (LastX01, LastY01, false);
        LastX01 = Math.Clamp(p.Value.x, 0, 1);
        LastY01 = Math.Clamp(p.Value.y, 0, 1);
        return (LastX01, LastY01, _visible);
    }

    private string Packet(double x, double y, bool visible) =>
        string.Create(CultureInfo.InvariantCulture, $"PTR {Interlocked.Increment(ref _seq)} {x:0.0000} {y:0.0000} {(visible ? 1 : 0)}");

    private int Send(UdpClient udp, string text)
    {
        IPEndPoint? ep;
        lock (_gate) ep = _target;
        if (ep == null) return 0;
        var bytes = Encoding.UTF8.GetBytes(text);
        return udp.Send(bytes, bytes.Length, ep);
    }

    private static IPEndPoint Resolve(string? host, int port)
    {
        if (port is <= 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port), "端口需在 1~65535 之间");
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("目标地址为空", nameof(host));
        if (IPAddress.TryParse(host.Trim(), out var ip)) return new IPEndPoint(ip, port);
        var addr = Dns.GetHostAddresses(host.Trim()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                   ?? throw new ArgumentException("解析不到主机：" + host, nameof(host));
        return new IPEndPoint(addr, port);
    }

    // ---- 默认取样：当前光标及其所在显示器（user32） ----

    private PointerSample SampleCursor()
    {
        try
        {
            if (!GetCursorPos(out POINT pt)) return default;
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(MonitorFromPoint(pt, 2 /*MONITOR_DEFAULTTONEAREST*/), ref mi)) return default;
            int w = mi.rcMonitor.Right - mi.rcMonitor.Left, h = mi.rcMonitor.Bottom - mi.rcMonitor.Top;
            LastMonitorDesc = $"{w}×{h} @ ({mi.rcMonitor.Left},{mi.rcMonitor.Top})";
            return new PointerSample(true, pt.X - mi.rcMonitor.Left, pt.Y - mi.rcMonitor.Top, w, h);
        }
        catch { return default; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT pt);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
}
