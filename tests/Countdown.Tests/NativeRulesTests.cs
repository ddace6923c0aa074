/*
 * Checks native-side rules that need no window: pairing-code acceptance and its effect on relay
 * settings, corner snapping and dialog centring in a work area, per-phone end texts, the JSON
 * settings files, and passes over 4-byte-per-pixel buffers. A module initializer points
 * COUNTDOWN_HOME at a fresh temp folder before any test runs. JsonFilesTests then asserts that
 * DataDir.Root took that folder and deletes its three files before each test. The other classes
 * build their own inputs and share no state.
 */
using System.Runtime.CompilerServices;
using Countdown.Native;

namespace Countdown.Tests;

/// <summary>
/// DataDir.Root reads COUNTDOWN_HOME once, so the whole test run is pointed at a fresh temp folder
/// before any test can touch it.
/// </summary>
internal static class NativeTestHome
{
    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens, so each run gets its own
    /// folder.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "countdown-tests-" + Guid.NewGuid().ToString("N"));

#pragma warning disable CA2255
    [ModuleInitializer]
    internal static void Isolate() => Environment.SetEnvironmentVariable("COUNTDOWN_HOME", Root);
#pragma warning restore CA2255
}

public class BindLaunchTests
{
    [Fact]
    public void SmokeShowsNothing()
    {
        // A smoke run gets both flags false and no prefill, even with a valid saved code.
        Assert.Equal(new BindLaunch.PlanResult(false, false, string.Empty), BindLaunch.Plan(true, "13800138000"));
    }

