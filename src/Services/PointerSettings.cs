/*
 * Keeps the pointer sender's host, port and rate in a JSON file under the base directory, behind
 * one cached instance guarded by Gate. Load reads the file once and replaces out-of-range values
 * with the defaults. Save writes through a temporary file, and SavePanelValues normalizes panel
 * input onto the cached object before saving.
 */
using System.IO;
using System.Text.Json;

namespace KeyMouseMapper.Services;

public static class PointerSettings
{
    public const int DefaultPort = 28457;
    /// <summary>
    /// The IPv4 limited broadcast address, so packets reach listeners on the local segment without
    /// a configured host.
    /// </summary>
    public const string DefaultHost = "255.255.255.255";
    public const int DefaultRateHz = 120;

    private static readonly object Gate = new();
    private static Data? _cache;

    public sealed class Data
    {
        public string Host { get; set; } = DefaultHost;

        public int Port { get; set; } = DefaultPort;

        public int RateHz { get; set; } = DefaultRateHz;

        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    }

    private static string FilePath => Path.Combine(TutorialProgress.BaseDir, "pointer_sender.json");

    public static Data Load()
    {
        lock (Gate)
        {
            // The cached instance itself is returned, so edits such as those in SavePanelValues
            // are seen by every caller even before Save.
            if (_cache != null)
            {
                return _cache;
            }

            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    var d = JsonSerializer.Deserialize<Data>(json);
                    if (d != null)
                    {
                        if (string.IsNullOrWhiteSpace(d.Host))
                        {
                            d.Host = DefaultHost;
                        }

                        // Example: a stored port of 70000 becomes 28457, and a rate of 0 becomes
                        // 120.
                        if (d.Port <= 0 || d.Port > 65535)
                        {
                            d.Port = DefaultPort;
                        }

                        if (d.RateHz <= 0 || d.RateHz > 1000)
                        {
                            d.RateHz = DefaultRateHz;
                        }

                        _cache = d;
                        return _cache;
                    }
                }
            }
            catch
            {
            }

            // A missing, null or unreadable file yields defaults, and because they are cached the
            // file is not read again in this process.
            _cache = new Data();
            return _cache;
        }
    }

    public static void Save(Data d)
    {
        if (d == null)
        {
            return;
        }

        lock (Gate)
        {
            d.UpdatedUtc = DateTime.UtcNow;
            _cache = d;
            try
            {
                var path = FilePath;
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
                // The old file is deleted first because File.Move without an overwrite flag fails
                // when the destination exists.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(tmp, path);
            }
            catch
            {
            }
        }
    }

    public static void SavePanelValues(string host, int port, int rateHz)
    {
        var d = Load();
        d.Host = string.IsNullOrWhiteSpace(host) ? DefaultHost : host.Trim();
        d.Port = port is > 0 and <= 65535 ? port : DefaultPort;
        d.RateHz = rateHz is > 0 and <= 1000 ? rateHz : DefaultRateHz;
        Save(d);
    }
}
