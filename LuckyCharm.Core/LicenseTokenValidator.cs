/*
 * Checks compact tokens made of three base64url parts (header, payload, signature) and turns the
 * payload into activation or policy claims. Both public entry points first call
 * VerifyAndGetPayload, which checks key and header metadata, matches the key id and verifies an
 * ES256 signature. They then deserialize the payload and hand its fields to ValidateCommon for the
 * issuer, audience, device, platform and time checks. Each rejection in this code is thrown as a
 * CryptographicException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LuckyCharm.Core;

internal sealed record LicenseTokenHeader(
    [property: JsonPropertyName("alg")] string Algorithm,
    [property: JsonPropertyName("typ")] string Type,
    [property: JsonPropertyName("kid")] string KeyId);

public static class LicenseTokenValidator
{
    /// <summary>
    /// Returns the activation claims only after the signature, shape and installation checks all
    /// pass; a null now means the current UTC time is used.
    /// </summary>
    public static LicenseClaims Validate(
        string token,
        LicensePublicKey publicKey,
        string expectedIssuer,
        string expectedAudience,
        string expectedDeviceHash,
        string expectedPlatform,
        DateTimeOffset? now = null)
    {
        var payload = VerifyAndGetPayload(token, publicKey);
        LicenseClaims claims;
        try
        {
            claims = JsonSerializer.Deserialize<LicenseClaims>(payload)!;
        }
        catch (JsonException ex)
        {
            throw new CryptographicException("Malformed activation token.", ex);
        }

        ValidateCommon(
            claims.Issuer,
            claims.Audience,
            claims.Device,
            claims.Platform,
            claims.NotBefore,
            claims.ExpiresAt,
            expectedIssuer,
            expectedAudience,
            expectedDeviceHash,
            expectedPlatform,
            now);

        return claims;
    }

    public static LicensingPolicyClaims ValidatePolicy(
        string token,
        LicensePublicKey publicKey,
        string expectedIssuer,
        string expectedAudience,
        string expectedDeviceHash,
        string expectedPlatform,
        DateTimeOffset? now = null)
    {
        var payload = VerifyAndGetPayload(token, publicKey);
        LicensingPolicyClaims claims;
        try
        {
            claims = JsonSerializer.Deserialize<LicensingPolicyClaims>(payload)!;
        }
        catch (JsonException ex)
        {
            throw new CryptographicException("Malformed policy token.", ex);
        }

        // The type claim keeps this method from accepting a token that is signed by the same key
        // but carries a different type.
        if (claims.Type != "licensing-policy")
        {
            throw new CryptographicException("Unexpected policy token type.");
        }

        ValidateCommon(
            claims.Issuer,
            claims.Audience,
            claims.Device,
            claims.Platform,
            claims.NotBefore,
            claims.ExpiresAt,
            expectedIssuer,
            expectedAudience,
            expectedDeviceHash,
            expectedPlatform,
            now);

        return claims;
    }

    public static string Sha256Hex(string value) => Convert
        .ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))
        .ToLowerInvariant();

    /// <summary>
    /// Base64url without padding, the inverse of Decode: '+' and '/' become '-' and '_', and
    /// trailing '=' is dropped.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> value) => Convert
        .ToBase64String(value)
        .TrimEnd('=')
        .Replace('+', '-')
        .Replace('/', '_');

    private static byte[] VerifyAndGetPayload(string token, LicensePublicKey publicKey)
    {
        // A compact token needs exactly two dots, so an empty string or a string with extra dots
        // is refused before any decoding.
        var encodedParts = token.Split('.');
        if (encodedParts.Length != 3)
        {
            throw new CryptographicException("Malformed signed token.");
        }

        LicenseTokenHeader? header;
        byte[] payload;
        byte[] signature;
        try
        {
            header = JsonSerializer.Deserialize<LicenseTokenHeader>(Decode(encodedParts[0]));
            payload = Decode(encodedParts[1]);
            signature = Decode(encodedParts[2]);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            throw new CryptographicException("Malformed signed token.", ex);
        }

        // Only a P-256 ES256 key with a header naming ES256 and JWT is accepted, so the algorithm
        // is never taken from the token alone.
        if (publicKey is null
            || publicKey.KeyType != "EC"
            || publicKey.Curve != "P-256"
            || publicKey.Algorithm != "ES256"
            || header is null
            || header.Algorithm != "ES256"
            || header.Type != "JWT")
        {
            throw new CryptographicException("Unsupported signing key.");
        }

        // FixedTimeEquals compares the key ids without stopping at the first byte that differs.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(header.KeyId),
                Encoding.UTF8.GetBytes(publicKey.KeyId)))
        {
            throw new CryptographicException("Unexpected signing key.");
        }

        using var ecdsa = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = Decode(publicKey.X), Y = Decode(publicKey.Y) }
        });

        // The signature covers the header and payload text exactly as received, so it is checked
        // against the encoded parts rather than against re-encoded decoded data.
        var signingInput = Encoding.ASCII.GetBytes(encodedParts[0] + "." + encodedParts[1]);
        // IEEE P1363 format expects the raw 64-byte r||s concatenation used by JWS, not a
        // DER-encoded signature.
        if (!ecdsa.VerifyData(
                signingInput,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            throw new CryptographicException("Invalid signed-token signature.");
        }

        return payload;
    }

    private static void ValidateCommon(
        string issuer,
        string audience,
        string device,
        string platform,
        long notBefore,
        long expiresAt,
        string expectedIssuer,
        string expectedAudience,
        string expectedDeviceHash,
        string expectedPlatform,
        DateTimeOffset? now)
    {
        // Times are Unix seconds. notBefore may run up to 300 seconds ahead to allow for clock
        // skew, and expiry is exclusive: with now at 1000, notBefore 1300 passes, 1301 fails, and
        // expiresAt 1000 fails.
        var currentTime = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        if (issuer != expectedIssuer
            || audience != expectedAudience
            || device != expectedDeviceHash
            || platform != expectedPlatform
            || notBefore > currentTime + 300
            || expiresAt <= currentTime)
        {
            throw new CryptographicException("Signed claims are not valid for this installation.");
        }
    }

    private static byte[] Decode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding that base64url drops: a 6-character value gets (4 - 2) % 4 = 2
        // characters to reach 8, and an 8-character value gets none.
        normalized = normalized.PadRight(normalized.Length + (4 - normalized.Length % 4) % 4, '=');
        return Convert.FromBase64String(normalized);
    }
}
