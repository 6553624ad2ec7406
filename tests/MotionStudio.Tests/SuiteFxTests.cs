/*
 * Exercises the Glow, Particles, Glitch, Looks and Warp effects on 41 by 41 images, mostly a small
 * bright or grey shape surrounded by -1 pixels, so anything an effect spreads shows up as alpha
 * above zero where the input had none. Sum adds every byte and serves as a rough measure of how
 * much an effect drew. Time-driven effects are checked in pairs: identical arguments must give
 * identical bytes, and changed time or frame arguments must not.
 */
namespace MotionStudio.Tests;

/// <summary>The MEditor Glow, Particles, Glitch, Looks and Warp suites of PixelFx.</summary>
public class SuiteFxTests
{
    /// <summary>
    /// N is odd, so pixel 20 is the exact centre.
    /// </summary>
    const int N = 41;
    /// <summary>
    /// Paints a 3 by 3 block covering x-1 to x+1 and y-1 to y+1, and leaves -1 everywhere else.
    /// </summary>
    static byte[] Dot(int x, int y, int rgb = 0xFFFFFF) => Img.Make(N, N, (px, py) => Math.Abs(px - x) <= 1 && Math.Abs(py - y) <= 1 ? rgb : -1);
    static readonly byte[] Square = Img.Make(N, N, (x, y) => x >= 12 && x <= 28 && y >= 12 && y <= 28 ? 0x808080 : -1);
    /// <summary>
    /// The grey level (x*7 + y*13) mod 256 differs between neighbours, for example 0 at (0,0), 7 at
    /// (1,0) and 13 at (0,1), so any shift of the layer changes bytes.
    /// </summary>
    static readonly byte[] Pattern = Img.Make(N, N, (x, y) => (x * 7 + y * 13) % 256 * 0x010101);
    static int A(byte[] px, int x, int y) => Img.At(px, N, x, y).A;
    static double Sum(byte[] px) => px.Select(b => (double)b).Sum();

    // ---------------- Glow ----------------

    [Fact]
    public void DeepGlowBloomsAroundBrightPartsOnly()
    {
        var fx = Img.Fx(EffectType.DeepGlow, ("Radius", 20));
        var px = Img.Run(Dot(20, 20), N, N, fx);
        // The dot spans columns 19 to 21, so (26,20) and (20,27) lie 5 and 6 pixels beyond it and
        // only hold bloom if it spreads that far.
        Assert.True(A(px, 26, 20) > 0 && A(px, 20, 27) > 0);
        // A dim 0x202020 dot sits below the brightness threshold, so the output's byte sum must
        // equal the input's.
        Assert.Equal(0, Sum(Img.Run(Dot(20, 20, 0x202020), N, N, fx)) - Sum(Dot(20, 20, 0x202020)));   // below the threshold
    }

    [Theory]
    [InlineData(0, 255)]
    [InlineData(1, 0)]
    public void SaberGivesAWhiteCoreAndAColouredGlowAndCanKeepTheLayer(int keep, int centreGreen)
    {
        var line = Img.Make(N, N, (x, y) => y == 20 && x >= 8 && x <= 32 ? 0xFF0000 : -1);
        // Flicker and Distortion are 0 so only Keep Layer differs between cases. With 0 the line's
        // centre is a white core (green 255), and with 1 the red line stays on top (green 0).
        var px = Img.Run(line, N, N, Img.Fx(EffectType.Saber, ("Keep Layer", keep), ("Distortion", 0), ("Flicker", 0)));
        Assert.Equal(centreGreen, Img.At(px, N, 20, 20).G);            // white core, or the red layer kept on top
        // (20,27) lies 7 pixels below the line.
        var glow = Img.At(px, N, 20, 27);
        Assert.True(glow.A > 0 && glow.B > glow.R);                    // blue #2E9BFF glow around it
    }

