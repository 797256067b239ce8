/*
 * Maps a licensing policy token's claims onto a record that System.Text.Json reads by short claim
 * names, and resolves the optional custom-charm activation flag to a default.
 */
using System.Text.Json.Serialization;

namespace LuckyCharm.Core;

/// <summary>
/// Issuer, audience and the iat, nbf and exp times follow standard JWT claim names; the record
/// stores them as given and checks nothing itself.
/// </summary>
public sealed record LicensingPolicyClaims(
    [property: JsonPropertyName("iss")] string Issuer,
    [property: JsonPropertyName("aud")] string Audience,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("device")] string Device,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("licenseRequired")] bool LicenseRequired,
    [property: JsonPropertyName("customCharmsRequireActivation")] bool? CustomCharmsRequireActivation,
    [property: JsonPropertyName("iat")] long IssuedAt,
    [property: JsonPropertyName("nbf")] long NotBefore,
    [property: JsonPropertyName("exp")] long ExpiresAt)
{
    /// <summary>
    /// A token that omits customCharmsRequireActivation counts as requiring activation. Only an
    /// explicit false lifts the requirement.
    /// </summary>
    public bool EffectiveCustomCharmsRequireActivation => CustomCharmsRequireActivation ?? true;
}
