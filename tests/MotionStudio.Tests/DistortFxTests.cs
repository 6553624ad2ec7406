/*
 * Runs PixelFx blur, distort, glitch and 3D effects on small synthetic images and checks where
 * coverage or colour ends up. Most images are 21×21, so the centre is pixel (10, 10). Transparent
 * dots, lines and squares make movement visible through alpha alone. Time-driven effects are run
 * at two times, or twice at the same time, to show they move yet stay repeatable.
 */
namespace MotionStudio.Tests;

/// <summary>Blur &amp; Sharpen, Distort, Glitch and 3D effects of PixelFx.</summary>
public class DistortFxTests
{
    const int N = 21;
    /// <summary>A 21×21 image: a white dot at (x, y), the rest transparent.</summary>
    static byte[] Dot(int x, int y) => Img.Make(N, N, (px, py) => px == x && py == y ? 0xFFFFFF : -1);
    /// <summary>Left half red, right half blue, opaque.</summary>
    static readonly byte[] Halves = Img.Make(N, N, (x, _) => x < 10 ? 0xFF0000 : 0x0000FF);
    static int A(byte[] px, int x, int y) => Img.At(px, N, x, y).A;

    [Fact]
    public void MotionBlurSmearsAlongTheAngleOnly()
    {
        var px = Img.Run(Dot(10, 10), N, N, Img.Fx(EffectType.MotionBlur, ("Angle", 0), ("Distance", 8)));
        // Angle 0 smears horizontally: there is coverage 3 px left and right of the dot, none 3 px
        // below, and the dot itself loses some alpha.
        Assert.True(A(px, 13, 10) > 0 && A(px, 7, 10) > 0);
        Assert.Equal(0, A(px, 10, 13));
        Assert.True(A(px, 10, 10) < 255);
    }

    [Fact]
    public void SharpenBoostsEdgeContrast()
    {
        var px = Img.Run(Img.Make(N, N, (x, _) => x < 10 ? 0x646464 : 0x969696), N, N, Img.Fx(EffectType.Sharpen, ("Amount", 200)));
        // The step between the grey halves lies between columns 9 and 10: the dark side darkens
        // and the light side brightens, while column 1, far from the edge, keeps 0x64.
        Assert.True(Img.At(px, N, 9, 10).R < 0x64 && Img.At(px, N, 10, 10).R > 0x96);
        Assert.Equal(0x64, Img.At(px, N, 1, 10).R);
    }

    [Fact]
    public void ZoomBlurRushesTowardTheCentre()
    {
        // The dot sits 8 px right of the centre on the centre row, so its radius runs along that
        // row.
        var px = Img.Run(Dot(18, 10), N, N, Img.Fx(EffectType.ZoomBlur, ("Amount", 100)));
        Assert.True(A(px, 18, 10) < 255);
        Assert.True(A(px, 19, 10) > 0 && A(px, 20, 10) > 0);    // smeared along the radius
        Assert.Equal(0, A(px, 18, 13));
    }

    [Fact]
    public void SpinBlurSmearsAroundTheCentre()
    {
        // The same dot; a 40° spin moves it up and down its circle of radius 8, but nothing
        // reaches x 14 on the way to the centre.
        var px = Img.Run(Dot(18, 10), N, N, Img.Fx(EffectType.SpinBlur, ("Angle", 40)));
        Assert.True(A(px, 18, 12) > 0 && A(px, 18, 8) > 0);       // along the circle
        Assert.Equal(0, A(px, 14, 10));                           // not toward the centre
    }

    [Fact]
    public void TiltShiftKeepsTheBandSharpAndBlursAboveAndBelow()
    {
        var src = Img.Make(40, 40, (x, _) => x % 2 == 0 ? 0 : 0xFFFFFF);
        // Alternating black and white columns. Row 20, inside the band centred at 50%, keeps its
        // pixels, while row 1 is averaged to a grey between 60 and 195.
        var px = Img.Run(src, 40, 40, Img.Fx(EffectType.TiltShift, ("Focus", 50), ("Band", 30), ("Blur", 8)));
        Assert.Equal(Img.At(src, 40, 20, 20), Img.At(px, 40, 20, 20));
        Assert.InRange(Img.At(px, 40, 20, 1).R, 60, 195);
    }