    [Fact]
    public void SaberFlickersFromFrameToFrame()
    {
        var line = Img.Make(N, N, (x, y) => y == 20 && x >= 8 && x <= 32 ? 0xFF0000 : -1);
        var fx = Img.Fx(EffectType.Saber, ("Flicker", 100), ("Distortion", 0));
        // Only the time and frame arguments change between the two runs.
        Assert.NotEqual(Img.Run(line, N, N, fx, 0, 0), Img.Run(line, N, N, fx, 1 / 30.0, 1));
    }

    [Fact]
    public void LightRaysStreamAwayFromTheCentreThroughBrightParts()
    {
        var src = Img.Make(N, N, (x, y) => x == 30 && y == 20 ? 0xFFFFFF : 0x000000);
        // Row 20 is black except a white pixel at column 30. The checks put the ray centre left of
        // column 22, so column 38 lies on the far side of the spot and column 22 lies between
        // centre and spot.
        var px = Img.Run(src, N, N, Img.Fx(EffectType.LightRays, ("Center X", 25), ("Center Y", 50), ("Length", 80), ("Threshold", 20)));
        Assert.True(Img.At(px, N, 38, 20).R > 0);     // beyond the bright spot, away from the centre
        Assert.Equal(0, Img.At(px, N, 22, 20).R);     // between the centre and the spot: no ray
    }

    [Fact]
    public void StarGlowDrawsStreaksAlongItsPoints()
    {
        var px = Img.Run(Dot(20, 20), N, N, Img.Fx(EffectType.StarGlow, ("Points", 4), ("Angle", 0), ("Length", 15)));
        // Four points at angle 0 give horizontal and vertical streaks reaching (28,20) and
        // (20,12), 8 pixels from the centre, while the diagonal (27,27) stays empty.
        Assert.True(A(px, 28, 20) > 0 && A(px, 20, 12) > 0);
        Assert.Equal(0, A(px, 27, 27));
    }

    [Fact]
    public void AnamorphicStreakRunsHorizontally()
    {
        var px = Img.Run(Dot(20, 20), N, N, Img.Fx(EffectType.AnamorphicStreak, ("Length", 40)));
        // Column 32 on the dot's row is lit, but the pixel 10 below the centre stays empty.
        Assert.True(A(px, 32, 20) > 0);
        Assert.Equal(0, A(px, 20, 30));
    }

    [Fact]
    public void HalationGlowsWarmAroundHighlights()
    {
        var px = Img.Run(Dot(20, 20), N, N, Img.Fx(EffectType.Halation, ("Radius", 12)));
        var p = Img.At(px, N, 25, 20);
        Assert.True(p.A > 0 && p.R > p.B);
    }

    // ---------------- Particles ----------------

    [Fact]
    public void ParticlesKeepEmittingLongAfterTheirLife()
    {
        // The canvas starts empty and the fifth argument 10 is five lifetimes of 2, so any drawn
        // byte shows that emission continues.
        var px = Img.Run(new byte[N * N * 4], N, N, Img.Fx(EffectType.Particles, ("Count", 50), ("Speed", 20), ("Life", 2), ("Gravity", 0)), 10);
        Assert.True(Sum(px) > 0);
    }

    [Fact]
    public void SnowfallFallsOverTimeAndRendersTheSameMomentTheSame()
    {
        var fx = Img.Fx(EffectType.Snowfall, ("Amount", 40));
        // Two renders at moment 1 must agree, and one at 1.5 must differ.
        var a = Img.Run(new byte[N * N * 4], N, N, fx, 1);
        Assert.True(Sum(a) > 0);
        Assert.Equal(a, Img.Run(new byte[N * N * 4], N, N, fx, 1));
        Assert.NotEqual(a, Img.Run(new byte[N * N * 4], N, N, fx, 1.5));
    }

    [Fact]
    public void FogLiesInFrontAndDrifts()
    {
        var src = Img.Solid(N, N, 0);
        var fx = Img.Fx(EffectType.Fog, ("Density", 100), ("Scale", 10), ("Speed", 20));
        var a = Img.Run(src, N, N, fx, 0);
        // On a black canvas any fog raises the byte sum, and at moment 1 it must have moved.
        Assert.True(Sum(a) > Sum(src));
        Assert.NotEqual(a, Img.Run(src, N, N, fx, 1));
    }

