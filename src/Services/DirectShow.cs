/*
 * Binds the DirectShow and COM pieces that the capture code needs: interface declarations matched
 * to system vtables, well-known GUIDs, media-type structs and a few native calls. Interface
 * methods return raw HRESULTs through PreserveSig; Ds.Ok tests them and Ds.Describe formats them.
 * Pins, monikers and filter pointers cross as nint, so the caller manages their references.
 * FreeMediaType releases media types the system allocated, and TryGetClientSize reads a window's
 * client area.
 */
using System;
using System.Runtime.InteropServices;

namespace KeyMouseMapper.Services;

// DirectShow 声明（CaptureService 用）。COM 按 IID 与 vtable 槽位绑定：GUID 与方法顺序必须与系统定义一致，
// 只声明到用到的最后一个槽位。

[ComImport, Guid("56A868A9-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IGraphBuilder
{
    /// <summary>
    /// The first slots come from the base filter-graph interface and must stay ahead of Connect and
    /// Render. Pins travel as nint, so no runtime callable wrapper is created or released for them.
    /// </summary>
    [PreserveSig] int AddFilter(IBaseFilter pFilter, [MarshalAs(UnmanagedType.LPWStr)] string pName);
    [PreserveSig] int RemoveFilter(IBaseFilter pFilter);
    [PreserveSig] int EnumFilters(out nint ppEnum);
    [PreserveSig] int FindFilterByName([MarshalAs(UnmanagedType.LPWStr)] string pName, out nint ppFilter);
    [PreserveSig] int ConnectDirect(nint ppinOut, nint ppinIn, nint pmt);
    [PreserveSig] int Reconnect(nint ppin);
    [PreserveSig] int Disconnect(nint ppin);
    [PreserveSig] int SetDefaultSyncSource();
    [PreserveSig] int Connect(nint ppinOut, nint ppinIn);
    [PreserveSig] int Render(nint ppinOut);
}

/// <summary>
/// Declared dual, so interop reserves the four IDispatch slots ahead of Run. Switching to IUnknown
/// would shift every call by four slots.
/// </summary>
[ComImport, Guid("56A868B1-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IMediaControl
{
    [PreserveSig] int Run();
    [PreserveSig] int Pause();
    [PreserveSig] int Stop();
}

/// <summary>
/// Also dual. The slot order follows the system definition, including the get-before-put order of
/// BorderColor and FullScreenMode, so members must not be sorted or regrouped.
/// </summary>
[ComImport, Guid("56A868B4-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IVideoWindow
{
    [PreserveSig] int put_Caption([MarshalAs(UnmanagedType.BStr)] string caption);
    [PreserveSig] int get_Caption([MarshalAs(UnmanagedType.BStr)] out string caption);
    [PreserveSig] int put_WindowStyle(int windowStyle);
    [PreserveSig] int get_WindowStyle(out int windowStyle);
    [PreserveSig] int put_WindowStyleEx(int windowStyleEx);
    [PreserveSig] int get_WindowStyleEx(out int windowStyleEx);
    [PreserveSig] int put_AutoShow(int autoShow);
    [PreserveSig] int get_AutoShow(out int autoShow);
    [PreserveSig] int put_WindowState(int windowState);
    [PreserveSig] int get_WindowState(out int windowState);
    [PreserveSig] int put_BackgroundPalette(int backgroundPalette);
    [PreserveSig] int get_BackgroundPalette(out int backgroundPalette);
    /// <summary>-1 = OATRUE，0 = OAFALSE。</summary>
    [PreserveSig] int put_Visible(int visible);
    [PreserveSig] int get_Visible(out int visible);
    [PreserveSig] int put_Left(int left);
    [PreserveSig] int get_Left(out int left);
    [PreserveSig] int put_Width(int width);
    [PreserveSig] int get_Width(out int width);
    [PreserveSig] int put_Top(int top);
    [PreserveSig] int get_Top(out int top);
    [PreserveSig] int put_Height(int height);
    [PreserveSig] int get_Height(out int height);
    [PreserveSig] int put_Owner(nint owner);
    [PreserveSig] int get_Owner(out nint owner);
    [PreserveSig] int put_MessageDrain(nint drain);
    [PreserveSig] int get_MessageDrain(out nint drain);
    [PreserveSig] int get_BorderColor(out int color);
    [PreserveSig] int put_BorderColor(int color);
    [PreserveSig] int get_FullScreenMode(out int fullScreenMode);
    [PreserveSig] int put_FullScreenMode(int fullScreenMode);
    [PreserveSig] int SetWindowForeground(int focus);
    [PreserveSig] int NotifyOwnerMessage(nint hwnd, int msg, nint wParam, nint lParam);
    [PreserveSig] int SetWindowPosition(int left, int top, int width, int height);
}

[ComImport, Guid("56A86891-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPin
{
    [PreserveSig] int Connect(nint pReceivePin, nint pmt);
    [PreserveSig] int ReceiveConnection(nint pConnector, nint pmt);
    [PreserveSig] int Disconnect();
    [PreserveSig] int ConnectedTo(out nint pPin);
    /// <summary>
    /// A media type filled through this pointer owns a CoTaskMem format block and may hold pUnk;
    /// Ds.FreeMediaType releases both.
    /// </summary>
    [PreserveSig] int ConnectionMediaType(nint pmt);
    [PreserveSig] int QueryPinInfo(nint pInfo);
    /// <summary>0 = PINDIR_INPUT，1 = PINDIR_OUTPUT。</summary>
    [PreserveSig] int QueryDirection(out int pPinDir);
}

/// <summary>IMoniker（IPersist → IPersistStream → IMoniker 的槽位顺序）。</summary>
[ComImport, Guid("0000000F-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDsMoniker
{
    [PreserveSig] int GetClassID(out Guid pClassID);
    [PreserveSig] int IsDirty();
    [PreserveSig] int Load(nint pStm);
    [PreserveSig] int Save(nint pStm, int fClearDirty);
    [PreserveSig] int GetSizeMax(out long pcbSize);
    /// <summary>
    /// The IID is passed by reference because COM expects a pointer to it. The returned interface
    /// pointer carries a reference the caller must release.
    /// </summary>
    [PreserveSig] int BindToObject(nint pbc, nint pmkToLeft, ref Guid riidResult, out nint ppvResult);
    [PreserveSig] int BindToStorage(nint pbc, nint pmkToLeft, ref Guid riid, out nint ppvObj);
}

/// <summary>IPropertyBag。</summary>
[ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDsPropertyBag
{
    /// <summary>
    /// pVar marshals as a VARIANT pointer, so the boxed value is both the input and the result.
    /// pErrorLog may be 0.
    /// </summary>
    [PreserveSig] int Read([MarshalAs(UnmanagedType.LPWStr)] string pszPropName, ref object pVar, nint pErrorLog);
    [PreserveSig] int Write([MarshalAs(UnmanagedType.LPWStr)] string pszPropName, ref object pVar);
}

internal static class Ds
{
    /// <summary>
    /// These values must match the system registrations byte for byte, because CoCreateInstance and
    /// moniker binding look objects up by them.
    /// </summary>
    public static readonly Guid ClsidSystemDeviceEnum = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
    public static readonly Guid VideoInputDeviceCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    public static readonly Guid IidIBaseFilter = new("56A86895-0AD4-11CE-B03A-0020AF0BA770");
    public static readonly Guid ClsidFilterGraph = new("E436EBB3-524F-11CE-9F53-0020AF0BA770");
    public static readonly Guid ClsidCaptureGraphBuilder2 = new("BF87B6E1-8C27-11D0-B3F0-00AA003761C5");
    public static readonly Guid MediaTypeVideo = new("73646976-0000-0010-8000-00AA00389B71");
    public static readonly Guid PinCategoryPreview = new("FB6C4282-0353-11D1-905F-0000C0CC16BA");
    public static readonly Guid PinCategoryCapture = new("FB6C4281-0353-11D1-905F-0000C0CC16BA");

    /// <summary>
    /// Any non-negative HRESULT counts as success, so S_FALSE (1) passes too.
    /// </summary>
    public static bool Ok(int hr) => hr >= 0;

    public static string Describe(int hr)
    {
        string text = "";
        try { text = Marshal.GetExceptionForHR(hr)?.Message ?? ""; } catch { }
        // Example: hr 0x80004005 becomes "0x80004005" followed by the system message in full-width
        // brackets. X8 prints a negative int as its two's-complement bits. A code with no message,
        // or a lookup that throws, yields the hex alone.
        return "0x" + hr.ToString("X8") + (text.Length > 0 ? "（" + text + "）" : "");
    }

    /// <summary>释放被调方分配的 AM_MEDIA_TYPE：格式块、pUnk，最后是结构本身（均为 CoTaskMem）。</summary>
    public static void FreeMediaType(nint pmt)
    {
        if (pmt == 0) return;
        // The struct is copied out first because the block it lives in is freed last; reading
        // after FreeCoTaskMem(pmt) would touch released memory.
        var mt = Marshal.PtrToStructure<AMMediaType>(pmt);
        // The format block is freed only when both its size and its pointer are set.
        if (mt.cbFormat != 0 && mt.pbFormat != 0) Marshal.FreeCoTaskMem(mt.pbFormat);
        if (mt.pUnk != 0) Marshal.Release(mt.pUnk);
        Marshal.FreeCoTaskMem(pmt);
    }

    /// <summary>
    /// Mirrors the native media-type layout field for field, with BOOLs as 4-byte ints; here it is
    /// only read from pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AMMediaType
    {
        public Guid majortype, subtype;
        public int bFixedSizeSamples, bTemporalCompression, lSampleSize;
        public Guid formattype;
        public nint pUnk;
        public int cbFormat;
        public nint pbFormat;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    /// <summary>88 字节：两个 RECT、码率、误码率、帧间隔（100 ns）、BITMAPINFOHEADER。</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VideoInfoHeader
    {
        public RECT rcSource, rcTarget;
        public int dwBitRate, dwBitErrorRate;
        /// <summary>
        /// Measured in 100 ns units, so 333333 means about 30 frames per second (10,000,000 /
        /// 333,333).
        /// </summary>
        public long AvgTimePerFrame;
        public BitmapInfoHeader bmiHeader;
    }
}

internal static class DsNative
{
    public const int CLSCTX_INPROC_SERVER = 1;

    /// <summary>
    /// reserved must be 0. The returned bind context is a raw pointer the caller must release.
    /// </summary>
    [DllImport("ole32")]
    public static extern int CreateBindCtx(int reserved, out nint ppbc);

    /// <summary>
    /// Returns an HRESULT and a raw interface pointer that carries one reference for the caller.
    /// </summary>
    [DllImport("ole32")]
    public static extern int CoCreateInstance(ref Guid clsid, nint outer, int ctx, ref Guid iid, out nint ppv);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out Ds.RECT rect);

    public static bool TryGetClientSize(nint hwnd, out int w, out int h)
    {
        w = h = 0;
        try
        {
            // A zero handle, a failed call or any interop exception returns false, with both sizes
            // left at 0.
            if (hwnd == 0 || !GetClientRect(hwnd, out var r)) return false;
            // Client rectangles start at 0,0, so an 800×600 client area has Right 800 and Bottom
            // 600, and the subtraction yields those sizes directly.
            w = r.Right - r.Left;
            h = r.Bottom - r.Top;
            return true;
        }
        catch { return false; }
    }
}
