/*
 * Tests the smaller pieces of the app: the licence check that wraps the validator, the window's
 * hit testing and click-through mask, the forgiving readers for effect data in JSON, and the
 * update version check and seen-news store. Each class feeds hand-built input to public static
 * members. UpdatesTests instead reaches a private instance method by reflection to make a write
 * fail. The licence tests reuse the key in Tokens, so Valid must accept its JWK string as the key.
 */
using System.Reflection;
using System.Text.Json;
using LuckyCharm;
using LuckyCharm.Core;
using Xunit;

public class LicenseTests
{
    /// <summary>
    /// Valid receives the raw device name and must hash it itself. The token carries the hex digest
    /// together with the app's own issuer and audience.
    /// </summary>
    static object Licence(string device) => Tokens.Activation(LicenseTokenValidator.Sha256Hex(device), License.Issuer, License.Audience);

    [Fact]
    public void AcceptsALicenceSignedForThisDevice()
    {
        Assert.True(License.Valid(Tokens.Sign(Licence("device-1")), "device-1", Tokens.Jwk));
    }

    [Theory]
    [InlineData("")]
    [InlineData("{")]
    [InlineData("{}")]
    [InlineData("{\"kty\":\"EC\",\"crv\":\"P-256\",\"alg\":\"ES256\",\"kid\":\"test-key\"}")]
    public void RefusesAnEmptyOrMalformedKey(string key)
    {
        // Every bad key, from empty text to a JWK without coordinates, must give false rather than
        // throw.
        Assert.False(License.Valid(Tokens.Sign(Licence("device-1")), "device-1", key));
    }

    [Fact]
    public void RefusesALicenceForAnotherDeviceOrFromAnotherIssuer()
    {
        Assert.False(License.Valid(Tokens.Sign(Licence("device-2")), "device-1", Tokens.Jwk));
        // This token carries the issuer iss and audience aud rather than the app's, so it is
        // refused even for the right device.
        Assert.False(License.Valid(Tokens.Sign(Tokens.Activation(LicenseTokenValidator.Sha256Hex("device-1"))), "device-1", Tokens.Jwk));
        Assert.False(License.Valid("", "device-1", Tokens.Jwk));
    }
}

public class TouchTests
{
    static readonly (double x, double y)[] Rope = [(100, 0), (100, 100)];

    [Fact]
    public void BoundsHoldTheCharmAndTheThreadWithTheirMargins()
    {
        // The rope, the centre (100, 100) and size 100 give the box as four numbers; here the
        // thread stays within the charm's own margins.
        Assert.Equal((-15, -15, 219, 225), Touch.Bounds(Rope, (100, 100), 100));
        // A thread reaching past the charm's box widens it by 8 px beyond its points.
        Assert.Equal((-15, -108, 408, 225), Touch.Bounds([(100, -100), (400, 100)], (100, 100), 100));
    }

    [Fact]
    public void OnCordIsWithin8PxOfTheThreadButNotOverTheCharm()
    {
        // The thread is the vertical line x = 100, so (107, 50) at 7 px away counts, while (109,
        // 50) at 9 px does not.
        Assert.True(Touch.OnCord(Rope, (100, 200), 100, (107, 50)));
        Assert.False(Touch.OnCord(Rope, (100, 200), 100, (109, 50)));
        // Near the medallion the charm's own hit test decides.
        Assert.False(Touch.OnCord(Rope, (100, 110), 100, (100, 90)));
        // A segment of two equal points counts as its start point.
        Assert.True(Touch.OnCord([(5, 5), (5, 5)], (100, 100), 10, (8, 8)));
    }

    [Fact]
    public void MaskGrowsWhatIsDrawnByGrowPixelsAndNoFurther()
    {
        int w = 9, h = 9, stride = w * 4;
        var frame = new byte[stride * h];
        // Frames use 4 bytes per pixel with alpha at offset 3; only pixel (4, 4) is opaque.
        frame[4 * stride + 4 * 4 + 3] = 255;
        var mask = new byte[stride * h];
        // Grow 2 spreads each drawn pixel to every pixel within 2 in x and in y, a 5 by 5 square,
        // and marks each with alpha 1.
        Touch.Mask(frame, stride, w, h, 2, new byte[w * h], mask);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                Assert.Equal(Math.Abs(x - 4) <= 2 && Math.Abs(y - 4) <= 2 ? 1 : 0, mask[y * stride + x * 4 + 3]);
        // Only alpha is written, and a faint pixel (alpha under 128) does not count as drawn.
        Assert.All(Enumerable.Range(0, w * h), i => Assert.Equal(0, mask[i * 4]));
        // 127 sits just under the 128 cut-off, so nothing is marked; the all-zero result also
        // shows that Mask clears what the first call set.
        frame[4 * stride + 4 * 4 + 3] = 127;
        Touch.Mask(frame, stride, w, h, 2, new byte[w * h], mask);
        Assert.All(Enumerable.Range(0, w * h), i => Assert.Equal(0, mask[i * 4 + 3]));
    }
}

public class FxDataTests
{
    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void UsableRefusesAFutureVersionOrANonObject()
    {
        // A missing v is treated like version 1; only an object with version 1 or no version is
        // usable.
        Assert.NotNull(FxData.Usable(Json("{\"flames\":[]}")));
        Assert.NotNull(FxData.Usable(Json("{\"v\":1}")));
        Assert.Null(FxData.Usable(Json("{\"v\":2}")));
        Assert.Null(FxData.Usable(Json("[1]")));
        Assert.Null(FxData.Usable(null));
    }

