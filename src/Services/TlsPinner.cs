/*
 * Checks a server certificate by hashing its DER SubjectPublicKeyInfo with SHA-256 and comparing
 * the base64 text against pins. ValidationCallback accepts a leaf that matches the fixed pins.
 * Otherwise, when no chain errors are reported, it accepts if any chain element matches; the
 * HttpRequestMessage overload forwards to it so it fits an HttpClientHandler callback.
 * ValidateWithPins does the same against pins supplied by the caller, judging the chain by its
 * ChainStatus. Rejections write a line to stderr and raise ValidationFailed, except for exceptions
 * inside ValidateWithPins, which only write to stderr.
 */
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using SslPolicyErrors = System.Net.Security.SslPolicyErrors;

namespace KeyMouseMapper.Services;

/// <summary>
/// 资产网关证书 SPKI 公钥指纹校验（sha256/base64）。
/// 只做公钥钉扎不做 chain 钉扎。
/// 失败时返回 false 让 TLS 握手失败，同时向 stderr 记录一行并触发 ValidationFailed。
/// </summary>
public static class TlsPinner
{
    public const string PinPrimary = "pCg6K3iFAYxjNnNDNfDPWCc7epiLE9IGLFX2QoR5zE4=";
    public const string PinBackup  = "l38SZacnVboH/YIHrRCKAqe6ryX3PawKQnSN+0h2YTg=";

    /// <summary>
    /// Primary and backup pins are accepted equally; the order only affects the order of the
    /// comparisons.
    /// </summary>
    static readonly string[] Pins = new[] { PinPrimary, PinBackup };

    public static bool ValidationCallback(
        object sender,
        X509Certificate? certificate,
        X509Chain? chain,
        SslPolicyErrors sslPolicyErrors)
    {
        try
        {
            // This also catches a null certificate, because SpkiPin needs an X509Certificate2.
            if (certificate is not X509Certificate2 cert2)
            {
                LogMismatch("(certificate is not X509Certificate2)");
                return false;
            }
            string got = SpkiPin(cert2);
            // A leaf match returns true before sslPolicyErrors is examined.
            if (MatchesAnyPin(got)) return true;
            // leaf 不匹配时遍历链上证书（钉扎可能在中间证书上）：链本身校验通过且有一个匹配才算通过；否则 LogMismatch 失败。
            if (chain != null && (sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) == 0)
            {
                // Any single chain element that matches is enough, but only on a chain that built
                // without errors, so the leaf is really signed under the pinned intermediate or root.
                for (int i = 0; i < chain.ChainElements.Count; i++)
                {
                    var ce = chain.ChainElements[i];
                    // The chain elements include the leaf itself, which is hashed again here
                    // alongside any intermediates and root.
                    if (ce?.Certificate != null && MatchesAnyPin(SpkiPin(ce.Certificate))) return true;
                }
            }
            LogMismatch(got);
            return false;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[TlsPinner] validator error (rejecting): " + ex.Message);
            OnValidationFailed("[TlsPinner] validator error (rejecting): " + ex.Message);
            return false;
        }
    }

    public static bool ValidateWithPins(X509Certificate? certificate, X509Chain? chain, string[] pins)
    {
        try
        {
            if (certificate is not X509Certificate2 cert2)
            {
                LogMismatch("(certificate is not X509Certificate2)");
                return false;
            }
            string got = SpkiPin(cert2);
            // A null pins array is treated as empty, so nothing can match and the certificate is
            // rejected.
            foreach (var p in pins ?? Array.Empty<string>())
            {
                if (string.Equals(got, p, StringComparison.Ordinal)) return true;
            }
            // As above, a chain element counts only on a chain that built without errors.
            if (chain != null && Array.TrueForAll(chain.ChainStatus, s => s.Status == X509ChainStatusFlags.NoError))
            {
                for (int i = 0; i < chain.ChainElements.Count; i++)
                {
                    var ce = chain.ChainElements[i];
                    if (ce?.Certificate == null) continue;
                    string chainGot = SpkiPin(ce.Certificate);
                    foreach (var p in pins ?? Array.Empty<string>())
                    {
                        if (string.Equals(chainGot, p, StringComparison.Ordinal)) return true;
                    }
                }
            }
            LogMismatch(got);
            return false;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[TlsPinner] validator error (rejecting): " + ex.Message);
            return false;
        }
    }

    public static bool ValidationCallback(
        System.Net.Http.HttpRequestMessage req,
        X509Certificate2? certificate,
        X509Chain? chain,
        SslPolicyErrors sslPolicyErrors)
    {
        // This overload only casts its arguments and forwards them, so both callbacks share one
        // behaviour and one event.
        return ValidationCallback((object)req, (X509Certificate?)certificate, chain, sslPolicyErrors);
    }

    public static string SpkiPin(X509Certificate2 cert)
    {
        // Hashing the public key rather than the whole certificate keeps the pin unchanged across
        // certificates reissued with the same key.
        byte[] spki = cert.PublicKey.ExportSubjectPublicKeyInfo();
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(spki);
        return Convert.ToBase64String(hash);
    }

    static bool MatchesAnyPin(string got)
    {
        foreach (var p in Pins)
            if (string.Equals(got, p, StringComparison.Ordinal))
                return true;
        return false;
    }

    static void LogMismatch(string got)
    {
        // The message lists all built-in pins joined with '|', whichever entry point produced the
        // mismatch.
        var detail = "TLS pin mismatch: got " + got + " expected " + string.Join("|", Pins);
        Console.Error.WriteLine("[TlsPinner] " + detail);
        OnValidationFailed(detail);
    }

    /// <summary>
    /// pin mismatch / ValidationCallback 校验器异常时触发。未订阅 = 静默。
    /// 可能在非 UI 线程触发：UI 端须自行切回 Dispatcher。
    /// </summary>
    public static event Action<string>? ValidationFailed;
    /// <summary>
    /// With no subscribers this does nothing; handlers run synchronously on the thread doing the
    /// TLS validation.
    /// </summary>
    static void OnValidationFailed(string message) => ValidationFailed?.Invoke(message);
}
