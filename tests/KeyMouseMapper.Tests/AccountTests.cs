/*
 * Tests the account session rules, the account and cloud clients' failure results, and the TLS pin
 * check. AccountSession is static, so each test signs in with a made-up AccountData and signs out,
 * in finally blocks where an assertion could stop it early, so later tests start signed out. The
 * server-call test expects every client to return its own prefixed error result rather than throw.
 * The pin test builds a certificate chain in memory and checks that a pinned issuer counts only
 * when the chain actually builds.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using KeyMouseMapper.Services;
using Xunit;

namespace KeyMouseMapper.Tests;

public class AccountTests
{
    /// <summary>
    /// A successful login payload in which only expiry, server time and the permanent flag vary.
    /// </summary>
    private static AccountApi.AccountData Account(long expiresAt, long serverTime, bool permanent = false) =>
        new() { Ok = true, Token = "tok", Username = "player", ExpiresAt = expiresAt, ServerTime = serverTime, Permanent = permanent };

    /// <summary>
    /// Cases: expiry 0 gives NoPermission; 2000 against server time 1000 gives Ok; 1000 against
    /// 1000 gives Expired, so expiry must be strictly later than server time; the permanent flag
    /// wins over expiry 1; PermanentEpoch counts as permanent even with a large server time.
    /// </summary>
    [Theory]
    [InlineData(0L, 1000L, false, AccountSession.CloudGate.NoPermission)]
    [InlineData(2000L, 1000L, false, AccountSession.CloudGate.Ok)]
    [InlineData(1000L, 1000L, false, AccountSession.CloudGate.Expired)]
    [InlineData(1L, 1000L, true, AccountSession.CloudGate.Ok)]
    [InlineData(AccountApi.PermanentEpoch, 4200000000L, false, AccountSession.CloudGate.Ok)]
    internal void Gate_FollowsExpiryPermanentAndServerTime(long expiresAt, long serverTime, bool permanent, AccountSession.CloudGate gate)
    {
        AccountSession.SignIn(Account(expiresAt, serverTime, permanent));
        try { Assert.Equal(gate, AccountSession.Gate); }
        finally { AccountSession.SignOut(); }
        // Once signed out, the gate is NotLoggedOn whatever the account data was.
        Assert.Equal(AccountSession.CloudGate.NotLoggedOn, AccountSession.Gate);
    }

    [Fact]
    public void Session_EightHourRuleAndSignOut()
    {
        long server = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        AccountSession.SignIn(Account(server + 86400, server));
        // The session ends at sign-in server time plus SessionTtlSec, independent of the account
        // expiry a day later.
        Assert.Equal(server + AccountSession.SessionTtlSec, AccountSession.SessionExpiresAt);
        Assert.False(AccountSession.NonMappingWatchShouldForceSignOut());

        // Sets session expiry one second before the estimated server time, which must make the
        // non-mapping watch ask for sign-out.
        AccountSession.TestForceSessionExpiry(AccountSession.ServerNowEstimate() - 1);
        Assert.True(AccountSession.NonMappingWatchShouldForceSignOut());

        AccountSession.SignOut();
        Assert.False(AccountSession.LoggedOn);
        Assert.Equal("", AccountSession.Token);
        Assert.Equal(0, AccountSession.SessionExpiresAt);
        Assert.False(AccountSession.NonMappingWatchShouldForceSignOut());
        // Sign-out clears the stored token but keeps the username saved at login.
        var (token, user, _) = AccountApi.LoadToken();
        Assert.Equal("", token);
        Assert.Equal("player", user);
    }

    [Fact]
    public void SessionExpiry_WhileMapping_WaitsForTheStop()
    {
        int forced = 0;
        void OnForced() => forced++;
        AccountSession.ForcedSignOutRequired += OnForced;
        try
        {
            long server = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            AccountSession.SignIn(Account(server + 86400, server));
            // Expiry while mapping is deferred: the session stays signed in, Pending401 is set,
            // and no forced sign-out is raised yet.
            AccountSession.NotifyMappingStarted();
            AccountSession.NotifySessionExpired("test");
            Assert.True(AccountSession.LoggedOn);
            Assert.True(AccountSession.Pending401);
            Assert.Equal(0, forced);

            // Stopping the mapping delivers the deferred sign-out exactly once and clears
            // MappingActive.
            AccountSession.NotifyMappingStopped();
            Assert.Equal(1, forced);
            Assert.False(AccountSession.MappingActive);

            // Expiry while idle signs out at once and raises the event again, taking the count to
            // 2.
            AccountSession.NotifySessionExpired("idle");
            Assert.False(AccountSession.LoggedOn);
            Assert.Equal(2, forced);
        }
        finally
        {
            AccountSession.ForcedSignOutRequired -= OnForced;
            AccountSession.SignOut();
        }
    }

    [Fact]
    public async Task ServerCalls_EndInTheirOwnRequestFailedResult()
    {
        var (data, err) = await AccountApi.LoginAsync("player", "secret");
        Assert.Null(data);
        Assert.StartsWith("网络请求失败", err);

        var (notice, noticeErr) = await AccountApi.NoticeAsync();
        Assert.Null(notice);
        Assert.StartsWith("网络请求失败", noticeErr);

        var (list, cloudErr) = await SchemeCloudClient.ListAsync();
        Assert.Null(list);
        Assert.StartsWith("云端请求失败", cloudErr);

        var (release, releaseErr, status) = await RunLeaseApi.ReleaseAsync("tok", "dev");
        Assert.Null(release);
        Assert.Equal(0, status);
        Assert.False(string.IsNullOrEmpty(releaseErr));

        // An empty token ends in status 401 rather than a request failure.
        var signedOut = await CloudBackupClient.UploadAsync("scheme", "s1", "payload", "");
        Assert.Equal(401, signedOut.StatusCode);
        var backup = await CloudBackupClient.ListAsync("tok");
        Assert.False(backup.Ok);
        Assert.Equal(0, backup.StatusCode);
        Assert.StartsWith("云端备份请求失败", backup.Error);
    }

    [Fact]
    public void PinnedIssuer_CountsOnlyOnAChainThatBuilds()
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caReq = new CertificateRequest("CN=Pinned CA", caKey, HashAlgorithmName.SHA256);
        // Marking the certificate as a CA lets the chain builder accept it as an issuer.
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caReq.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        string[] pins = { TlsPinner.SpkiPin(ca) };

        // The leaf always names the pinned CA as issuer; only the signing key changes, so the
        // impostor leaf fails only because its signature does not chain.
        bool Accepted(ECDsa signer)
        {
            using var leafKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var leaf = new CertificateRequest("CN=leaf", leafKey, HashAlgorithmName.SHA256)
                .Create(ca.SubjectName, X509SignatureGenerator.CreateForECDsa(signer), DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(10), new byte[] { 1, 2, 3 });
            using var chain = new X509Chain();
            // Generated certificates have no revocation data, and custom root trust makes the
            // generated CA the only trusted root.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            // Build's result is ignored here, so ValidateWithPins itself must reject a chain that
            // did not build.
            chain.Build(leaf);
            return TlsPinner.ValidateWithPins(leaf, chain, pins);
        }

        Assert.True(Accepted(caKey));
        using var impostorKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.False(Accepted(impostorKey));
    }
}