    [Fact]
    public void ScalarReadersTakeOnlyTheirOwnKindAndFallBack()
    {
        var o = Json("{\"n\":3,\"s\":\"3\",\"t\":true,\"f\":1,\"o\":{},\"a\":[1,\"x\",4]}");
        Assert.Equal(3, FxData.F(o, "n", 9));
        // F reads numbers only: the string 3 falls back to 9, as does any key looked up on an
        // array.
        Assert.Equal(9, FxData.F(o, "s", 9));
        Assert.Equal(9, FxData.F(Json("[]"), "n", 9));
        Assert.True(FxData.Bool(o, "t"));
        // Bool needs a JSON true or false; the number 1 reads as false.
        Assert.False(FxData.Bool(o, "f"));
        Assert.Equal("3", FxData.Str(o, "s"));
        Assert.Null(FxData.Str(o, "n"));
        Assert.NotNull(FxData.Obj(o, "o"));
        Assert.Null(FxData.Obj(o, "a"));
        // A non-number inside an array reads as 0, so positions stay aligned.
        Assert.Equal([1, 0, 4], FxData.Floats(o, "a")!);
        Assert.Null(FxData.Floats(o, "n"));
    }

    [Fact]
    public void RangesPointsAndGridsDegradeToTheirDefaults()
    {
        var o = Json("{\"one\":4,\"two\":[1,2,3],\"short\":[1],\"p\":[5],\"g\":[[1,2],7,[3]]}");
        // A single number gives a range of itself, and an array gives its first two numbers. An
        // array with fewer than two gives the defaults (0, 1).
        Assert.Equal((4, 4), FxData.Range(o, "one", 0, 1));
        Assert.Equal((1, 2), FxData.Range(o, "two", 0, 1));
        Assert.Equal((0, 1), FxData.Range(o, "short", 0, 1));
        // A point needs at least two numbers: [5] gives the defaults, while [1, 2, 3] is kept
        // whole.
        Assert.Equal([0.5, 0.5], FxData.Point(o, "p", 0.5, 0.5));
        Assert.Equal([1, 2, 3], FxData.Point(o, "two", 0.5, 0.5));
        var grid = FxData.Grid(o, "g");
        // Rows stay in place: the 7 becomes an empty row, [3] keeps its single value, and a
        // non-array key gives no rows at all.
        Assert.Equal(3, grid.Length);
        Assert.Empty(grid[1]);
        Assert.Equal([3.0], grid[2]);
        Assert.Empty(FxData.Grid(o, "one"));
    }

    [Fact]
    public void ColoursReadNamesAndHexAndPalettesFallBack()
    {
        var o = Json("{\"gold\":\"gold\",\"hex\":\"#FF8000\",\"bad\":\"#FF80\",\"Gold\":\"Gold\",\"pal\":[\"red\",\"nope\",3],\"empty\":[]}");
        Assert.Equal(0xFFC85Au, FxData.Color(o, "gold", 1));
        Assert.Equal(0xFF8000u, FxData.Color(o, "hex", 1));
        // Hex needs six digits, and names match only in lower case; each failure returns the
        // fallback 1, as a missing key does.
        Assert.Equal(1u, FxData.Color(o, "bad", 1));
        Assert.Equal(1u, FxData.Color(o, "Gold", 1));
        Assert.Equal(1u, FxData.Color(o, "missing", 1));
        // Unreadable palette entries, the unknown name and the number alike, become 0xFFFFFF while
        // keeping their slot.
        Assert.Equal([0xFF4D4Du, 0xFFFFFFu, 0xFFFFFFu], FxData.Colors(o, "pal")!);
        // An empty or missing palette keeps the caller's own colours, null unless it gives some.
        Assert.Null(FxData.Colors(o, "empty"));
        Assert.Equal([7u], FxData.Colors(o, "missing", [7u])!);
    }

    [Fact]
    public void SoundsInCollectsEveryNamedSoundAtAnyDepth()
    {
        var sounds = new HashSet<string>();
        FxData.SoundsIn(Json("{\"sound\":\"pop\",\"rev\":{\"engine\":\"v8\"},\"show\":{\"events\":[{\"loop\":\"fizz\"},{\"sound\":3}]}}"), sounds);
        // sound and loop values are collected at any depth, and an engine inside rev is stored as
        // engine_ plus its value. The non-string sound 3 is skipped.
        Assert.Equal(new HashSet<string> { "pop", "engine_v8", "fizz" }, sounds);
    }
}

public class UpdatesTests
{
    [Theory]
    [InlineData("1.2.1", "1.2.0.9", true)]
    [InlineData("2.0", "1.9.9", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.2.0.5", "1.2.0.1", false)]
    [InlineData("1.1.9", "1.2.0", false)]
    [InlineData("soon", "0.0.0", false)]
    public void IsNewerComparesMajorMinorAndBuildOnly(string version, string current, bool newer)
    {
        Assert.Equal(newer, Updates.IsNewer(version, Version.Parse(current)));
    }

    [Fact]
    public void AStoreThatCannotBeWrittenSuppressesTheNotification()
    {
        // A folder stands where the file should be, so writing it is refused as in a read-only store.
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "seen-news.txt"));
        // First is private, so it is called by reflection with the file name and the news id;
        // false means the notice is not shown.
        var first = typeof(Updates).GetMethod("First", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.False((bool)first.Invoke(new Updates("", dir), ["seen-news.txt", "news-1"])!);
    }
}
