/*
 * Checks the token validator against tokens signed by the shared test key. A valid activation
 * token must yield its claims. Every way a token can be wrong must end in a
 * CryptographicException: device, issuer, audience, time window, platform, algorithm, key id,
 * shape, altered body, non-JSON body or wrong type. All cases go through Validate, which fixes the
 * expected issuer, audience, hashed device and platform, so each refused token differs from an
 * accepted one in one claim only.
 */
using System.Security.Cryptography;
using System.Text;
using LuckyCharm.Core;
using Xunit;

public class LicenseTokenValidatorTests
{
    /// <summary>
    /// The validator compares device claims against a SHA-256 hex digest, so both the tokens and
    /// the expectation carry the hashed form, never the raw id.
    /// </summary>
    static readonly string Device = LicenseTokenValidator.Sha256Hex("device-1");

    static LicenseClaims Validate(string token) =>
        LicenseTokenValidator.Validate(token, Tokens.Key(), "iss", "aud", Device, "windows");

    [Fact]
    public void AcceptsAnActivationTokenForThisDevice()
    {
        var claims = Validate(Tokens.Sign(Tokens.Activation(Device)));
        Assert.Equal(Device, claims.Device);
        Assert.Equal("windows", claims.Platform);
    }

    /// <summary>
    /// Each entry is a valid activation token with one thing changed. An nbf 400 s ahead counts as
    /// not yet valid. HS256 in the header is refused even though the signature is still ES256. A
    /// kid other than test-key finds no public key.
    /// </summary>
    public static TheoryData<string> Rejected() => new()
    {
        Tokens.Sign(Tokens.Activation(LicenseTokenValidator.Sha256Hex("device-2"))),
        Tokens.Sign(Tokens.Activation(Device, issuer: "other")),
        Tokens.Sign(Tokens.Activation(Device, audience: "other")),
        // Expiry is exclusive: a token expiring this second is already refused.
        Tokens.Sign(Tokens.Activation(Device, exp: Tokens.Now)),
        Tokens.Sign(new { iss = "iss", aud = "aud", device = Device, platform = "windows", nbf = Tokens.Now + 400, exp = Tokens.Now + 3600 }),
        Tokens.Sign(new { iss = "iss", aud = "aud", device = Device, platform = "mac", nbf = 0, exp = Tokens.Now + 3600 }),
        Tokens.Sign(Tokens.Activation(Device), alg: "HS256"),
        Tokens.Sign(Tokens.Activation(Device), keyId: "other-key"),
        "x.y.z",
        "a.b",
    };

    [Theory]
    [MemberData(nameof(Rejected))]
    public void RejectsTokensThatAreNotForThisInstallation(string token)
    {
        // ThrowsAny also accepts exceptions derived from CryptographicException, so the validator
        // may throw a subclass.
        Assert.ThrowsAny<CryptographicException>(() => Validate(token));
    }

    [Fact]
    public void RejectsAChangedPayloadAndAMalformedOne()
    {
        // Keeps the real header and signature but swaps in a body with a later exp, so only the
        // signature check can catch the change.
        var parts = Tokens.Sign(Tokens.Activation(Device)).Split('.');
        var forged = LicenseTokenValidator.Encode(Encoding.UTF8.GetBytes(
            $"{{\"iss\":\"iss\",\"aud\":\"aud\",\"device\":\"{Device}\",\"platform\":\"windows\",\"nbf\":0,\"exp\":{Tokens.Now + 99999}}}"));
        Assert.Throws<CryptographicException>(() => Validate(parts[0] + "." + forged + "." + parts[2]));
        // Signed but not JSON: the JSON error surfaces as a CryptographicException too.
        var garbage = Tokens.Sign("not an object");
        Assert.Throws<CryptographicException>(() => Validate(garbage));
    }

    [Fact]
    public void AcceptsAPolicyTokenAndRefusesATokenOfAnotherType()
    {
        var policy = new { iss = "iss", aud = "aud", type = "licensing-policy", device = Device, platform = "windows",
            licenseRequired = true, iat = Tokens.Now, nbf = Tokens.Now, exp = Tokens.Now + 60 };
        var claims = LicenseTokenValidator.ValidatePolicy(Tokens.Sign(policy), Tokens.Key(), "iss", "aud", Device, "windows");
        Assert.True(claims.LicenseRequired);
        // Left out, the custom-charm flag counts as requiring activation.
        Assert.True(claims.EffectiveCustomCharmsRequireActivation);

        // Anonymous types support with, so this copies every claim of the policy except type.
        var other = Tokens.Sign(policy with { type = "activation" });
        Assert.Throws<CryptographicException>(() =>
            LicenseTokenValidator.ValidatePolicy(other, Tokens.Key(), "iss", "aud", Device, "windows"));
        // An activation token carries no type at all, so it is no policy either.
        Assert.Throws<CryptographicException>(() =>
            LicenseTokenValidator.ValidatePolicy(Tokens.Sign(Tokens.Activation(Device)), Tokens.Key(), "iss", "aud", Device, "windows"));
    }

    [Fact]
    public void HashesDevicesAsLowercaseHexAndEncodesUnpaddedBase64Url()
    {
        // The expected digest is that of abc, which checks that Sha256Hex writes lowercase hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", LicenseTokenValidator.Sha256Hex("abc"));
        // 0xFB 0xFF is 11111011 11111111. Its 6-bit groups 62, 63 and 60 (the last padded with two
        // zero bits) give '-', '_' and '8' in the URL-safe alphabet, with no '=' padding.
        Assert.Equal("-_8", LicenseTokenValidator.Encode(new byte[] { 0xfb, 0xff }));
    }
}