    [Fact]
    public void PlexusJoinsPointsCloserThanMaxDistance()
    {
        var empty = new byte[N * N * 4];
        double dotsOnly = Sum(Img.Run(empty, N, N, Img.Fx(EffectType.Plexus, ("Points", 12), ("Max Distance", 5))));
        // The diagonal of a 41 by 41 image is about 58, so Max Distance 60 lets every pair of
        // points join, while 5 lets few join. The lines must add at least half again over the dots
        // alone.
        double joined = Sum(Img.Run(empty, N, N, Img.Fx(EffectType.Plexus, ("Points", 12), ("Max Distance", 60))));
        Assert.True(dotsOnly > 0);
        Assert.True(joined > dotsOnly * 1.5);
    }

    // ---------------- Glitch ----------------

    [Fact]
    public void TwitchJoltsOnlyWithAmount()
    {
        // Amount 0 must return the input byte for byte.
        Assert.Equal(Pattern, Img.Run(Pattern, N, N, Img.Fx(EffectType.Twitch, ("Amount", 0)), 0.3));
        Assert.NotEqual(Pattern, Img.Run(Pattern, N, N, Img.Fx(EffectType.Twitch, ("Amount", 100)), 0.3));
    }

    [Theory]
    [InlineData(0, new[] { 0x40, 0x60, 0x80, 0xA0 })]
    [InlineData(1, new[] { 0xA0, 0x80, 0x60, 0x40 })]
    public void PixelSortOrdersARunByBrightness(int reverse, int[] expected)
    {
        int[] row = { 0x00, 0xA0, 0x40, 0x80, 0x60, 0xFF };   // the ends lie outside Low..High and stay
        var src = Img.Make(6, 1, (x, _) => row[x] * 0x010101);
        // Only the middle four values are reordered, ascending by default and descending with
        // Reverse 1, while 0x00 and 0xFF keep their places.
        var px = Img.Run(src, 6, 1, Img.Fx(EffectType.PixelSort, ("Low", 20), ("High", 80), ("Reverse", reverse)));
        Assert.Equal(new[] { 0x00 }.Concat(expected).Append(0xFF), Enumerable.Range(0, 6).Select(x => Img.At(px, 6, x, 0).R));
    }

    [Fact]
    public void VhsWobblesAndAddsNoiseThatRepeatsOnTheSameFrame()
    {
        var fx = Img.Fx(EffectType.Vhs);
        var a = Img.Run(Pattern, N, N, fx, 0.4, 12);
        Assert.NotEqual(Pattern, a);
        Assert.Equal(a, Img.Run(Pattern, N, N, fx, 0.4, 12));
        // The second run repeats the arguments, and the third moves one frame on.
        Assert.NotEqual(a, Img.Run(Pattern, N, N, fx, 0.4 + 1 / 30.0, 13));
    }

    [Fact]
    public void CrtCurvesTheGlassAndStripesThePhosphors()
    {
        // Glow and Scanlines are off, so only curvature and the phosphor mask shape the white
        // screen.
        var px = Img.Run(Img.Solid(N, N, 0xFFFFFF), N, N, Img.Fx(EffectType.Crt, ("Curvature", 100), ("Glow", 0), ("Scanlines", 0)));
        Assert.Equal(0, A(px, 0, 0));                                   // the corner falls off the curved glass
        var red = Img.At(px, N, 21, 20); var green = Img.At(px, N, 22, 20);
        // Adjacent columns 21 and 22 must fall on different stripes, one red-dominant and the
        // other green-dominant.
        Assert.True(red.R > red.G && green.G > green.R);
    }

    // ---------------- Looks ----------------

    [Fact]
    public void FilmLookPushesShadowsTealAndHighlightsOrange()
    {
        var src = Img.Make(2, 1, (x, _) => x == 0 ? 0x303030 : 0xD0D0D0);
        // Grain is off, so only the tint on one dark and one light grey pixel is measured.
        var px = Img.Run(src, 2, 1, Img.Fx(EffectType.FilmLook, ("Grain", 0), ("Teal Orange", 100)));
        var dark = Img.At(px, 2, 0, 0); var light = Img.At(px, 2, 1, 0);
        Assert.True(dark.B > dark.R && dark.G > dark.R);
        Assert.True(light.R > light.B);
    }