    [Fact]
    public void LaunchPrefillsOnlyAValidSavedCode()
    {
        // Outside smoke both flags are true; a valid saved code is prefilled normalized, with +86
        // and separators stripped, and an invalid one such as 12800138000 gives an empty prefill.
        Assert.Equal(new BindLaunch.PlanResult(true, true, "13800138000"), BindLaunch.Plan(false, "+86 138-0013-8000"));
        Assert.Equal(new BindLaunch.PlanResult(true, true, string.Empty), BindLaunch.Plan(false, "12800138000"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("1380013800")]
    [InlineData("12800138000")]
    [InlineData("+44 20 7946 0958")]
    public void OnlyMainlandMobileIsAccepted(string? raw)
    {
        Assert.False(BindLaunch.TryAccept(raw, out var code));
        // Every refusal listed leaves the out code as the empty string, not null.
        Assert.Equal(string.Empty, code);
    }

    [Fact]
    public void RejectedInputLeavesTheFileAlone()
    {
        var file = new RelayFile { Enabled = false, Url = "", PairingCode = "13800138000", HostKey = "key" };
        // A refused code returns false and all four fields keep their values.
        Assert.False(BindLaunch.TryApply(file, "bad"));
        Assert.Equal((false, "", "13800138000", "key"), (file.Enabled, file.Url, file.PairingCode, file.HostKey));
    }

    [Fact]
    public void NewCodeDropsTheHostKeyAndFillsABlankUrl()
    {
        var file = new RelayFile { Enabled = false, Url = " ", PairingCode = "13800138000", HostKey = "key" };
        // A code that differs from the saved one after normalization turns relay on, swaps a
        // whitespace-only URL for the default, stores the digits and clears HostKey.
        Assert.True(BindLaunch.TryApply(file, "139 0013 9000"));
        Assert.Equal((true, "wss://countdown.example/relay", "13900139000", ""), (file.Enabled, file.Url, file.PairingCode, file.HostKey));
    }

    [Fact]
    public void SameCodeKeepsTheHostKeyAndUrl()
    {
        var file = new RelayFile { Url = "wss://mine/relay", PairingCode = "13800138000", HostKey = "key" };
        // +8613800138000 normalizes to the saved code, so the custom URL and the key survive.
        Assert.True(BindLaunch.TryApply(file, "+8613800138000"));
        Assert.Equal(("wss://mine/relay", "key"), (file.Url, file.HostKey));
    }
}

public class SnapTests
{
    static Win32.Rect Area(int left, int top, int right, int bottom) => new() { Left = left, Top = top, Right = right, Bottom = bottom };

    [Theory]
    [InlineData(0, 16, 16)]
    [InlineData(1, 1584, 16)]
    [InlineData(2, 16, 944)]
    [InlineData(3, 1584, 944)]
    public void OriginSitsSixteenPixelsInside(int corner, int x, int y)
    {
        // Corner 0 is top-left, 1 top-right, 2 bottom-left, 3 bottom-right; a 320×120 window sits
        // 16 from the near edges and at 1920 − 320 − 16 = 1584 and 1080 − 120 − 16 = 944 from the
        // far ones.
        var origin = Snap.Origin((SnapCorner)corner, 320, 120, Area(0, 0, 1920, 1080));
        Assert.Equal((x, y), (origin.X, origin.Y));
    }

    [Fact]
    public void OriginFollowsAnOffsetArea()
    {
        // The area's offset is added: −1920 + 16 = −1904, and 1140 − 120 − 16 = 1004.
        var origin = Snap.Origin(SnapCorner.BottomLeft, 320, 120, Area(-1920, 100, 0, 1140));
        Assert.Equal((-1904, 1004), (origin.X, origin.Y));
    }

    [Fact]
    public void NearestTakesACornerWithinFiftySixPixels()
    {
        // The TopRight origin is (1584, 16); a point 56 off on both axes still snaps, though its
        // straight-line distance is about 79, so the limit holds per axis, inclusive.
        Assert.Equal(SnapCorner.TopRight, Snap.Nearest(1584 - 56, 16 + 56, 320, 120, Area(0, 0, 1920, 1080)));
        Assert.Equal(SnapCorner.BottomLeft, Snap.Nearest(30, 930, 320, 120, Area(0, 0, 1920, 1080)));
    }

    [Fact]
    public void NearestIsNullAwayFromEveryCorner()
    {
        // 57 pixels off on x alone is already too far.
        Assert.Null(Snap.Nearest(1584 - 57, 16, 320, 120, Area(0, 0, 1920, 1080)));
        Assert.Null(Snap.Nearest(800, 400, 320, 120, Area(0, 0, 1920, 1080)));
    }

    /// <summary>
    /// With a 100-wide window the left origin is 16 and the right 172 − 100 − 16 = 56; x = 50 is 34
    /// from the first and 6 from the second, so TopRight wins.
    /// </summary>
    [Fact]
    public void NearestPrefersTheCloserCorner()
    {
        // A 172-wide area puts the left and right origins 40 pixels apart.
        Assert.Equal(SnapCorner.TopRight, Snap.Nearest(50, 16, 100, 50, Area(0, 0, 172, 1000)));
    }

    [Fact]
    public void NearestKeepsTheEarlierCornerOnATie()
    {
        // x = 36 is 20 from both 16 and 56, and the corner earlier in enum order is kept; the
        // second assert ties y the same way between 16 and 56.
        Assert.Equal(SnapCorner.TopLeft, Snap.Nearest(36, 16, 100, 50, Area(0, 0, 172, 1000)));
        // A 172-high area puts the top and bottom origins 40 pixels apart.
        Assert.Equal(SnapCorner.TopRight, Snap.Nearest(1584, 36, 320, 100, Area(0, 0, 1920, 172)));
    }
}

public class BindPlacementTests
{
    static Win32.Rect Area(int left, int top, int right, int bottom) => new() { Left = left, Top = top, Right = right, Bottom = bottom };

    [Theory]
    [InlineData(0, 0, 80, 80, true)]
    [InlineData(0, 0, 79, 800, false)]
    [InlineData(0, 0, 800, 79, false)]
    [InlineData(100, 100, 0, 0, false)]
    public void UsableAreasAreAtLeastEightyPixels(int left, int top, int right, int bottom, bool usable)
    {
        // Width and height must each reach 80, and a rectangle whose right and bottom lie before
        // its left and top is not usable.
        Assert.Equal(usable, BindPlacement.IsUsable(Area(left, top, right, bottom)));
    }

    [Fact]
    public void CentresInAnOffsetArea()
    {
        // The spare room is halved and the area's origin added: 100 + (1920 − 440) / 2 = 840 and
        // 50 + (1080 − 556) / 2 = 312.
        var origin = BindPlacement.Center(Area(100, 50, 2020, 1130), 440, 556);
        Assert.Equal((840, 312), (origin.X, origin.Y));
    }

    [Fact]
    public void OversizedWindowPinsToTheTopLeft()
    {
        // The 300×200 area is smaller than the window on both axes, and the origin stays at the
        // area's top-left instead of moving above or left of it.
        var origin = BindPlacement.Center(Area(-300, 20, 0, 220), 440, 556);
        Assert.Equal((-300, 20), (origin.X, origin.Y));
    }

    [Fact]
    public void NonPositiveSizesCountAsOne()
    {
        // Sizes 0 and −5 act as 1: (101 − 1) / 2 = 50 and (11 − 1) / 2 = 5.
        var origin = BindPlacement.Center(Area(0, 0, 101, 11), 0, -5);
        Assert.Equal((50, 5), (origin.X, origin.Y));
    }

    [Fact]
    public void EmptyAreaYieldsItsOrigin()
    {
        var origin = BindPlacement.Center(Area(10, 20, 10, 20), 440, 556);
        Assert.Equal((10, 20), (origin.X, origin.Y));
    }
}

public class EndTextBookTests
{
    [Fact]
    public void MissingFileGivesTheDefault()
    {
        // With no file, or a null ByPhone map, every lookup, even for a null phone, gets the
        // default text.
        Assert.Equal("时间到", EndTextBook.From(null).TextFor("13800138000"));
        Assert.Equal("时间到", EndTextBook.From(new EndTextFile { ByPhone = null! }).TextFor(null));
    }

    [Fact]
    public void InvalidStoredTextIsDroppedAndValidTextTrimmed()
    {
        // The nine-character stored text is dropped, so its phone falls back to the default; the
        // kept one is trimmed.
        var book = EndTextBook.From(new EndTextFile
        {
            ByPhone = { ["13800138000"] = " 下课 ", ["13900139000"] = "这一句结束语太长了" },
        });
        Assert.Equal("下课", book.TextFor("13800138000"));
        Assert.Equal("时间到", book.TextFor("13900139000"));
    }

    [Fact]
    public void PhonesAreNormalizedAndOthersShareLocal()
    {
        var book = new EndTextBook();
        // Remember normalizes the phone and stores text for anything that is not a valid phone
        // under "local", which also answers null and invalid phones such as 12800138000.
        book.Remember("+86 138-0013-8000", "收工");
        book.Remember("not a phone", "本机");
        Assert.Equal("收工", book.TextFor("13800138000"));
        Assert.Equal("本机", book.TextFor(null));
        Assert.Equal("本机", book.TextFor("12800138000"));
        Assert.Equal(new[] { "13800138000", "local" }, book.ToFile().ByPhone.Keys.Order());
    }

    [Fact]
    public void ToFileIsACopy()
    {
        var book = new EndTextBook();
        // ToFile returns a separate map: a later Remember does not reach it.
        var file = book.ToFile();
        book.Remember("13800138000", "收工");
        Assert.Empty(file.ByPhone);
    }
}

/// <summary>
/// These read and write the isolated COUNTDOWN_HOME, so they stay in one class and run in turn.
/// </summary>
public class JsonFilesTests
{
    public JsonFilesTests()
    {
        // The file tests stop unless DataDir.Root resolved to the isolated folder; xUnit builds a
        // new instance per test, so the three files are deleted before every test, and File.Delete
        // does not throw for an absent file.
        Assert.Equal(NativeTestHome.Root, DataDir.Root);
        Directory.CreateDirectory(DataDir.Root);
        foreach (var name in new[] { "window.json", "relay.json", "endtext.json" })
            File.Delete(Path.Combine(DataDir.Root, name));
    }

    [Fact]
    public void MissingFilesGiveDefaults()
    {
        // With no files the loaders return defaults: the default URL with an empty code and key, a
        // 320-wide window and the default end text.
        var relay = JsonFiles.LoadRelay();
        Assert.Equal(("wss://relay-host.example/relay", "", ""), (relay.Url, relay.PairingCode, relay.HostKey));
        Assert.Equal(320d, JsonFiles.LoadWindow().Width);
        Assert.Equal("时间到", JsonFiles.LoadEndTexts().TextFor(null));
    }

    [Fact]
    public void MalformedFileGivesDefaults()
    {
        // Unparseable JSON is read like a missing file, giving the TopRight default.
        File.WriteAllText(Path.Combine(DataDir.Root, "window.json"), "{oops");
        Assert.Equal("TopRight", JsonFiles.LoadWindow().SnapCorner);
    }

    [Fact]
    public void RelayLoadTrimsTheUrlAndNormalizesTheCode()
    {
        JsonFiles.SaveRelay(new RelayFile { Url = "  wss://mine/relay ", PairingCode = "+86 139 0013 9000", HostKey = "key" });
        var relay = JsonFiles.LoadRelay();
        Assert.Equal(("wss://mine/relay", "13900139000", "key"), (relay.Url, relay.PairingCode, relay.HostKey));
    }

    [Fact]
    public void RelayLoadClearsAnInvalidCodeWithItsKeyAndABlankUrl()
    {
        // An invalid code is cleared together with its host key, and a whitespace-only URL comes
        // back as the default.
        JsonFiles.SaveRelay(new RelayFile { Url = " ", PairingCode = "12800138000", HostKey = "key" });
        var relay = JsonFiles.LoadRelay();
        Assert.Equal(("wss://relay-host.example/relay", "", ""), (relay.Url, relay.PairingCode, relay.HostKey));
    }

    [Fact]
    public void EndTextsRoundTrip()
    {
        var book = new EndTextBook();
        book.Remember("13800138000", "下课");
        JsonFiles.SaveEndTexts(book);
        Assert.Equal("下课", JsonFiles.LoadEndTexts().TextFor("13800138000"));
    }

    [Fact]
    public void WindowRoundTrips()
    {
        JsonFiles.SaveWindow(new WindowFile { Left = -5, SnapCorner = "BottomLeft", BackgroundStyle = "dark", FontPx = 96 });
        var window = JsonFiles.LoadWindow();
        Assert.Equal((-5d, "BottomLeft", "dark", 96d), (window.Left, window.SnapCorner, window.BackgroundStyle, window.FontPx));
    }
}

public class DigitInkTests
{
    /// <summary>Row-major buffer: pixel (x, y) starts at byte (y × width + x) × 4.</summary>
    static byte[] Pixels(int width, int height, byte alpha, byte gray = 255)
    {
        var bits = new byte[width * height * 4];
        for (int i = 0; i < bits.Length; i += 4)
            (bits[i], bits[i + 1], bits[i + 2], bits[i + 3]) = (gray, gray, gray, alpha);
        return bits;
    }

    static void Set(byte[] bits, int width, int x, int y, byte gray, byte alpha)
    {
        // Gray fills the three colour bytes and alpha the fourth, the layout Pixels builds.
        int o = (y * width + x) * 4;
        (bits[o], bits[o + 1], bits[o + 2], bits[o + 3]) = (gray, gray, gray, alpha);
    }

    static byte Alpha(byte[] bits, int width, int x, int y) => bits[(y * width + x) * 4 + 3];

    [Fact]
    public void ShadowIgnoresBadArguments()
    {
        var bits = Pixels(3, 3, 0);
        Set(bits, 3, 1, 1, 255, 255);
        var before = (byte[])bits.Clone();
        // A blur size of 0, a height of 4 that needs more than the 36 bytes given, and a width of
        // 0 each leave every byte as it was.
        DigitInk.AddShadow(bits, 3, 3, 0);
        DigitInk.AddShadow(bits, 3, 4, 1);
        DigitInk.AddShadow(bits, 0, 3, 1);
        Assert.Equal(before, bits);
    }

    [Fact]
    public void ShadowIsBlackUnderClearPixelsAndSparesOpaqueOnes()
    {
        var bits = Pixels(7, 7, 0);
        Set(bits, 7, 3, 3, 255, 255);
        DigitInk.AddShadow(bits, 7, 7, 1);
        // One opaque pixel blurs to 255/3/3 = 28 beside it, and 28 × 3/5 = 16. Bytes 68..71 are the
        // colour of pixel (3, 2).
        Assert.Equal(16, Alpha(bits, 7, 3, 2));
        Assert.Equal(new byte[] { 0, 0, 0 }, bits[68..71]);
        // The source keeps full alpha, and (0, 0), outside the 3×3 box around it, gets no shadow.
        Assert.Equal(255, Alpha(bits, 7, 3, 3));
        Assert.Equal(0, Alpha(bits, 7, 0, 0));
    }

    [Fact]
    public void ShadowFollowsTheOffset()
    {
        var bits = Pixels(7, 7, 0);
        Set(bits, 7, 2, 2, 255, 255);
        // The offset moves the 3×3 spot from around (2, 2) to around (4, 4), which gets the
        // blurred 28 × 3/5 = 16; (1, 1), a neighbour of the source, stays clear.
        DigitInk.AddShadow(bits, 7, 7, 1, ox: 2, oy: 2);
        Assert.Equal(16, Alpha(bits, 7, 4, 4));
        Assert.Equal(0, Alpha(bits, 7, 1, 1));
    }

    [Fact]
    public void ShadowIsCappedAtOneHundredForty()
    {
        var bits = Pixels(9, 9, 255);
        Set(bits, 9, 4, 4, 0, 0);
        // A size of 2 is a 5×5 box: 24 opaque pixels of 25 around the hole give 255 × 24 / 25 =
        // 244.
        DigitInk.AddShadow(bits, 9, 9, 2);
        // The hole blurs to 244, and 244 × 3/5 = 146 is capped.
        Assert.Equal(140, Alpha(bits, 9, 4, 4));
    }

    [Fact]
    public void ShadowLeavesCoverageThatIsAlreadyStronger()
    {
        var bits = Pixels(3, 3, 0);
        Set(bits, 3, 1, 1, 255, 255);
        Set(bits, 3, 1, 0, 200, 200);
        // Pixel (1, 0), at byte 4, borders the source and would get 16, but its own alpha 200 is
        // stronger, so its bytes stay as set.
        DigitInk.AddShadow(bits, 3, 3, 1);
        Assert.Equal(new byte[] { 200, 200, 200, 200 }, bits[4..8]);
    }

    [Fact]
    public void ShadowCountIsInclusive()
    {
        byte[] bits = [0, 0, 0, 11, 0, 0, 0, 12, 0, 0, 0, 210, 0, 0, 0, 211, 0, 0, 0];
        // Alpha sits at every fourth byte from index 3; 12 and 210 are expected to count, 11 and
        // 211 not, and the three trailing bytes make no whole pixel.
        Assert.Equal(2, DigitInk.ShadowCount(bits));
    }

    [Fact]
    public void LumaUnpremultipliesAndReadsClearAsZero()
    {
        var bits = Pixels(2, 1, 128, 128);
        Set(bits, 2, 1, 0, 0, 0);
        // Gray 128 at alpha 128 unpremultiplies to 128 × 255 / 128 = 255; alpha 0 reads as 0
        // rather than dividing by zero.
        Assert.Equal(255, DigitInk.Luma(bits, 2, 0, 0));
        Assert.Equal(0, DigitInk.Luma(bits, 2, 1, 0));
    }

    [Fact]
    public void AnalyzeRowCountsLightRunsIncludingOneAtTheEnd()
    {
        var bits = Pixels(10, 1, 0);
        foreach (var x in new[] { 1, 2, 3, 7, 8, 9 })
            Set(bits, 10, x, 0, 255, 255);
        Set(bits, 10, 5, 0, 255, 219);
        // Opaque white at x 1 to 3 and 7 to 9 makes two light runs, the second ending on the last
        // pixel; the lone pixel with alpha 219 is expected to start none.
        var ink = DigitInk.AnalyzeRow(bits, 10, 0);
        Assert.Equal((2, 2, 0), (ink.Runs, ink.SolidLightRuns, ink.DarkCenteredRuns));
    }

    [Fact]
    public void AnalyzeRowSeparatesDarkAndUnclassedRuns()
    {
        var bits = Pixels(10, 1, 0);
        foreach (var x in new[] { 0, 1, 2, 3 })
            Set(bits, 10, x, 0, 0, 255);
        foreach (var x in new[] { 6, 7 })
            Set(bits, 10, x, 0, 0, 255);
        // Two opaque black runs, x 0 to 3 and 6 to 7, both count; one is dark-centred and neither
        // is solid light.
        var ink = DigitInk.AnalyzeRow(bits, 10, 0);
        Assert.Equal((2, 0, 1), (ink.Runs, ink.SolidLightRuns, ink.DarkCenteredRuns));
    }

    [Fact]
    public void AnalyzeRowRejectsOutOfRangeInput()
    {
        var bits = Pixels(4, 2, 255);
        // Row 2 of a two-row buffer, a width of 0 and row −1 each give the default RowInk.
        Assert.Equal(new RowInk(), DigitInk.AnalyzeRow(bits, 4, 2));
        Assert.Equal(new RowInk(), DigitInk.AnalyzeRow(bits, 0, 0));
        Assert.Equal(new RowInk(), DigitInk.AnalyzeRow(bits, 4, -1));
    }
}
