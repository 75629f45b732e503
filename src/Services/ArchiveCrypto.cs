/*
 * Encrypts and decrypts archive data with a per-user 32-byte AES-GCM key, generated once,
 * protected with Windows DPAPI and stored in the roaming application data folder. Protect builds
 * "AR2" blobs: three magic bytes, a 12-byte random nonce, a 16-byte tag, then ciphertext as long
 * as the input, authenticated with fixed associated data. Unprotect decrypts that layout and
 * passes any other blob to the engine's Wm_Arc_Unprotect. Wrap and Unwrap add and strip a text
 * prefix apart from encryption. Failures return null and leave a reason in LastError.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace KeyMouseMapper.Services
{
    public static class ArchiveCrypto
    {
        public const string Magic = "WMAR1";
        const string Prefix = "WMAR1:";

        /// <summary>
        /// Passed to DPAPI as optional entropy, so arc.key unprotects only with this same value.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrisatiaMapper.Archive.Key.v1");
        /// <summary>
        /// Authenticated but not stored in the blob; changing it makes every existing AR2 blob fail
        /// to decrypt.
        /// </summary>
        static readonly byte[] Aad = Encoding.UTF8.GetBytes("BrisatiaMapper.Archive.v1");

        const string InnerMagic = "AR2";
        const int NonceLen = 12, TagLen = 16;

        [DllImport("wm_engine", CallingConvention = CallingConvention.Cdecl)]
        static extern int Wm_Arc_Unprotect(byte[] blob, int blobLen, byte[] outBuf, int outCap);

        /// <summary>
        /// Cleared at the start of Protect and Unprotect and set to a reason when they fail.
        /// </summary>
        public static string LastError { get; private set; }

        /// <summary>
        /// Serializes loading or creating the key so two first calls cannot produce two different
        /// keys.
        /// </summary>
        static readonly object Gate = new object();
        static byte[] _key;
        static string KeyPath
            => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "可玩映射", "arc.key");

        /// <summary>
        /// The key is cached after the first success. If arc.key exists but does not unprotect to
        /// exactly 32 bytes, a new key is generated and written over it, after which blobs under
        /// the old key no longer decrypt. The file is written to a .tmp path first, then replaced
        /// or moved into place. On failure nothing is cached, so the next call tries again.
        /// </summary>
        static byte[] LocalKey()
        {
            lock (Gate)
            {
                if (_key != null) return _key;
                try
                {
                    var p = KeyPath;
                    if (System.IO.File.Exists(p))
                    {
                        var u = Dpapi.Unprotect(System.IO.File.ReadAllBytes(p), Entropy);
                        if (u != null && u.Length == 32) { _key = u; return _key; }
                        LastError = "本地存档密钥读取失败（arc.key 损坏或属于其他 Windows 用户）";
                    }
                    var k = new byte[32];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(k);
                    var prot = Dpapi.Protect(k, Entropy);
                    if (prot == null) { LastError = "本地存档密钥保存失败（DPAPI 不可用）"; return null; }
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
                    var tmp = p + ".tmp";
                    System.IO.File.WriteAllBytes(tmp, prot);
                    if (System.IO.File.Exists(p)) System.IO.File.Replace(tmp, p, null);
                    else System.IO.File.Move(tmp, p);
                    _key = k;
                    return _key;
                }
                catch (Exception ex) { LastError = "本地存档密钥初始化失败：" + ex.Message; return null; }
            }
        }

        /// <summary>
        /// True only when the engine is available and both the seal and lease checks return 0 with
        /// a value of 1; any exception gives false. Protect and Unprotect do not consult it.
        /// </summary>
        public static bool HasLiveSession()
        {
            try
            {
                if (!EngineService.Instance.IsAvailable) return false;
                if (Interop.EngineApi.Entry_SealOk(out int ok) != 0 || ok != 1) return false;
                if (Interop.EngineApiLease.Entry_LeaseOk(out int lease) != 0 || lease != 1) return false;
                return true;
            }
            catch { return false; }
        }

        public static bool Available => HasLiveSession();

        public static byte[] Protect(byte[] plain)
        {
            // Null or empty input returns null without touching LastError.
            if (plain == null || plain.Length == 0) return null;
            LastError = null;
            var key = LocalKey();
            if (key == null) return null;
            try
            {
                // Example: 10 plain bytes give 3 + 12 + 16 + 10 = 41 output bytes.
                var outBuf = new byte[InnerMagic.Length + NonceLen + TagLen + plain.Length];
                int p = 0;
                foreach (char c in InnerMagic) outBuf[p++] = (byte)c;
                var nonce = new byte[NonceLen];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
                Array.Copy(nonce, 0, outBuf, p, NonceLen); p += NonceLen;
                // Reserves the tag slot ahead of the ciphertext; Encrypt fills it.
                int tagOff = p; p += TagLen;
                int ctOff = p;
                using (var aes = new AesGcm(key, TagLen))
                    aes.Encrypt(nonce, plain, outBuf.AsSpan(ctOff, plain.Length), outBuf.AsSpan(tagOff, TagLen), Aad);
                return outBuf;
            }
            catch (Exception ex) { LastError = "本地存档加密失败：" + ex.Message; return null; }
        }

        public static byte[] Unprotect(byte[] blob)
        {
            // 32 bytes is the smallest "AR2" blob (one plain byte).
            if (blob == null || blob.Length < 32) return null;
            LastError = null;

            // Reading the first three bytes relies on the length check above.
            if (blob[0] == (byte)'A' && blob[1] == (byte)'R' && blob[2] == (byte)'2')
            {
                try
                {
                    int hdr = InnerMagic.Length + NonceLen + TagLen;
                    int ctLen = blob.Length - hdr;
                    if (ctLen <= 0) return null;
                    var key = LocalKey();
                    if (key == null) return null;
                    var plain = new byte[ctLen];
                    // Decrypt throws when the tag does not match, as with a different key, altered
                    // bytes or different associated data; the catch turns that into null.
                    using (var aes = new AesGcm(key, TagLen))
                        aes.Decrypt(blob.AsSpan(InnerMagic.Length, NonceLen),
                                    blob.AsSpan(hdr, ctLen),
                                    blob.AsSpan(InnerMagic.Length + NonceLen, TagLen),
                                    plain, Aad);
                    return plain;
                }
                catch (Exception ex) { LastError = "本地存档解密失败（密钥不符或文件被改）：" + ex.Message; return null; }
            }
            // The output buffer is sized like the input, and a result of zero or less counts as
            // failure; the plaintext is then copied to its exact length.
            try
            {
                var outBuf = new byte[blob.Length];
                int n = Wm_Arc_Unprotect(blob, blob.Length, outBuf, outBuf.Length);
                if (n <= 0) { LastError = "旧格式存档解不开（它用的是当次登录的临时密钥，重启后已失效）"; return null; }
                var plain = new byte[n]; Array.Copy(outBuf, plain, n); return plain;
            }
            catch (Exception ex) { LastError = "旧格式存档解密异常：" + ex.Message; return null; }
        }

        /// <summary>
        /// Example: a 41-byte cipher becomes 47 bytes behind the six ASCII prefix bytes.
        /// </summary>
        public static byte[] Wrap(byte[] cipher)
        {
            var pre = Encoding.ASCII.GetBytes(Prefix);
            var r = new byte[pre.Length + cipher.Length];
            Array.Copy(pre, r, pre.Length);
            Array.Copy(cipher, 0, r, pre.Length, cipher.Length);
            return r;
        }

        /// <summary>
        /// Input no longer than the prefix, or with a different prefix, returns null, so a bare
        /// prefix with no payload is rejected.
        /// </summary>
        public static byte[] Unwrap(byte[] raw)
        {
            if (raw == null || raw.Length <= Prefix.Length) return null;
            var pre = Encoding.ASCII.GetBytes(Prefix);
            for (int i = 0; i < pre.Length; i++) if (raw[i] != pre[i]) return null;
            var r = new byte[raw.Length - pre.Length];
            Array.Copy(raw, pre.Length, r, 0, r.Length);
            return r;
        }

        /// <summary>
        /// Calls CryptProtectData and CryptUnprotectData with only CRYPTPROTECT_UI_FORBIDDEN, so
        /// data is bound to the current Windows user and no prompt is shown.
        /// </summary>
        static class Dpapi
        {
            const uint CRYPTPROTECT_UI_FORBIDDEN = 0x1;

            [StructLayout(LayoutKind.Sequential)]
            struct Blob
            {
                public int cbData;
                public IntPtr pbData;
            }

            [DllImport("crypt32.dll", SetLastError = true)]
            static extern bool CryptProtectData(ref Blob pDataIn, IntPtr szDataDescr, ref Blob pOptionalEntropy,
                IntPtr pvReserved, IntPtr pPromptStruct, uint dwFlags, ref Blob pDataOut);

            [DllImport("crypt32.dll", SetLastError = true)]
            static extern bool CryptUnprotectData(ref Blob pDataIn, IntPtr ppszDataDescr, ref Blob pOptionalEntropy,
                IntPtr pvReserved, IntPtr pPromptStruct, uint dwFlags, ref Blob pDataOut);

            [DllImport("kernel32.dll", SetLastError = true)]
            static extern IntPtr LocalFree(IntPtr h);

            /// <summary>
            /// Copies data to unmanaged memory; callers free it with LocalFree in their finally
            /// blocks, which matches AllocHGlobal on Windows.
            /// </summary>
            static Blob ToBlob(byte[] data)
            {
                var p = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, p, data.Length);
                return new Blob { cbData = data.Length, pbData = p };
            }

            /// <summary>
            /// The output buffer belongs to the API and is freed after copying, even if the copy
            /// throws.
            /// </summary>
            static byte[] FromBlobAndFree(ref Blob b)
            {
                try
                {
                    var out_ = new byte[b.cbData];
                    Marshal.Copy(b.pbData, out_, 0, b.cbData);
                    return out_;
                }
                finally { LocalFree(b.pbData); }
            }

            /// <summary>
            /// Returns null when the API call fails; both input copies are freed on every path.
            /// </summary>
            public static byte[] Protect(byte[] plain, byte[] entropy)
            {
                var bIn = ToBlob(plain);
                var bEnt = ToBlob(entropy);
                var bOut = new Blob();
                try
                {
                    if (!CryptProtectData(ref bIn, IntPtr.Zero, ref bEnt, IntPtr.Zero, IntPtr.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN, ref bOut)) return null;
                    return FromBlobAndFree(ref bOut);
                }
                finally { LocalFree(bIn.pbData); LocalFree(bEnt.pbData); }
            }

            /// <summary>
            /// Returns null when the data was protected by another Windows user or with different
            /// entropy.
            /// </summary>
            public static byte[] Unprotect(byte[] prot, byte[] entropy)
            {
                var bIn = ToBlob(prot);
                var bEnt = ToBlob(entropy);
                var bOut = new Blob();
                try
                {
                    if (!CryptUnprotectData(ref bIn, IntPtr.Zero, ref bEnt, IntPtr.Zero, IntPtr.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN, ref bOut)) return null;
                    return FromBlobAndFree(ref bOut);
                }
                finally { LocalFree(bIn.pbData); LocalFree(bEnt.pbData); }
            }
        }
    }
}