    [Fact]
    public void WaveWarpBendsAVerticalLineAndMovesOverTime()
    {
        var line = Img.Make(N, N, (x, _) => x == 10 ? 0xFFFFFF : -1);
        var fx = Img.Fx(EffectType.WaveWarp, ("Amplitude", 4), ("Wavelength", 20), ("Speed", 1));
        var a = Img.Run(line, N, N, fx, 0);
        Assert.Equal(255, A(a, 10, 0));                              // sin 0: no shift on the first row
        Assert.Equal(0, A(a, 10, 5));                                 // a quarter wave down it is 4 px away
        Assert.Equal(255, A(a, 14, 5));
        Assert.NotEqual(a, Img.Run(line, N, N, fx, 0.25));
    }

    [Fact]
    public void MirrorReflectsTheLeftOntoTheRight()
    {
        // Red fills columns 0–9 and blue columns 10–20; with the mirror at the middle, column 19
        // takes the red of the left side.
        var px = Img.Run(Halves, N, N, Img.Fx(EffectType.Mirror, ("Center", 50)));
        Assert.Equal((255, 255, 0, 0), Img.At(px, N, 2, 4));
        Assert.Equal((255, 255, 0, 0), Img.At(px, N, 19, 4));
    }

    [Fact]
    public void TwirlTurnsInsideItsRadiusOnly()
    {
        var src = Img.Make(N, N, (x, _) => x == 15 ? 0xFFFFFF : -1);
        var px = Img.Run(src, N, N, Img.Fx(EffectType.Twirl, ("Angle", 90), ("Radius", 90)));
        Assert.NotEqual(src, px);
        Assert.Equal(255, A(px, 15, 0));                             // a corner row outside the radius stays
        // The centre maps to itself, so its alpha is unchanged.
        Assert.Equal(A(src, 10, 10), A(px, 10, 10));
    }

    [Theory]
    [InlineData(60, true)]
    [InlineData(-60, false)]
    public void BulgeMagnifiesAndPinchShrinksTheCentre(double amount, bool grows)
    {
        // A 5×5 opaque square spanning 8 to 12 on each axis.
        var src = Img.Make(N, N, (x, y) => Math.Abs(x - 10) <= 2 && Math.Abs(y - 10) <= 2 ? 0xFFFFFF : -1);
        var px = Img.Run(src, N, N, Img.Fx(EffectType.Bulge, ("Amount", amount), ("Radius", 100)));
        Assert.Equal(grows, A(px, 13, 10) > 128);     // the 5-px square's edge reaches past x = 12
        Assert.Equal(grows, A(px, 12, 10) > 200);
    }

    [Fact]
    public void RippleRingsTravelOutwardOverTime()
    {
        var src = Img.Make(N, N, (x, y) => (x + y) % 3 == 0 ? 0xFFFFFF : 0x000000);
        var fx = Img.Fx(EffectType.Ripple, ("Amplitude", 3), ("Wavelength", 8), ("Speed", 2));
        var a = Img.Run(src, N, N, fx, 0.1);
        Assert.NotEqual(src, a);
        Assert.NotEqual(a, Img.Run(src, N, N, fx, 0.2));
        Assert.Equal(Img.At(src, N, 10, 10), Img.At(a, N, 10, 10));  // the centre does not move
    }

    [Fact]
    public void KaleidoscopeMirrorsSlicesAroundTheCentre()
    {
        var src = Img.Make(N, N, (x, y) => x * 12 + y);
        var px = Img.Run(src, N, N, Img.Fx(EffectType.Kaleidoscope, ("Segments", 2), ("Angle", 0)));
        // With 2 segments at angle 0, rows 4 and 16, each 6 px from the centre row, must match
        // pixel for pixel.
        for (int x = 0; x < N; x++) Assert.Equal(Img.At(px, N, x, 4), Img.At(px, N, x, 16));   // mirrored about the horizontal axis
    }

    [Fact]
    public void OffsetWrapsAroundTheEdges()
    {
        var px = Img.Run(Halves, N, N, Img.Fx(EffectType.Offset, ("Shift X", 5)));
        // Shift X 5 moves content right. Pixel 2 comes from 2 − 5 = −3, which wraps to column 18,
        // blue; pixel 7 comes from column 2, red.
        Assert.Equal((255, 0, 0, 255), Img.At(px, N, 2, 3));          // blue wrapped in from the right
        Assert.Equal((255, 255, 0, 0), Img.At(px, N, 7, 3));
    }