    [Fact]
    public void BokehBlurBloomsABrightSpotIntoAFlatDisc()
    {
        var px = Img.Run(Dot(20, 20), N, N, Img.Fx(EffectType.BokehBlur, ("Radius", 8)));
        // The dot ends at column 21, so column 22 is next to it and column 25 is four pixels out.
        // Column 31 is 11 from the centre and must stay empty.
        int near = A(px, 22, 20), far = A(px, 25, 20);
        Assert.True(far > 0 && far > near / 3);                          // even across the disc, not a gaussian falloff
        Assert.Equal(0, A(px, 31, 20));
    }

    [Fact]
    public void PencilSketchDrawsDarkOutlinesOnWhitePaper()
    {
        var src = Img.Make(N, N, (x, _) => x < 20 ? 0xE0E0E0 : 0xF0F0F0);
        var outline = Img.Make(N, N, (x, _) => x < 20 ? 0xFFFFFF : 0x000000);
        Assert.True(Img.At(Img.Run(src, N, N, Img.Fx(EffectType.PencilSketch)), N, 5, 5).R > 240);
        // The gentle step between two light greys must stay near white paper. The hard
        // white-to-black step at column 20, with hatching off, must draw a dark line.
        Assert.True(Img.At(Img.Run(outline, N, N, Img.Fx(EffectType.PencilSketch, ("Hatching", 0))), N, 20, 5).R < 120);
    }

    [Fact]
    public void BevelLightsTheEdgesFacingTheLightAndShadesTheOthers()
    {
        // The square spans 12 to 28, so columns 13 and 27 sit just inside its left and right edges
        // and column 20 sits in the flat middle.
        var px = Img.Run(Square, N, N, Img.Fx(EffectType.Bevel, ("Depth", 4), ("Angle", 135)));
        Assert.True(Img.At(px, N, 13, 20).R > 0x80);    // left edge, lit from the upper left
        Assert.True(Img.At(px, N, 27, 20).R < 0x80);    // right edge in shade
        Assert.Equal(0x80, Img.At(px, N, 20, 20).R);    // the flat top keeps its colour
    }

    [Fact]
    public void LongShadowTrailsAlongTheAngleBehindTheShape()
    {
        var fx = Img.Fx(EffectType.LongShadow, ("Angle", 45), ("Length", 8), ("Fade", 0), ("Opacity", 100));
        // Pad must cover the shadow's length so the canvas has room for it.
        Assert.True(PixelFx.Pad(fx, 0) >= 8);
        var px = Img.Run(Square, N, N, fx);
        // (32,32) lies 4 pixels diagonally past the square's corner at (28,28), down and right,
        // and must be opaque black. (8,8) lies the same distance past the opposite corner.
        Assert.Equal((255, 0, 0, 0), Img.At(px, N, 32, 32));          // beyond the shape, along 45°
        Assert.Equal(0, A(px, 8, 8));                                  // not toward the other side
        Assert.Equal(0x80, Img.At(px, N, 20, 20).R);                    // the shape stays on top
    }

    // ---------------- Warp ----------------

    [Theory]
    [InlineData(EffectType.ShakePro)]
    [InlineData(EffectType.LiquidGlass)]
    [InlineData(EffectType.HeatHaze)]
    [InlineData(EffectType.TurbulentDisplace)]
    public void WarpsMoveTheLayerOverTimeAndAlikeWithinOneMoment(EffectType type)
    {
        // Uses default parameters, and each warp is compared at moment 0.7 twice and then at 1.9.
        var fx = Img.Fx(type);
        var a = Img.Run(Pattern, N, N, fx, 0.7);
        Assert.NotEqual(Pattern, a);
        Assert.Equal(a, Img.Run(Pattern, N, N, fx, 0.7));
        Assert.NotEqual(a, Img.Run(Pattern, N, N, fx, 1.9));
    }
}
