/*
 * Tests LicenseService with an ECDSA P-256 key made for the test run: tokens are signed with
 * LicenseToken.Sign and checked against that key's public half, passed to the service in place of
 * its built-in one. GetStatus turns the stored token and the first-run time into a LicenseKind and
 * days left, moving from Pro through a 21-day grace period to the trial; ApplyToken validates and
 * stores a token, and ActivateOnlineAsync calls a configured endpoint.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Syrenex.Tests;

public class LicenseServiceTests
{
    private static readonly ECDsa TestKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The public key in SubjectPublicKeyInfo form, Base64-encoded, which is what LicenseService
    /// takes as its verification key.
    /// </summary>
    private static readonly string TestPublicKey = Convert.ToBase64String(TestKey.ExportSubjectPublicKeyInfo());

    /// <summary>A token signed with the test key that expires the given number of days from now.</summary>
    private static string Token(double daysLeft, string? device = null, ECDsa? key = null, string email = "owner@example.test") => LicenseToken.Sign(new LicensePayload
    {
        Email = email,
        IssuedUtc = DateTimeOffset.UtcNow.AddDays(-30),
        ExpiresUtc = DateTimeOffset.UtcNow.AddDays(daysLeft),
        Device = device
    }, key ?? TestKey);

    private static LicenseStatus StatusWith(string token, int trialDaysUsed = 0)
        => new LicenseService(new AppSettings { LicenseToken = token, FirstRunUtc = DateTimeOffset.UtcNow.AddDays(-trialDaysUsed).AddMinutes(-1) }, TestPublicKey).GetStatus();

    [Fact]
    public void GetStatus_ASignedTokenGivesPro_ThenGraceFor21DaysAfterExpiry_ThenTheTrial()
    {
        var pro = StatusWith(Token(30.5));
        Assert.Equal(LicenseKind.Pro, pro.Kind);
        // 30.5 days left shows as 30, so partial days are dropped.
        Assert.Equal(30, pro.DaysLeft);
        Assert.Equal("owner@example.test", pro.HolderEmail);
        Assert.True(pro.IsPro);

        var grace = StatusWith(Token(-4.5));
        Assert.Equal(LicenseKind.Grace, grace.Kind);
        // Expired 4.5 days ago: 21 − 4.5 = 16.5, shown as 16 days of grace.
        Assert.Equal(16, grace.DaysLeft);
        Assert.True(grace.IsPro);

        // 22.5 days past expiry is beyond the grace period, so the status falls back to the trial.
        var lapsed = StatusWith(Token(-22.5), trialDaysUsed: 3);
        Assert.Equal(LicenseKind.Trial, lapsed.Kind);
        Assert.False(lapsed.IsPro);
    }

    [Fact]
    public void GetStatus_TheTrialCountsDownFromFirstRun_AndEndsExpired()
    {
        Assert.Equal(new LicenseStatus(LicenseKind.Trial, 14, "", "Trial"), new LicenseService(new AppSettings(), TestPublicKey).GetStatus());
        Assert.Equal(11, StatusWith("", trialDaysUsed: 3).DaysLeft);

        var expired = StatusWith("", trialDaysUsed: 14);
        Assert.Equal(LicenseKind.Expired, expired.Kind);
        Assert.Equal(0, expired.DaysLeft);
        Assert.Equal("Trial expired", expired.Display);
        // The real public key does not accept a token signed with the test key.
        Assert.Equal(LicenseKind.Expired, new LicenseService(new AppSettings { LicenseToken = Token(30), FirstRunUtc = DateTimeOffset.UtcNow.AddDays(-20) }).GetStatus().Kind);
    }

    [Fact]
    public void ApplyToken_RefusesABadSignatureAnotherDeviceOrNoEmail_AndStoresAGoodToken()
    {
        TestFolders.ResetSettings();
        var settings = new AppSettings();
        var service = new LicenseService(settings, TestPublicKey);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.False(service.ApplyToken(Token(30, key: otherKey)));
        Assert.False(service.ApplyToken(Token(30, device: "ANOTHER-DEVICE")));
        Assert.False(service.ApplyToken(Token(30, email: " ")));
        Assert.False(service.ApplyToken("INVL.not-a-token"));
        Assert.Equal("", settings.LicenseToken);

        var token = Token(30);
        // Surrounding whitespace is trimmed before the token is checked and stored.
        Assert.True(service.ApplyToken("  " + token + "\n"));
        Assert.Equal(token, settings.LicenseToken);
        // A good token is also saved to disk along with its holder's email.
        Assert.Equal("owner@example.test", SettingsStore.Load().LicenseEmail);

        service.Deactivate();
        Assert.Equal(LicenseKind.Trial, service.GetStatus().Kind);
    }

    [Fact]
    public async Task ActivateOnline_NeedsAnEndpoint_AndReportsAServerThatRefuses()
    {
        var settings = new AppSettings();
        var service = new LicenseService(settings, TestPublicKey);
        var (ok, message) = await service.ActivateOnlineAsync("owner@example.test", "KEY", CancellationToken.None);
        Assert.False(ok);
        Assert.StartsWith("No activation server configured", message);

        // A local stand-in activation server that refuses every request.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var served = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            var path = context.Request.Url!.AbsolutePath;
            context.Response.StatusCode = 403;
            context.Response.Close();
            return path;
        });

        settings.ActivationEndpoint = $"http://127.0.0.1:{port}/";
        (ok, message) = await service.ActivateOnlineAsync("owner@example.test", "KEY", CancellationToken.None);
        Assert.False(ok);
        Assert.Equal("Activation failed (403).", message);
        // The service appends activate to the configured endpoint.
        Assert.Equal("/activate", await served);
        // A refused activation leaves no token behind.
        Assert.Equal("", settings.LicenseToken);
    }
}
