/*
 * Shows a DirectShow video capture device as a live preview drawn inside a host window.
 * EnumerateDevices lists video input devices, each with a name and a moniker pointer. StartPreview
 * binds that moniker to a source filter, builds a filter graph through the capture graph builder,
 * attaches the video window to the host handle, reads the format and runs the graph. Every COM
 * interface of the graph is held in instance fields, and StopPreview releases them and resets the
 * public state; StartPreview, Dispose and every StartPreview failure path go through it.
 * SetVideoOwner, SetVideoPosition and RefreshVideoFormat only act while a graph built by
 * StartPreview is alive.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static KeyMouseMapper.Services.Ds;

namespace KeyMouseMapper.Services
{
    // DirectShow 视频采集预览。
    // 本类的调用方全部在 UI 线程调用，故不作跨线程同步。
    public sealed class CaptureService : IDisposable
    {
        /// <summary>
        /// Host window handle last given to the video window; StopPreview sets it back to zero.
        /// </summary>
        private IntPtr _owner = IntPtr.Zero;
        /// <summary>
        /// COM interfaces of the current graph; all are null when no preview is open, and
        /// StopPreview releases each one and sets it back to null.
        /// </summary>
        private IBaseFilter _sourceFilter;
        private IGraphBuilder _graph;
        private ICaptureGraphBuilder2 _captureBuilder;
        private IMediaControl _mediaControl;
        private IVideoWindow _videoWindow;
        private IBasicVideo _basicVideo;
        private bool _disposed;

        /// <summary>
        /// True only after Run succeeded in StartPreview; StopPreview clears it.
        /// </summary>
        public bool IsPreviewing { get; private set; }
        /// <summary>
        /// Width, height and frame rate are 0 when unknown or stopped, and are filled from
        /// ProbeVideoFormat.
        /// </summary>
        public int VideoWidth { get; private set; }
        public int VideoHeight { get; private set; }
        public double FrameRate { get; private set; }

        /// <summary>DirectShow 视频输入设备枚举（CLSID_VideoInputDeviceCategory）。
        /// 返回的每个 MonikerPtr 已追加一次引用，调用方使用完毕后须 Marshal.Release。</summary>
        public static List<CaptureDeviceInfo> EnumerateDevices(out string errorMessage)
        {
            errorMessage = null;
            var list = new List<CaptureDeviceInfo>();
            IntPtr enumPtr = IntPtr.Zero;
            IntPtr bindCtx = IntPtr.Zero;
            try
            {
                // The enumerator is created through IUnknown and then cast to ICreateDevEnum; a
                // null result means CoCreateInstance failed or returned no pointer.
                object comObject = ComCreate(Ds.ClsidSystemDeviceEnum, IidIUnknown);
                if (comObject == null) { errorMessage = "无法创建 DirectShow 系统设备枚举器（组件未注册？）"; return list; }

                var createDevEnum = (ICreateDevEnum)comObject;
                Guid catVideo = Ds.VideoInputDeviceCategory;
                int hr = createDevEnum.CreateClassEnumerator(ref catVideo, out enumPtr, 0);
                if (hr < 0) { errorMessage = "无法枚举视频输入设备：" + Ds.Describe(hr); return list; }
                if (enumPtr == IntPtr.Zero) return list;   // 机器上没有任何采集类视频设备

                // One bind context is shared by every BindToStorage call in the loop and released
                // in the outer finally.
                DsNative.CreateBindCtx(0, out bindCtx);
                var e = (IDsEnumMoniker)Marshal.GetObjectForIUnknown(enumPtr);
                // Next writes the fetched moniker pointer into this unmanaged slot, so the slot is
                // zeroed before each call to tell a real result from none.
                IntPtr fetchedPtr = Marshal.AllocHGlobal(IntPtr.Size);
                try
                {
                    while (true)
                    {
                        Marshal.WriteIntPtr(fetchedPtr, IntPtr.Zero);
                        // Any HRESULT other than S_OK (0), including S_FALSE at the end of the
                        // list, stops the loop.
                        if (e.Next(1, fetchedPtr, IntPtr.Zero) != 0) break;
                        IntPtr monPtr = Marshal.ReadIntPtr(fetchedPtr);
                        if (monPtr == IntPtr.Zero) break;

                        string friendly = null, displayName = null;
                        try
                        {
                            // Each device has its own try, so one device that throws still gets
                            // listed, just without a name or display name.
                            var mon = (IDsMoniker)Marshal.GetObjectForIUnknown(monPtr);

                            // 设备名从属性袋读取：先取 "FriendlyName"，取不到再取 "Description"。
                            Guid iidBag = IidIPropertyBag;
                            int bindHr = mon.BindToStorage(bindCtx, IntPtr.Zero, ref iidBag, out IntPtr bagPtr);
                            if (bindHr >= 0 && bagPtr != IntPtr.Zero)
                            {
                                try
                                {
                                    var bag = (IDsPropertyBag)Marshal.GetObjectForIUnknown(bagPtr);
                                    try
                                    {
                                        object nameV = null;
                                        // A failed read or a non-string value leaves friendly
                                        // null, which triggers the Description fallback below.
                                        if (bag.Read("FriendlyName", ref nameV, IntPtr.Zero) >= 0)
                                            friendly = nameV as string;
                                        if (string.IsNullOrWhiteSpace(friendly))
                                        {
                                            object descV = null;
                                            if (bag.Read("Description", ref descV, IntPtr.Zero) >= 0)
                                                friendly = descV as string;
                                        }
                                    }
                                    finally { ReleaseCom(bag); }
                                }
                                finally { Marshal.Release(bagPtr); }
                            }

                            ((System.Runtime.InteropServices.ComTypes.IMoniker)Marshal.GetObjectForIUnknown(monPtr))
                                .GetDisplayName(null, null, out string dn);
                            // The display name comes from the standard ComTypes IMoniker view of
                            // the same pointer; if that throws, displayName stays null.
                            displayName = dn;
                        }
                        catch { /* 单个设备取不到信息不影响其它设备 */ }

                        Marshal.AddRef(monPtr);   // 随 CaptureDeviceInfo 带出，使用完后由调用方释放
                        // A blank name becomes a fixed placeholder; any other name is trimmed.
                        list.Add(new CaptureDeviceInfo(
                            string.IsNullOrWhiteSpace(friendly) ? "未命名视频设备" : friendly.Trim(),
                            displayName,
                            monPtr));
                        // Drops the reference that Next handed out, so the device entry keeps only
                        // the one added by AddRef above.
                        Marshal.Release(monPtr);
                    }
                }
                finally { Marshal.FreeHGlobal(fetchedPtr); }
            }
            catch (COMException ex)
            {
                // COM failures are reported through Ds.Describe of the HRESULT; the list gathered
                // so far is still returned.
                errorMessage = "枚举视频输入设备失败：" + Ds.Describe(ex.HResult);
            }
            catch (Exception ex)
            {
                errorMessage = "枚举视频输入设备失败：" + ex.Message;
            }
            finally
            {
                // Release failures are swallowed so cleanup cannot replace the error message
                // already set.
                if (enumPtr != IntPtr.Zero) { try { Marshal.Release(enumPtr); } catch { } }
                if (bindCtx != IntPtr.Zero) { try { Marshal.Release(bindCtx); } catch { } }
            }
            return list;
        }

        /// <summary>把指定采集设备接入滤镜图并把预览画面交给传入的窗口句柄。</summary>
        public bool StartPreview(CaptureDeviceInfo device, IntPtr owner, out string errorMessage)
        {
            errorMessage = null;
            // Argument checks return before StopPreview, so an invalid call leaves a running
            // preview untouched.
            if (device == null) { errorMessage = "没有选中任何设备"; return false; }
            if (owner == IntPtr.Zero) { errorMessage = "视频窗口句柄尚未就绪，请重新进入本页再试"; return false; }

            // Any earlier graph is torn down first, so a second StartPreview rebuilds from scratch
            // rather than stacking graphs.
            StopPreview();
            IntPtr bindCtx = IntPtr.Zero;
            try
            {
                if (device.MonikerPtr == IntPtr.Zero)
                { errorMessage = "该设备的绑定信息已失效，请点「刷新设备」重新枚举"; return false; }

                DsNative.CreateBindCtx(0, out bindCtx);
                var moniker = (IDsMoniker)Marshal.GetObjectForIUnknown(device.MonikerPtr);
                Guid iidInPin = Ds.IidIBaseFilter;
                // Binding the moniker asks for IBaseFilter and creates the device's source filter.
                int hr = moniker.BindToObject(bindCtx, IntPtr.Zero, ref iidInPin, out IntPtr filterPtr);
                if (!Ds.Ok(hr) || filterPtr == IntPtr.Zero)
                { errorMessage = "无法创建采集设备实例：" + Ds.Describe(hr) + "（设备可能已被占用或已拔出）"; return false; }
                // The RCW takes its own reference, so the raw pointer from BindToObject is
                // released in finally either way.
                try { _sourceFilter = (IBaseFilter)Marshal.GetObjectForIUnknown(filterPtr); }
                finally { Marshal.Release(filterPtr); }

                // Each creation failure calls StopPreview before returning, so half-built fields
                // such as _sourceFilter are released.
                _graph = (IGraphBuilder)ComCreate(Ds.ClsidFilterGraph, IidIUnknown);
                if (_graph == null) { errorMessage = "无法创建 DirectShow 滤镜图（REGDB_E_CLASSNOTREG）"; StopPreview(); return false; }
                _captureBuilder = (ICaptureGraphBuilder2)ComCreate(Ds.ClsidCaptureGraphBuilder2, IidIUnknown);
                if (_captureBuilder == null) { errorMessage = "无法创建 DirectShow 采集图构建器"; StopPreview(); return false; }
                // The builder is attached to the graph before RenderStream so the filters it adds
                // go into this graph.
                _captureBuilder.SetFiltergraph(_graph);

                hr = _graph.AddFilter(_sourceFilter, device.FriendlyName);
                if (!Ds.Ok(hr)) { errorMessage = "把采集设备加入滤镜图失败：" + Ds.Describe(hr); StopPreview(); return false; }

                // IMediaControl, IBasicVideo and IVideoWindow are all obtained by casting the
                // graph object; IBasicVideo is optional and left null if its cast throws.
                _mediaControl = (IMediaControl)(object)_graph;
                try { _basicVideo = (IBasicVideo)(object)_graph; } catch { _basicVideo = null; }

                // 先按预览输出引脚建图，再退一步按采集输出引脚尝试，最后逐个输出引脚交给滤镜图自动渲染。
                hr = TryRenderStream(_captureBuilder, _graph, _sourceFilter);
                if (!Ds.Ok(hr)) { errorMessage = "无法建立预览链路：" + Ds.Describe(hr) + "（设备可能已被其它程序独占）"; StopPreview(); return false; }

                // The owner and position are set only after rendering, because the graph passes
                // IVideoWindow calls on to the renderer that TryRenderStream added.
                _videoWindow = (IVideoWindow)(object)_graph;
                SetVideoOwnerInternal(owner);
                // 建图之后立即按宿主窗口客户区定位一次画面窗口。
                DsNative.TryGetClientSize(owner, out int initW, out int initH);
                // Position is set only when the host reports a positive client size; otherwise it
                // waits for a later SetVideoPosition call.
                if (initW > 0 && initH > 0) SetVideoPosition(0, 0, initW, initH);
                // -1 is OATRUE, which shows the window.
                _videoWindow.put_Visible(-1);

                // The format is read before Run; RefreshVideoFormat can read it again once the
                // graph is running.
                ProbeVideoFormat(out int w, out int h, out double fps);
                VideoWidth = w; VideoHeight = h; FrameRate = fps;

                // A Run failure also tears down the graph, so IsPreviewing never becomes true for
                // a graph that did not start.
                hr = _mediaControl.Run();
                if (!Ds.Ok(hr)) { errorMessage = "启动预览失败：" + Ds.Describe(hr); StopPreview(); return false; }

                IsPreviewing = true;
                return true;
            }
            catch (COMException ex)
            {
                // Every exception path tears the graph down before setting the message, leaving
                // the object ready for another StartPreview.
                StopPreview();
                errorMessage = "打开采集设备失败：" + Ds.Describe(ex.HResult);
                return false;
            }
            catch (InvalidCastException ex)
            {
                StopPreview();
                errorMessage = "采集设备缺少必要的 DirectShow 接口：" + ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                StopPreview();
                errorMessage = "打开采集设备失败：" + ex.Message;
                return false;
            }
            finally
            {
                // The bind context is released on success and failure alike.
                if (bindCtx != IntPtr.Zero) { try { Marshal.Release(bindCtx); } catch { } }
            }
        }

        /// <summary>停止采集并释放 DirectShow 全部资源（可重复调用）。</summary>
        public void StopPreview()
        {
            // Public state is reset first, so callers see a stopped preview even if the COM calls
            // below throw.
            IsPreviewing = false;
            VideoWidth = VideoHeight = 0; FrameRate = 0;
            // Each step has its own try so that one failing call does not skip releasing the rest.
            try { _mediaControl?.Stop(); } catch { }
            // 先隐藏画面窗口，再把它从宿主句柄上摘离，避免宿主窗口销毁后 DirectShow 还往上面画帧
            try
            {
                if (_videoWindow != null)
                {
                    try { _videoWindow.put_Visible(0); } catch { }
                    try { _videoWindow.put_Owner(IntPtr.Zero); } catch { }
                }
            }
            catch { }
            // The source filter is taken out of the graph before the references are dropped.
            try { if (_sourceFilter != null && _graph != null) _graph.RemoveFilter(_sourceFilter); } catch { }
            ReleaseCom(_videoWindow); _videoWindow = null;
            ReleaseCom(_basicVideo); _basicVideo = null;
            ReleaseCom(_mediaControl); _mediaControl = null;
            ReleaseCom(_captureBuilder); _captureBuilder = null;
            ReleaseCom(_sourceFilter); _sourceFilter = null;
            ReleaseCom(_graph); _graph = null;
            _owner = IntPtr.Zero;
        }

        /// <summary>预览运行后重新读取画面尺寸与帧率，只覆盖读到的有效值。</summary>
        public void RefreshVideoFormat()
        {
            // Without a running preview the last values are left as they are.
            if (!IsPreviewing) return;
            try
            {
                ProbeVideoFormat(out int w, out int h, out double fps);
                // Only positive values overwrite, so a probe that returns 0x0 after start keeps,
                // say, the 1280x720 read in StartPreview.
                if (w > 0 && h > 0) { VideoWidth = w; VideoHeight = h; }
                if (fps > 0) FrameRate = fps;
            }
            catch { }
        }

        /// <summary>宿主窗口句柄变化后，把画面窗口重新挂到新的句柄上。</summary>
        public bool SetVideoOwner(IntPtr owner)
        {
            // Fails without a video window, that is, before StartPreview has rendered or after
            // StopPreview.
            if (_videoWindow == null || owner == IntPtr.Zero) return false;
            try { SetVideoOwnerInternal(owner); return true; }
            catch (COMException) { return false; }
            catch (Exception) { return false; }
        }

        /// <summary>把画面窗口定位到指定区域，并确保其可见。</summary>
        public bool SetVideoPosition(int left, int top, int width, int height)
        {
            if (_videoWindow == null) return false;
            // Sizes are clamped to at least 1, so a 0x0 request becomes a 1x1 window.
            width = Math.Max(1, width); height = Math.Max(1, height);
            try
            {
                if (!Ds.Ok(_videoWindow.SetWindowPosition(left, top, width, height))) return false;
                // Visibility is set again after each move, so a window hidden elsewhere reappears.
                _videoWindow.put_Visible(-1);
                return true;
            }
            catch (COMException) { return false; }
            catch (Exception) { return false; }
        }

        public void Dispose()
        {
            // The flag makes Dispose act once; StopPreview itself can also be repeated.
            if (_disposed) return;
            _disposed = true;
            StopPreview();
        }

        // ---- 内部工具 ----

        private void SetVideoOwnerInternal(IntPtr owner)
        {
            // Expects _videoWindow to be non-null; StartPreview sets it just before the call and
            // SetVideoOwner checks it.
            _owner = owner;
            _videoWindow.put_Owner(owner);
            _videoWindow.put_MessageDrain(owner);   // 画面窗口收到的鼠标/键盘消息转发给宿主窗口
            _videoWindow.put_WindowStyle(0x46000000); // WS_CHILD | WS_CLIPSIBLINGS | WS_CLIPCHILDREN
        }

        /// <summary>先按预览输出引脚建图，再退一步按采集输出引脚，最后逐个输出引脚交给滤镜图渲染；
        /// 返回成功的 HRESULT，全部失败则返回最后一次失败的 HRESULT。</summary>
        private static int TryRenderStream(ICaptureGraphBuilder2 builder, IGraphBuilder graph, IBaseFilter source)
        {
            // All three attempts use the same video media type.
            Guid mediaType = Ds.MediaTypeVideo;
            // 预览输出引脚不可用时，就试下一种
            Guid pinType = Ds.PinCategoryPreview;
            // Null intermediate and sink filters let the builder choose a default renderer for the
            // pin.
            int hr = builder.RenderStream(ref pinType, ref mediaType, source, null, null);
            if (Ds.Ok(hr)) return hr;
            pinType = Ds.PinCategoryCapture;
            hr = builder.RenderStream(ref pinType, ref mediaType, source, null, null);
            if (Ds.Ok(hr)) return hr;
            // The capture attempt's HRESULT is kept as the result if pin enumeration does no
            // better.
            int fallbackHr = hr;

            // 退而求其次：遍历源滤镜的引脚，把输出引脚交给 IGraphBuilder::Render
            IntPtr fetchedPtr = IntPtr.Zero;
            try
            {
                // The pin enumerator comes from IBaseFilter::EnumPins. If the filter gives none,
                // the capture-category HRESULT is returned.
                if (source.EnumPins(out IDsEnumPins enumerator) < 0 || enumerator == null) return fallbackHr;
                try
                {
                    // The slot is allocated only once the enumerator exists and is freed in the
                    // outer finally.
                    fetchedPtr = Marshal.AllocHGlobal(IntPtr.Size);
                    while (true)
                    {
                        Marshal.WriteIntPtr(fetchedPtr, IntPtr.Zero);
                        // Any non-zero result ends the loop, as in the device enumeration.
                        if (enumerator.Next(1, fetchedPtr, IntPtr.Zero) != 0) break;
                        IntPtr pinPtr = Marshal.ReadIntPtr(fetchedPtr);
                        if (pinPtr == IntPtr.Zero) break;
                        try
                        {
                            var pin = (IPin)Marshal.GetObjectForIUnknown(pinPtr);
                            try
                            {
                                int dir = 0;
                                if (pin.QueryDirection(out dir) >= 0 && dir == 1) // PINDIR_OUTPUT
                                {
                                    // The first output pin that renders wins; a failure is
                                    // remembered and the next pin is tried, so the last failure is
                                    // what gets returned.
                                    int renderHr = graph.Render(pinPtr);
                                    if (Ds.Ok(renderHr)) return renderHr;
                                    fallbackHr = renderHr;
                                }
                            }
                            finally { ReleaseCom(pin); Marshal.Release(pinPtr); }
                        }
                        catch { try { Marshal.Release(pinPtr); } catch { } }
                    }
                }
                finally { ReleaseCom(enumerator); }
            }
            catch { }
            finally
            {
                if (fetchedPtr != IntPtr.Zero) { try { Marshal.FreeHGlobal(fetchedPtr); } catch { } }
            }
            return fallbackHr;
        }

        /// <summary>主要走 IAMStreamConfig::GetFormat 取当前管脚格式（VideoInfoHeader）；取不到再退 IBasicVideo。</summary>
        private void ProbeVideoFormat(out int width, out int height, out double fps)
        {
            // Outputs start at 0, so a failed step leaves an unknown result rather than stale
            // values.
            width = height = 0; fps = 0;
            IntPtr cfgPtr = IntPtr.Zero;
            try
            {
                Guid iidCfg = IidIAMSStreamConfig;
                Guid pinType = Ds.PinCategoryCapture;
                Guid mediaType = Ds.MediaTypeVideo;
                // FindInterface looks for IAMStreamConfig on the capture pin of the source filter.
                if (_captureBuilder != null &&
                    _captureBuilder.FindInterface(ref pinType, ref mediaType, _sourceFilter, ref iidCfg, out cfgPtr) >= 0 &&
                    cfgPtr != IntPtr.Zero)
                {
                    try
                    {
                        var cfg = (IAMStreamConfig)Marshal.GetObjectForIUnknown(cfgPtr);
                        try
                        {
                            // GetFormat allocates the media type; Ds.FreeMediaType in finally
                            // releases it whether or not the header is read.
                            if (cfg.GetFormat(out IntPtr mtPtr) >= 0 && mtPtr != IntPtr.Zero)
                            {
                                try
                                {
                                    var mt = Marshal.PtrToStructure<Ds.AMMediaType>(mtPtr);
                                    // The format block must be a VideoInfoHeader (not, say, a
                                    // VideoInfoHeader2, whose bitmap header sits further on) and at
                                    // least as long as one before it is read as one; otherwise the
                                    // IBasicVideo fallback below reads the size.
                                    if (mt.formattype == FormatVideoInfo && mt.pbFormat != IntPtr.Zero && mt.cbFormat >= Marshal.SizeOf<Ds.VideoInfoHeader>())
                                    {
                                        var vih = Marshal.PtrToStructure<Ds.VideoInfoHeader>(mt.pbFormat);
                                        // Abs is used because biHeight is negative for top-down
                                        // bitmaps.
                                        width = Math.Abs(vih.bmiHeader.biWidth);
                                        height = Math.Abs(vih.bmiHeader.biHeight);
                                        // AvgTimePerFrame is in 100 ns units, so 333333 gives
                                        // 10000000 / 333333 ≈ 30.0 fps; 0 leaves fps unknown.
                                        if (vih.AvgTimePerFrame > 0) fps = 10000000.0 / vih.AvgTimePerFrame;
                                    }
                                }
                                finally { Ds.FreeMediaType(mtPtr); }
                            }
                        }
                        finally { ReleaseCom(cfg); }
                    }
                    finally { Marshal.Release(cfgPtr); }
                }
            }
            catch { }

            // Returns as soon as the stream config gave a size, even if fps stayed 0.
            if (width > 0 && height > 0) return;

            // 退一步：IBasicVideo::GetVideoSize（建图之后才有意义）
            try
            {
                // The fallback reads the size from the renderer through the graph.
                if (_basicVideo != null && _basicVideo.GetVideoSize(out int w, out int h) >= 0)
                { width = w; height = h; }
                // IBasicVideo reports seconds per frame as a double, so fps is the reciprocal, for
                // example 0.04 gives 25.
                if (fps <= 0 && _basicVideo != null && _basicVideo.get_AvgTimePerFrame(out double atpf) >= 0 && atpf > 0)
                    fps = 1.0 / atpf;
            }
            catch { }
        }

        /// <summary>
        /// Interface and format identifiers passed to the COM calls above.
        /// </summary>
        private static readonly Guid IidIUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        private static readonly Guid IidIPropertyBag = new Guid("55272A00-42CB-11CE-8135-00AA004BB851");
        private static readonly Guid IidIAMSStreamConfig = new Guid("C6E13340-30AC-11D0-A18C-00A0C9118956");
        private static readonly Guid FormatVideoInfo = new Guid("05589F80-C356-11CE-BF01-00AA0055595A");

        /// <summary>创建进程内 COM 组件并返回其 RCW；失败返回 null。</summary>
        private static object ComCreate(Guid clsid, Guid iid)
        {
            // Copies are needed because CoCreateInstance takes both GUIDs by ref.
            Guid clsidMut = clsid, iidMut = iid;
            if (!Ds.Ok(DsNative.CoCreateInstance(ref clsidMut, IntPtr.Zero, DsNative.CLSCTX_INPROC_SERVER, ref iidMut, out IntPtr raw)) || raw == IntPtr.Zero) return null;
            // The RCW keeps its own reference, so the raw pointer from CoCreateInstance is
            // released in any case.
            try { return Marshal.GetObjectForIUnknown(raw); }
            finally { Marshal.Release(raw); }
        }

        /// <summary>有效 RCW 用 FinalReleaseComObject；非 RCW 的残留物静默跳过。</summary>
        private static void ReleaseCom(object comObject)
        {
            if (comObject == null) return;
            // Non-COM objects are skipped and exceptions are swallowed so teardown continues
            // through the remaining fields.
            try { if (Marshal.IsComObject(comObject)) Marshal.FinalReleaseComObject(comObject); }
            catch { }
        }
    }
}
