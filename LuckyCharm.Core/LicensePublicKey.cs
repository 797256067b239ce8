using System.Text.Json.Serialization;

namespace LuckyCharm.Core;

/// <summary>
/// The server's ES256 public key as a JWK. X and Y are the P-256 coordinates in unpadded base64url.
/// </summary>
public sealed record LicensePublicKey(
    [property: JsonPropertyName("kty")] string KeyType,
    [property: JsonPropertyName("crv")] string Curve,
    [property: JsonPropertyName("alg")] string Algorithm,
    [property: JsonPropertyName("kid")] string KeyId,
    [property: JsonPropertyName("x")] string X,
    [property: JsonPropertyName("y")] string Y);
