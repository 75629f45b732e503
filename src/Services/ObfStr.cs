/*
 * Maps a fixed set of integer ids to strings stored as Base64 in ObfStrData and turns them back
 * into text on request. Decode XORs the Base64 bytes with a keystream from SHA-256 over a 32-byte
 * seed assembled from ObfStrData, the item index and a block counter, so each index gets its own
 * keystream. Api returns "" for an unknown id or any failure, so callers must handle an empty
 * result.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace KeyMouseMapper.Services;

internal static class ObfStr
{
    /// <summary>
    /// Each constant is an index into ObfStrData.Items, so the order there has to match these
    /// values.
    /// </summary>
    internal const int ApiServer = 0;
    internal const int ApiNotice = 1;
    internal const int ApiEmailCode = 2;
    internal const int ApiRegister = 3;
    internal const int ApiLogin = 4;
    internal const int ApiMe = 5;
    internal const int ApiRedeem = 6;
    internal const int ApiProfile = 7;
    internal const int ApiSeal = 8;
    internal const int ApiLease = 9;
    internal const int ApiLeaseRel = 10;
    internal const int ApiV2Start = 11;
    internal const int ApiV2Complete = 12;
    internal const int ApiV2Renew = 13;
    internal const int ApiSchemes = 14;
    internal const int ApiRate = 15;
    internal const int ApiReport = 16;
    internal const int ApiSessionTouch = 17;
    internal const int ApiBackupUpload = 18;
    internal const int ApiBackupDownload = 19;
    internal const int ApiBackupInfo = 20;
    internal const int ApiBackupDelete = 21;
    internal const int ApiBackupList = 22;

    // -BEGIN OBFSTR-
    internal static string Api(int idx)
    {
        // Any exception while reading or decoding gives "" rather than propagating.
        try
        {
            string[] items = ObfStrData.Items;
            if (idx < 0 || idx >= items.Length) return "";
            return Decode(idx, items[idx]);
        }
        catch
        {
            // 失败开放：必须失败开放（fail-open），不误伤合法用户
            return "";
        }
    }

    private static string Decode(int idx, string b64)
    {
        // An empty stored entry gives "" without touching the keystream.
        if (string.IsNullOrEmpty(b64)) return "";
        byte[] data = Convert.FromBase64String(b64);
        byte[] ks = Keystream(Seed(), idx, data.Length);
        // XOR runs in place on the decoded bytes, with a keystream exactly as long as the data.
        for (int i = 0; i < data.Length; i++) data[i] ^= ks[i];
        return Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// The four 8-byte parts fill the seed in order; a part shorter than 8 bytes makes BlockCopy
    /// throw, which Api turns into "".
    /// </summary>
    private static byte[] Seed()
    {
        byte[] s = new byte[32];
        Buffer.BlockCopy(ObfStrData.SeedPart1, 0, s, 0, 8);
        Buffer.BlockCopy(ObfStrData.SeedPart2, 0, s, 8, 8);
        Buffer.BlockCopy(ObfStrData.SeedPart3, 0, s, 16, 8);
        Buffer.BlockCopy(ObfStrData.SeedPart4, 0, s, 24, 8);
        return s;
    }

    // SHA256(seed ‖ idx_be ‖ ctr_be) 计数器拼接，派生 keystream
    private static byte[] Keystream(byte[] seed, int idx, int n)
    {
        // Each SHA-256 output supplies up to 32 bytes; for n = 40, counter 0 gives bytes 0–31 and
        // counter 1 gives the last 8.
        byte[] ks = new byte[n];
        int filled = 0;
        uint ctr = 0;
        using (SHA256 sha = SHA256.Create())
        {
            byte[] block = new byte[seed.Length + 8];
            Buffer.BlockCopy(seed, 0, block, 0, seed.Length);
            while (filled < n)
            {
                // Index and counter are written big-endian after the seed; only the counter bytes
                // change between rounds.
                block[seed.Length + 0] = (byte)(idx >> 24);
                block[seed.Length + 1] = (byte)(idx >> 16);
                block[seed.Length + 2] = (byte)(idx >> 8);
                block[seed.Length + 3] = (byte)(idx);
                block[seed.Length + 4] = (byte)(ctr >> 24);
                block[seed.Length + 5] = (byte)(ctr >> 16);
                block[seed.Length + 6] = (byte)(ctr >> 8);
                block[seed.Length + 7] = (byte)(ctr);
                byte[] h = sha.ComputeHash(block);
                int take = Math.Min(h.Length, n - filled);
                Buffer.BlockCopy(h, 0, ks, filled, take);
                filled += take;
                ctr++;
            }
        }
        return ks;
    }
    // -END OBFSTR-
}
