/*
 * Holds one capture device's display name and path together with a raw COM moniker pointer.
 * Dispose releases that pointer and zeroes it, so a second Dispose releases nothing. ToString
 * shows a placeholder label when the name is empty.
 */
using System;
using System.Runtime.InteropServices;

namespace KeyMouseMapper.Services
{
    /// <summary>从 DirectShow MONIKER 枚举出来的采集设备条目。</summary>
    public sealed class CaptureDeviceInfo : IDisposable
    {
        public string FriendlyName { get; }
        public string DevicePath { get; }
        internal nint MonikerPtr;

        internal CaptureDeviceInfo(string friendlyName, string devicePath, nint moniker)
        {
            FriendlyName = friendlyName;
            DevicePath = devicePath;
            MonikerPtr = moniker;
        }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(FriendlyName)) return FriendlyName;
            return "(未命名设备)";
        }

        public void Dispose()
        {
            if (MonikerPtr != nint.Zero)
            {
                try { Marshal.Release(MonikerPtr); } catch { }
                MonikerPtr = nint.Zero;
            }
        }
    }

}
