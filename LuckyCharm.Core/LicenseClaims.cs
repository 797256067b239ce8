using System.Text.Json.Serialization;

namespace LuckyCharm.Core;

/// <summary>
/// The activation token's payload: which issuer and audience signed it, for which device hash and
/// platform, and the Unix seconds it is valid between.
/// </summary>
public sealed record LicenseClaims(
    [property: JsonPropertyName("iss")] string Issuer,
    [property: JsonPropertyName("aud")] string Audience,
    [property: JsonPropertyName("device")] string Device,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("nbf")] long NotBefore,
    [property: JsonPropertyName("exp")] long ExpiresAt);
