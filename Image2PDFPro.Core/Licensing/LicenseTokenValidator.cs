/*
 * Verifies lease tokens of the form body.signature, both parts base64url, against a PEM RSA public
 * key using SHA-256 with PSS padding. Only a signed body is deserialized. It is accepted when its
 * schema is 1, its device ID matches exactly, its email matches ignoring case, and it expires
 * after the given time.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Image2PDFPro.Core.Licensing;
public static class LicenseTokenValidator
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    public static bool TryValidate(string? token, string publicKeyPem, DeviceIdentity device, string expectedEmail,
        DateTimeOffset now, out LicenseLeasePayload? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(publicKeyPem)) return false;
        var parts = token.Split('.');
        if (parts.Length != 2) return false;
        try
        {
            var body = Decode(parts[0]); var signature = Decode(parts[1]);
            using var rsa = RSA.Create(); rsa.ImportFromPem(publicKeyPem);
            if (!rsa.VerifyData(body, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) return false;
            payload = JsonSerializer.Deserialize<LicenseLeasePayload>(body, JsonOptions);
            // When the signature is valid but a claim fails, the method returns false and leaves
            // payload set to the parsed body.
            return payload is not null && payload.Schema == 1 &&
                string.Equals(payload.DeviceId, device.DeviceId, StringComparison.Ordinal) &&
                string.Equals(payload.Email, expectedEmail, StringComparison.OrdinalIgnoreCase) && payload.ExpiresAtUtc > now;
        }
        catch { payload = null; return false; }
    }
    public static string Fingerprint(string publicKeyPem)
    {
        using var rsa = RSA.Create(); rsa.ImportFromPem(publicKeyPem);
        // The hash covers the key's DER SubjectPublicKeyInfo, so the same key yields the same
        // fingerprint whichever PEM form it arrives in.
        return Convert.ToHexString(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo())).ToLowerInvariant();
    }
    private static byte[] Decode(string value)
    {
        // Padding example: a 6-character part gets (4 - 2) % 4 = 2 '=' signs, and an 8-character
        // part gets none.
        var text = value.Replace('-', '+').Replace('_', '/'); text += new string('=', (4 - text.Length % 4) % 4);
        return Convert.FromBase64String(text);
    }
}