    [Theory]
    [InlineData(1, 0, 17, 5)]
    [InlineData(0, 1, 3, 15)]
    public void FlipMirrors(int horizontal, int vertical, int x, int y)
    {
        // The dot at (3, 5) flips to x 20 − 3 = 17 horizontally, or to y 20 − 5 = 15 vertically,
        // leaving its old place empty.
        var px = Img.Run(Dot(3, 5), N, N, Img.Fx(EffectType.Flip, ("Horizontal", horizontal), ("Vertical", vertical)));
        Assert.Equal(255, A(px, x, y));
        Assert.Equal(0, A(px, 3, 5));
    }

    [Fact]
    public void CropClearsTheCutSides()
    {
        var src = Img.Solid(20, 20, 0xFFFFFF);
        // Left 25% of 20 clears columns 0–4 and Top 50% clears rows 0–9; the rest stays opaque.
        var px = Img.Run(src, 20, 20, Img.Fx(EffectType.Crop, ("Left", 25), ("Top", 50)));
        Assert.Equal(0, Img.At(px, 20, 4, 15).A);
        Assert.Equal(0, Img.At(px, 20, 10, 9).A);
        Assert.Equal(255, Img.At(px, 20, 5, 10).A);
        Assert.Equal(255, Img.At(px, 20, 19, 19).A);
    }

    [Fact]
    public void TileRepeatsTheLayer()
    {
        var src = Img.Make(20, 20, (x, _) => x < 10 ? 0xFF0000 : 0x0000FF);
        // Two columns and one row: each 10-px half holds a shrunk copy, red on its left and blue
        // on its right.
        var px = Img.Run(src, 20, 20, Img.Fx(EffectType.Tile, ("Columns", 2), ("Rows", 1)));
        Assert.Equal(255, Img.At(px, 20, 1, 5).R);
        Assert.Equal(255, Img.At(px, 20, 8, 5).B);
        Assert.Equal(255, Img.At(px, 20, 11, 5).R);
        Assert.Equal(255, Img.At(px, 20, 18, 5).B);
    }

    [Fact]
    public void CameraShakeMovesDifferentlyEachFrameAndTheSameOnTheSameFrame()
    {
        var fx = Img.Fx(EffectType.CameraShake, ("Amount", 6), ("Speed", 12));
        var src = Img.Make(N, N, (x, y) => x * 12 + y * 3);
        // The last argument is the frame number. The same time and frame give identical pixels,
        // while the next frame gives different ones.
        var a = Img.Run(src, N, N, fx, 1, 30);
        Assert.Equal(a, Img.Run(src, N, N, fx, 1, 30));
        Assert.NotEqual(a, Img.Run(src, N, N, fx, 1 + 1 / 30.0, 31));
        // The padding PixelFx.Pad reports for this effect must be at least the shake Amount of 6.
        Assert.True(PixelFx.Pad(fx, 0) >= 6);
    }

    [Fact]
    public void RgbSplitPullsRedAndBlueApart()
    {
        var px = Img.Run(Dot(10, 10), N, N, Img.Fx(EffectType.RgbSplit, ("Distance", 3)));
        // The white dot splits: red lands 3 px right, blue 3 px left, and green stays at the dot.
        Assert.Equal((255, 255, 0, 0), Img.At(px, N, 13, 10));
        Assert.Equal((255, 0, 0, 255), Img.At(px, N, 7, 10));
        Assert.Equal((255, 0, 255, 0), Img.At(px, N, 10, 10));
    }

    [Fact]
    public void ScanlinesDarkenEveryOtherBandAndScroll()
    {
        var fx = Img.Fx(EffectType.Scanlines, ("Spacing", 4), ("Intensity", 50), ("Scroll", 2));
        var px = Img.Run(Img.Solid(8, 8, 0xFFFFFF), 8, 8, fx);
        // Spacing 4 gives two rows darkened by half, 255 to 128, then two full rows, repeating. At
        // time 1 with Scroll 2, the test expects row 0 to fall in a bright band.
        Assert.Equal(new[] { 128, 128, 255, 255, 128 }, Enumerable.Range(0, 5).Select(y => Img.At(px, 8, 0, y).R));
        var later = Img.Run(Img.Solid(8, 8, 0xFFFFFF), 8, 8, fx, 1);
        Assert.Equal(255, Img.At(later, 8, 0, 0).R);
    }

