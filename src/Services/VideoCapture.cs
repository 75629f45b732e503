using System;
using System.Runtime.InteropServices;
namespace KeyMouseMapper.Services;

/// <summary>
/// COM binds these interfaces by IID and vtable slot order, so GUIDs and method order must match
/// the system definitions exactly.
/// </summary>
[ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICreateDevEnum  // CLSID_SystemDeviceEnum
{
    /// <summary>
    /// Returns S_FALSE (1) with a null enumerator when the category has no devices, so test for 0
    /// rather than for failure.
    /// </summary>
    [PreserveSig] int CreateClassEnumerator([In] ref Guid clsidDeviceClass, out nint ppEnumMoniker, int dwFlags);
}

/// <summary>
/// Declared with IEnumMoniker's IID. Reset and Clone lack PreserveSig, so a failing HRESULT throws.
/// </summary>
[ComImport, Guid("00000102-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDsEnumMoniker
{
    /// <summary>
    /// rgelt points to an array of celt interface pointers. S_FALSE means fewer than celt were
    /// returned, so end the loop on any non-zero result.
    /// </summary>
    [PreserveSig] int Next(int celt, nint rgelt, nint pceltFetched);
    [PreserveSig] int Skip(int celt);
    void Reset();
    void Clone(out nint ppenum);
}

[ComImport, Guid("56A86892-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDsEnumPins
{
    [PreserveSig] int Next(int celt, nint rgelt, nint pceltFetched);
    [PreserveSig] int Skip(int celt);
    void Reset();
    void Clone(out nint ppenum);
}

[ComImport, Guid("56A86895-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IBaseFilter
{
    /// <summary>
    /// Slots run IPersist first, then IMediaFilter (Stop through GetSyncSource), then the
    /// IBaseFilter methods.
    /// </summary>
    [PreserveSig] int GetClassID(out Guid pClassID);
    [PreserveSig] int Stop();
    [PreserveSig] int Pause();
    [PreserveSig] int Run(long tStart);
    [PreserveSig] int GetState(int dwMilliSecsTimeout, out int filtState);
    [PreserveSig] int SetSyncSource(nint pClock);
    [PreserveSig] int GetSyncSource(out nint pClock);
    [PreserveSig] int EnumPins(out IDsEnumPins ppEnum);
    [PreserveSig] int FindPin([MarshalAs(UnmanagedType.LPWStr)] string Id, out nint ppPin);
    [PreserveSig] int QueryFilterInfo(out nint pInfo); // FILTER_INFO 结构体
    [PreserveSig] int JoinFilterGraph(nint pGraph, [MarshalAs(UnmanagedType.LPWStr)] string pName);
    [PreserveSig] int QueryVendorInfo(out nint pVendorInfo);
}

[ComImport, Guid("C6E13340-30AC-11D0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAMStreamConfig
{
    [PreserveSig] int SetFormat(nint pmt);
    /// <summary>
    /// The returned media type is allocated by the callee and must be freed, format block included,
    /// with CoTaskMemFree.
    /// </summary>
    [PreserveSig] int GetFormat(out nint ppmt);
    [PreserveSig] int GetNumberOfCapabilities(out int piCount, out int piSize);
    /// <summary>
    /// pSCC must point to a buffer of the piSize bytes reported by GetNumberOfCapabilities. ppmt is
    /// freed the same way as for GetFormat.
    /// </summary>
    [PreserveSig] int GetStreamCaps(int iIndex, out nint ppmt, nint pSCC);
}

[ComImport, Guid("56A868B5-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IBasicVideo
{
    /// <summary>
    /// Dual interface, so the IDispatch slots come before these methods. AvgTimePerFrame is in
    /// seconds, as a double.
    /// </summary>
    [PreserveSig] int get_AvgTimePerFrame(out double pAvgTimePerFrame);
    [PreserveSig] int get_BitRate(out int pBitRate);
    [PreserveSig] int get_BitErrorRate(out int pBitErrorRate);
    [PreserveSig] int get_VideoWidth(out int pVideoWidth);
    [PreserveSig] int get_VideoHeight(out int pVideoHeight);
    [PreserveSig] int put_SourceLeft(int SourceLeft);
    [PreserveSig] int get_SourceLeft(out int pSourceLeft);
    [PreserveSig] int put_SourceWidth(int SourceWidth);
    [PreserveSig] int get_SourceWidth(out int pSourceWidth);
    [PreserveSig] int put_SourceTop(int SourceTop);
    [PreserveSig] int get_SourceTop(out int pSourceTop);
    [PreserveSig] int put_SourceHeight(int SourceHeight);
    [PreserveSig] int get_SourceHeight(out int pSourceHeight);
    [PreserveSig] int put_DestinationLeft(int DestinationLeft);
    [PreserveSig] int get_DestinationLeft(out int pDestinationLeft);
    [PreserveSig] int put_DestinationWidth(int DestinationWidth);
    [PreserveSig] int get_DestinationWidth(out int pDestinationWidth);
    [PreserveSig] int put_DestinationTop(int DestinationTop);
    [PreserveSig] int get_DestinationTop(out int pDestinationTop);
    [PreserveSig] int put_DestinationHeight(int DestinationHeight);
    [PreserveSig] int get_DestinationHeight(out int pDestinationHeight);
    [PreserveSig] int SetSourcePosition(int left, int top, int width, int height);
    [PreserveSig] int GetSourcePosition(out int pLeft, out int pTop, out int pWidth, out int pHeight);
    [PreserveSig] int SetDefaultSourcePosition();
    [PreserveSig] int SetDestinationPosition(int left, int top, int width, int height);
    [PreserveSig] int GetDestinationPosition(out int pLeft, out int pTop, out int pWidth, out int pHeight);
    [PreserveSig] int SetDefaultDestinationPosition();
    [PreserveSig] int GetVideoSize(out int pWidth, out int pHeight);
    [PreserveSig] int GetVideoPaletteEntries(int StartIndex, int Entries, out int pRetrieved, nint pPalette);
    /// <summary>
    /// Call with pDIBImage zero to get the required size in pBufferSize, then allocate and call
    /// again.
    /// </summary>
    [PreserveSig] int GetCurrentImage(ref int pBufferSize, nint pDIBImage);
    [PreserveSig] int IsUsingDefaultSource();
    [PreserveSig] int IsUsingDefaultDestination();
}

[ComImport, Guid("93E5A4E0-2D50-11D2-ABFA-00A0C9C6E38D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICaptureGraphBuilder2
{
    [PreserveSig] int SetFiltergraph(IGraphBuilder pfg);
    [PreserveSig] int GetFiltergraph(out nint ppfg);
    [PreserveSig] int SetOutputFileName(ref Guid pType, [MarshalAs(UnmanagedType.LPWStr)] string file, out nint ppbf, out nint ppSink);
    [PreserveSig] int FindInterface(ref Guid pCategory, ref Guid pType, IBaseFilter pf, ref Guid riid, out nint ppint);
    [PreserveSig] int RenderStream(ref Guid pCategory, ref Guid pType, [MarshalAs(UnmanagedType.IUnknown)] object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
    /// <summary>
    /// pstart and pstop point to REFERENCE_TIME values; zero passes NULL.
    /// </summary>
    [PreserveSig] int ControlStream(ref Guid pCategory, ref Guid pType, IBaseFilter pFilter, nint pstart, nint pstop, short wStartCookie, short wStopCookie);
    [PreserveSig] int AllocCapFile([MarshalAs(UnmanagedType.LPWStr)] string file, long dwlSize);
    [PreserveSig] int CopyCaptureFile([MarshalAs(UnmanagedType.LPWStr)] string oldFile, [MarshalAs(UnmanagedType.LPWStr)] string newFile, int fAllowEscAbort, nint pCallback);
    [PreserveSig] int FindPin([MarshalAs(UnmanagedType.IUnknown)] object pSource, int pinDirection, ref Guid pCategory, ref Guid pType, [MarshalAs(UnmanagedType.Bool)] bool fUnconnected, int num, out nint ppPin);
}
