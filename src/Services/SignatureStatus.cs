using System.Runtime.InteropServices;

namespace KeyMouseMapper.Services;

/// <summary>载体文件的 Authenticode 状态（WinVerifyTrust）。State："valid" / "unsigned" / 其余均为无效或无法判定。</summary>
public sealed class SignatureStatus
{
    public string State { get; private set; } = "unknown";
    public string? Subject { get; private set; }
    public string Detail { get; private set; } = "";

    private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public static SignatureStatus Probe(string path)
    {
        var r = new SignatureStatus();
        if (!OperatingSystem.IsWindows())
        {
            r.Detail = "当前系统没有 WinVerifyTrust，无法校验代码签名";
            return r;
        }
        try
        {
            int hr = Verify(path);
            if (hr == 0)
            {
                r.State = "valid";
#pragma warning disable SYSLIB0057
                try { r.Subject = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path).Subject; } catch { }
#pragma warning restore SYSLIB0057
                r.Detail = "签名有效";
            }
            else if (hr == TRUST_E_NOSIGNATURE)
            {
                r.State = "unsigned";
                r.Detail = "文件未签名";
            }
            else
            {
                r.State = "invalid";
                r.Detail = "WinVerifyTrust 返回 0x" + hr.ToString("X8");
            }
        }
        catch (Exception ex) { r.Detail = "签名校验出错：" + ex.Message; }
        return r;
    }

    private static int Verify(string path)
    {
        var file = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(file, pFile, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,          // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                dwUnionChoice = 1,       // WTD_CHOICE_FILE
                pFile = pFile,
                dwStateAction = 1,       // WTD_STATEACTION_VERIFY
            };
            var action = GenericVerifyV2;
            int hr = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            data.dwStateAction = 2;      // WTD_STATEACTION_CLOSE
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            return hr;
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);
}
