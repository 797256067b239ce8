using System.Text.Json;
using LuckyCharm.Core;

namespace LuckyCharm;

// Whether a signed licence from the server belongs to this device: the token must carry the
// server's ES256 signature under the configured public key, name this device's hash and this
// platform, and be within its validity window.
public static class License
{
    public const string Issuer = "luckycharm-licensing";
    public const string Audience = "luckycharm-desktop";
    public const string Platform = "windows";

    /// <summary>
    /// The key is the config's licensePublicKey, a JWK in JSON. An empty or malformed key, and any
    /// token that the validator rejects, read as false rather than throwing.
    /// </summary>
    public static bool Valid(string token, string deviceId, string licensePublicKey)
    {
        try
        {
            var key = JsonSerializer.Deserialize<LicensePublicKey>(licensePublicKey);
            if (key is null) return false;
            LicenseTokenValidator.Validate(token, key, Issuer, Audience, LicenseTokenValidator.Sha256Hex(deviceId), Platform);
            return true;
        }
        // A key or token with missing parts fails inside the validator as well as on a bad
        // signature, so every exception counts as a refusal.
        catch { return false; }
    }
}
