/*
 * Provides a per-machine identifier and the machine name, each worked out once and cached in
 * static fields. Value first tries an identifier stored in a device.id file under the
 * ApplicationData folder. If that file is absent, unreadable or fails the format check, it hashes
 * a fixed prefix with MachineGuid, machine name and system volume serial into a new identifier and
 * tries to write it back. Every source read and every file operation swallows its exceptions, so
 * the getter still returns a value when some sources are unavailable.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace KeyMouseMapper.Services;

/// <summary>
/// 设备指纹。
/// 指纹 = SHA256 前 8 字节的十六进制大写，每 2 字节插一个 '-'，形如 "A1B2-C3D4-E5F6-1234"。
/// 一旦算出就写 %AppData%\可玩映射\device.id（UTF-8 无 BOM），以后只读盘不重算。
///
/// 算法（v1，本地计算、不发网络）：
///   source = "KewanMapper.Device.v1" + "|" + MachineGuid + "|" + Environment.MachineName + "|" + 系统盘卷序列号
///   DeviceId = SHA256(source) 前 8 字节, 每字节 X2, 每 2 字节插一个 '-', 总长 19
///
/// 非线程安全（入口单线程用够了）。
/// </summary>
public static class DeviceId
{
    private static string? _value;
    private static string? _name;

    /// <summary>格式 "A8F1-03CB-3F66-80EF" = SHA256 前 8 字节十六进制大写，总长 19。</summary>
    public static string Value
    {
        get
        {
            if (_value is not null) return _value!;
            _value = LoadOrCreate();
            return _value!;
        }
    }

    /// <summary>机器名（Environment.MachineName），读不到为空串。</summary>
    public static string Name
    {
        get
        {
            if (_name is not null) return _name!;
            // If reading the name throws, the empty string is cached, so the name is not read
            // again later in the process.
            try { _name = Environment.MachineName ?? ""; }
            catch { _name = ""; }
            return _name!;
        }
    }

    // %AppData%\可玩映射\device.id
    private static string FilePath
    {
        get
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "可玩映射");
            // Reading FilePath creates the folder as a side effect, which is what lets the write
            // in LoadOrCreate succeed on first run.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "device.id");
        }
    }

    private static string LoadOrCreate()
    {
        // 1) 旧文件在就优先用
        try
        {
            string p = FilePath;
            if (File.Exists(p))
            {
                string got = File.ReadAllText(p).Trim();
                // A file that exists but fails the format check is ignored and then overwritten
                // with the newly computed value.
                if (IsWellFormed(got)) return got;
            }
        }
        catch { /* 读坏了也重算，不让 DeviceId 抛到调用方 */ }

        // 2) 算一个新的落盘
        string computed = Compute();
        try { File.WriteAllText(FilePath, computed); }
        catch { /* 写失败也要返回算出来的值 */ }
        return computed;
    }

    private static bool IsWellFormed(string s)
    {
        // Only the length and the three dash positions are checked; the other 16 characters are
        // not tested for being hex.
        if (string.IsNullOrWhiteSpace(s)) return false;
        // 19 字符：HHHH-HHHH-HHHH-HHHH
        return s.Length == 19
            && s[4] == '-' && s[9] == '-' && s[14] == '-';
    }

    private static string Compute()
    {
        // 信源：MachineGuid + MachineName + 系统盘卷序列号
        // 任一信源读不到都退化（绝不让拼接抛异常）。
        string src = "";

        // 1) MachineGuid（只读、重启稳定；SysPrep / 重装才变）
        try
        {
            using var key = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // If the key or value is missing, appending null adds nothing, so src then starts with
            // the "|" of the next step.
            src += key?.GetValue("MachineGuid") as string;
        }
        catch { /* 读不到就只靠后两项，指纹仍能生成 */ }

        // 2) MachineName
        try { src = src + "|" + Environment.MachineName; }
        catch { /* 机器名读失败不影响指纹生成 */ }

        // 3) 系统盘卷序列号：格式化时写死的 32 位数，跨重启不变
        try
        {
            // Falls back to the C:\ root when the system directory yields no root.
            string root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            // Null buffers with zero sizes ask only for the serial. If the call returns false, the
            // serial segment is left out entirely, which changes the hash input and so the
            // resulting identifier.
            if (GetVolumeInformation(root, null, 0, out uint serial, out _, out _,
                                     null, 0))
                src = src + "|" + serial.ToString();
        }
        catch { /* 卷信息读失败也只是退化，指纹仍能生成 */ }

        // 4) 拼接 + SHA256 前 8 字节 + 十六进制大写
        byte[] digest;
        using (var sha = SHA256.Create())
            digest = sha.ComputeHash(Encoding.UTF8.GetBytes("KewanMapper.Device.v1|" + src));

        // 前 8 字节 => 16 位 hex（无 '-'）
        var hex = new StringBuilder(16);
        for (int i = 0; i < 8; i++) hex.Append(digest[i].ToString("X2"));
        // 分组：每 2 字节一个 '-'，19 字符
        string s = hex.ToString();
        // Splits the 16 hex characters into four groups of four. For example, 0123456789ABCDEF
        // becomes 0123-4567-89AB-CDEF, which is 19 characters.
        return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4) + "-" + s.Substring(12, 4);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string? rootPathName,
        StringBuilder? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer,
        int fileSystemNameSize);
}
