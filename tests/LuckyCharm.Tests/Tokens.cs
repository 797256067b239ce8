/*
 * Builds ES256 tokens for the tests from one P-256 key pair, created when the class loads. Key and
 * Jwk publish its public half, and Activation builds a payload valid for an hour. Sign turns any
 * payload into a compact header.body.signature string, so every test token verifies against the
 * same key unless a test changes the kid.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LuckyCharm.Core;

// Signs tokens the way the licence server does, with a P-256 key made for the test run.
static class Tokens
{
    /// <summary>
    /// One shared key: tokens from Sign verify against Key only because both use this single
    /// instance.
    /// </summary>
    public static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public static LicensePublicKey Key(string keyId = "test-key")
    {
        var q = Signer.ExportParameters(false).Q;
        // Exports only the public point, with X and Y written as unpadded base64url.
        return new("EC", "P-256", "ES256", keyId, LicenseTokenValidator.Encode(q.X), LicenseTokenValidator.Encode(q.Y));
    }

    public static string Jwk => JsonSerializer.Serialize(Key());

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static object Activation(string device, string issuer = "iss", string audience = "aud", long? exp = null) => new
    {
        iss = issuer, aud = audience, device, platform = "windows", nbf = Now - 60, exp = exp ?? Now + 3600
    };

    public static string Sign(object payload, string alg = "ES256", string keyId = "test-key")
    {
        var head = LicenseTokenValidator.Encode(JsonSerializer.SerializeToUtf8Bytes(new { alg, typ = "JWT", kid = keyId }));
        var body = LicenseTokenValidator.Encode(JsonSerializer.SerializeToUtf8Bytes(payload));
        // The signature uses the fixed 64-byte r-then-s form rather than DER, as JWS ES256
        // expects. The alg and kid arguments only change the header, never how the token is
        // signed.
        var signature = Signer.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return head + "." + body + "." + LicenseTokenValidator.Encode(signature);
    }
}