    [Fact]
    public void DigitalGlitchSlicesBlocksThatChangeWithSpeed()
    {
        var src = Img.Make(40, 40, (x, y) => x * 6 << 8 | y * 6);
        var fx = Img.Fx(EffectType.DigitalGlitch, ("Amount", 100), ("Block Size", 6), ("Speed", 10));
        // Green grows with x and blue with y, so moved blocks show. At Speed 10, 0.05 s and 0.08 s
        // lie in the same tenth of a second and match, while 0.15 s lies in the next and differs.
        var a = Img.Run(src, 40, 40, fx, 0.05);
        Assert.NotEqual(src, a);
        Assert.Equal(a, Img.Run(src, 40, 40, fx, 0.08));             // the same step of Speed
        Assert.NotEqual(a, Img.Run(src, 40, 40, fx, 0.15));
    }

    [Fact]
    public void ChromaticAberrationGrowsTowardTheEdges()
    {
        var src = Img.Make(N, N, (x, _) => x == 10 || x == 16 ? 0xFFFFFF : 0x000000);
        // White columns at 10, the centre, and at 16, six pixels right of it.
        var px = Img.Run(src, N, N, Img.Fx(EffectType.ChromaticAberration, ("Amount", 3)));
        Assert.Equal(Img.At(src, N, 10, 10), Img.At(px, N, 10, 10));   // no fringe at the centre
        Assert.True(Img.At(px, N, 18, 10).R > 150 && Img.At(px, N, 18, 10).B == 0);   // red pushed outward
        Assert.True(Img.At(px, N, 15, 10).B > 150 && Img.At(px, N, 15, 10).R == 0);   // blue pulled inward
    }

    [Fact]
    public void Rotate3DTurnsTheLayerLikeACard()
    {
        var src = Img.Make(N, N, (x, y) => x * 12 + y);
        Assert.Equal(src, Img.Run(src, N, N, Img.Fx(EffectType.Transform3D, ("Rotate Y", 0))));
        var edgeOn = Img.Run(src, N, N, Img.Fx(EffectType.Transform3D, ("Rotate Y", 90), ("Show Back", 0)));
        // Edge-on at 90° with the back hidden, every pixel is transparent; the next line checks
        // the same at 180°.
        Assert.All(Enumerable.Range(0, N * N), i => Assert.Equal(0, edgeOn[i * 4 + 3]));
        Assert.All(Enumerable.Range(0, N * N), i => Assert.Equal(0, Img.Run(src, N, N, Img.Fx(EffectType.Transform3D, ("Rotate Y", 180), ("Show Back", 0)))[i * 4 + 3]));
        var back = Img.Run(src, N, N, Img.Fx(EffectType.Transform3D, ("Rotate Y", 180), ("Show Back", 1)));
        Assert.Equal(Img.At(src, N, 3, 7), Img.At(back, N, 17, 7));    // seen from behind: mirrored
        var turned = Img.Run(src, N, N, Img.Fx(EffectType.Transform3D, ("Rotate Y", 60), ("Distance", 200)));
        // Index (10·N)·4 + 3 is the alpha of pixel (0, 10), the left end of the centre row.
        Assert.Equal(0, turned[(10 * N) * 4 + 3]);                       // narrower: the left edge is empty
    }

    [Fact]
    public void ExtrudeBuildsDepthBehindTheShapeInItsColour()
    {
        var fx = Img.Fx(EffectType.Extrude, ("Depth", 5), ("Angle", 0), ("Shading", 0));
        int pad = PixelFx.Pad(fx, 0);
        Assert.True(pad >= 5);
        // A 5×5 white square over x 6–10 and y 8–12; at angle 0 the wall extends to its right.
        var px = Img.Run(Img.Make(N, N, (x, y) => x >= 6 && x <= 10 && y >= 8 && y <= 12 ? 0xFFFFFF : -1), N, N, fx);
        Assert.Equal((255, 255, 255, 255), Img.At(px, N, 8, 10));      // the face stays on top
        Assert.Equal((255, 0x6D, 0x28, 0xD9), Img.At(px, N, 13, 10));  // the wall, in the effect's colour
        // x 17 lies past the 5-px depth from the square's right edge at 10, and x 4 lies left of
        // the square.
        Assert.Equal(0, A(px, 17, 10));
        Assert.Equal(0, A(px, 4, 10));
    }
}
