/*
 * Decides whether the program runs licensed, in offline grace, in trial or expired. LicenseToken
 * accepts tokens of the form "INVL.body.signature", checks an ECDSA P-256/SHA-256 signature over
 * the raw body bytes, and only then parses the body as a LicensePayload. LicenseService
 * re-verifies the token stored in AppSettings on every GetStatus call and otherwise falls back to
 * a trial clock. ApplyToken, which ActivateOnlineAsync also goes through, stores a verified token
 * and saves settings. A token is bound to a machine when its device field equals
 * MachineFingerprint.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Syrenex;

public sealed record LicenseStatus(LicenseKind Kind, int DaysLeft, string HolderEmail, string Edition)
{
    /// <summary>
    /// Grace counts as Pro, so features stay unlocked while an expired licence is in its grace
    /// window.
    /// </summary>
    public bool IsPro => Kind is LicenseKind.Pro or LicenseKind.Grace;
    public string Display => Kind switch
    {
        LicenseKind.Pro   => $"{Edition} - licensed to {HolderEmail}",
        LicenseKind.Grace => $"{Edition} - {HolderEmail} (offline grace, {DaysLeft} day(s) left)",
        LicenseKind.Trial => $"Trial - {DaysLeft} day(s) left",
        _                 => "Trial expired",
    };
}

public sealed class LicensePayload
{
    /// <summary>
    /// These JSON names are the keys inside signed token bodies; changing one means existing tokens
    /// no longer fill that property.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("email")]   public string Email { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("edition")] public string Edition { get; set; } = "Pro";
    [System.Text.Json.Serialization.JsonPropertyName("seats")]   public int Seats { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("issued")]  public DateTimeOffset IssuedUtc { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("expires")] public DateTimeOffset ExpiresUtc { get; set; }
    /// <summary>
    /// Null or empty means the token is not bound to a device, and both GetStatus and ApplyToken
    /// accept it on any machine.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("device")]  public string? Device { get; set; }
}

/// <summary>
/// Verifies offline licence tokens: ECDSA P-256 over the JSON payload,
/// checked against a public key compiled into the program.
/// </summary>
public static class LicenseToken
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null,
    };

    /// <returns>True when the signature is valid for this public key.</returns>
    public static bool TryVerify(string token, string publicKeyBase64, out LicensePayload? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(token)) return false;

        // Surrounding whitespace from a pasted token is ignored, and anything other than exactly
        // three parts with the "INVL" prefix is rejected before any decoding.
        var parts = token.Trim().Split('.');
        if (parts.Length != 3 || parts[0] != "INVL") return false;

        try
        {
            // Malformed base64url or key data throws, and the catch below turns that into false.
            var body = FromB64Url(parts[1]);
            var sig  = FromB64Url(parts[2]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            // The signature must be fixed-width r||s (64 bytes for P-256), the same format Sign
            // produces, so the two calls must keep matching formats.
            if (!ecdsa.VerifyData(body, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return false;

            payload = JsonSerializer.Deserialize<LicensePayload>(body, Json);
            // A correctly signed payload with a blank email is still rejected.
            return payload is not null && !string.IsNullOrWhiteSpace(payload.Email);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Signs a payload with a private key and returns the token.</summary>
    public static string Sign(LicensePayload payload, ECDsa privateKey)
    {
        // The token carries these exact signed bytes, so verification never depends on serializing
        // the payload again.
        var body = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        var sig  = privateKey.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return "INVL." + ToB64Url(body) + "." + ToB64Url(sig);
    }

    private static string ToB64Url(byte[] d)
        => Convert.ToBase64String(d).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromB64Url(string s)
    {
        var p = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that ToB64Url stripped: a 10-character string gets (4 - 2) % 4 = 2
        // '=' characters, and an 8-character one gets none.
        return Convert.FromBase64String(p + new string('=', (4 - p.Length % 4) % 4));
    }
}

/// <summary>
/// In-app licensing: 14-day trial clock, offline token activation, optional
/// online activation against a configured server.
/// </summary>
public sealed class LicenseService
{
    private const int TrialDays = 14;
    private const int OfflineGraceDays = 21;

    /// <summary>
    /// The program's public key. It only verifies licences, so it is not a
    /// secret.
    /// </summary>
    public const string PublicKeyB64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEftT7KsnK19Sxk85KDIOtujUocOz4+PRYkszaNhFCP1EnF2YVHlQB+KqzQmjR7bcBRYQEad5GVMqwQmmL+ejtuQ==";

    private readonly AppSettings _settings;
    private readonly string _publicKey;

    public LicenseService(AppSettings settings)
        : this(settings, PublicKeyB64) { }

    /// <summary>Seam for tests: pass a known public key instead of the real one.</summary>
    internal LicenseService(AppSettings settings, string publicKeyB64)
    {
        _settings = settings;
        _publicKey = publicKeyB64;
    }

    public LicenseStatus GetStatus()
    {
        // An invalid token, a wrong device or an expiry beyond the grace window all fall through
        // to the trial check. In those cases the email is reported empty.
        if (LicenseToken.TryVerify(_settings.LicenseToken, _publicKey, out var payload) && payload is not null)
        {
            var deviceOk = string.IsNullOrEmpty(payload.Device)
                           || string.Equals(payload.Device, MachineFingerprint(), StringComparison.OrdinalIgnoreCase);
            // Floor rounds toward earlier days. Expiry in 0.5 days gives 0, which is still Pro.
            // Expiry 0.5 days ago gives -1, which is Grace with 21 + (-1) = 20 days left.
            var left = (int)Math.Floor((payload.ExpiresUtc - DateTimeOffset.UtcNow).TotalDays);
            if (deviceOk && left >= 0)
                return new LicenseStatus(LicenseKind.Pro, left, payload.Email, payload.Edition);
            // Covers left from -1 to -21. At -21 the status is Grace with 0 days, and at -22 the
            // token is ignored.
            if (deviceOk && left >= -OfflineGraceDays)
                return new LicenseStatus(LicenseKind.Grace, OfflineGraceDays + left, payload.Email, payload.Edition);
        }

        // With no recorded first run, the trial is reported as just started. Nothing is saved
        // here.
        var first = _settings.FirstRunUtc == default ? DateTimeOffset.UtcNow : _settings.FirstRunUtc;
        // The cast truncates, so 13.9 elapsed days leaves 1 day and 14.0 days leaves 0, which
        // reports Expired.
        var trialLeft = Math.Max(0, TrialDays - (int)(DateTimeOffset.UtcNow - first).TotalDays);
        return new LicenseStatus(trialLeft > 0 ? LicenseKind.Trial : LicenseKind.Expired, trialLeft, "", "Trial");
    }

    /// <summary>Verifies and stores a token; false if the signature or device doesn't match.</summary>
    public bool ApplyToken(string token)
    {
        if (!LicenseToken.TryVerify(token, _publicKey, out var payload) || payload is null)
            return false;
        if (!string.IsNullOrEmpty(payload.Device)
            && !string.Equals(payload.Device, MachineFingerprint(), StringComparison.OrdinalIgnoreCase))
            return false;

        // Only the token is needed later, because GetStatus verifies it again each time.
        _settings.LicenseToken = token.Trim();
        _settings.LicenseEmail = payload.Email;
        _settings.LicenseLastCheckUtc = DateTimeOffset.UtcNow;
        SettingsStore.Save(_settings);
        return true;
    }

    public void Deactivate()
    {
        // FirstRunUtc is left alone, so deactivating does not restart the trial.
        _settings.LicenseToken = "";
        _settings.LicenseEmail = "";
        SettingsStore.Save(_settings);
    }

    /// <summary>
    /// Online activation: posts email + key + machine fingerprint to the
    /// configured server and expects a signed token back.
    /// </summary>
    public async Task<(bool ok, string message)> ActivateOnlineAsync(string email, string key, CancellationToken ct)
    {
        var endpoint = _settings.ActivationEndpoint?.Trim() ?? "";
        if (endpoint.Length == 0)
            return (false, "No activation server configured - paste a licence token instead.");

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // TrimEnd avoids a double slash when the configured endpoint already ends in '/'.
            var resp = await http.PostAsJsonAsync(endpoint.TrimEnd('/') + "/activate", new
            {
                email = email.Trim(),
                key = key.Trim(),
                device = MachineFingerprint(),
                product = "Syrenex",
            }, ct);

            if (!resp.IsSuccessStatusCode)
                return (false, $"Activation failed ({(int)resp.StatusCode}).");

            var reply = await resp.Content.ReadFromJsonAsync<ActivationReply>(cancellationToken: ct);
            // The server's token goes through ApplyToken, so it still needs a valid signature and
            // a matching device.
            if (reply?.Token is { Length: > 0 } t && ApplyToken(t))
                return (true, "Licence activated.");

            return (false, "The server did not return a valid token.");
        }
        catch (Exception ex)
        {
            // Any failure, including the 20-second timeout and cancellation, becomes a message
            // instead of an exception.
            return (false, "Activation error: " + ex.Message);
        }
    }

    /// <summary>Stable-per-machine, non-reversible device id bound into new tokens.</summary>
    public static string MachineFingerprint()
    {
        // If registry access throws, the result is "unknown", which only matches tokens whose
        // device is that literal string.
        try
        {
            // The 64-bit view is requested explicitly so that 32-bit and 64-bit processes read the
            // same key.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Uses the machine name when the MachineGuid value is missing.
            var guid = key?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("syrenex:" + guid));
            // The "syrenex:" prefix ties the hash to this program. The result is the first 24 hex
            // characters, which is 96 bits.
            return Convert.ToHexString(bytes)[..24];
        }
        catch { return "unknown"; }
    }

    private sealed class ActivationReply
    {
        [System.Text.Json.Serialization.JsonPropertyName("token")] public string? Token { get; set; }
    }
}
