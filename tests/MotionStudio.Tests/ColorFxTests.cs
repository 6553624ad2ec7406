/*
 * Runs single PixelFx colour, keying, generator, time and stylize effects on tiny hand-made images
 * through the Img helpers, and checks the resulting premultiplied BGRA pixels. Most tests read one
 * or two pixels and compare them with exact values or bounds. Time-driven effects are run at two
 * times to show that their output changes.
 */
namespace MotionStudio.Tests;

/// <summary>Color Correction, Keying, Generate, Time and Stylize effects of PixelFx.</summary>
public class ColorFxTests
{
    // Each effect turns a flat input colour into the colour its description promises.
    [Theory]
    [InlineData(EffectType.BrightnessContrast, "Brightness=50", 0x666666, 0xE6E6E6)]
    [InlineData(EffectType.Exposure, "Exposure=1", 0x404040, 0x808080)]
    [InlineData(EffectType.HueSaturation, "Hue=120", 0xFF0000, 0x00FF00)]
    [InlineData(EffectType.BlackWhite, "", 0xFF0000, 0x4C4C4C)]
    [InlineData(EffectType.Tint, "", 0xFFFFFF, 0x3B82F6)]
    [InlineData(EffectType.Invert, "", 0xFFFFFF, 0x000000)]
    [InlineData(EffectType.Levels, "Input White=128", 0x404040, 0x808080)]
    [InlineData(EffectType.Temperature, "Temperature=100", 0x808080, 0xB3804D)]
    [InlineData(EffectType.Fade, "Amount=100", 0x000000, 0x737373)]
    [InlineData(EffectType.Sepia, "", 0x808080, 0xAD9A78)]
    [InlineData(EffectType.Duotone, "", 0x000000, 0x1E1B4B)]
    [InlineData(EffectType.Duotone, "", 0xFFFFFF, 0xF472B6)]
    [InlineData(EffectType.HighlightsShadows, "Highlights=0;Shadows=100", 0x000000, 0x808080)]
    [InlineData(EffectType.ColorBalance, "Red=100", 0x808080, 0xFF8080)]
    [InlineData(EffectType.FillColor, "", 0x000000, 0x22D3EE)]
    [InlineData(EffectType.Flash, "Amount=100", 0x000000, 0xFFFFFF)]
    [InlineData(EffectType.Posterize, "Levels=2", 0x4D4D4D, 0x000000)]
    [InlineData(EffectType.Threshold, "", 0x808080, 0xFFFFFF)]
    [InlineData(EffectType.Threshold, "", 0x7E7E7E, 0x000000)]
    public void FlatColourBecomesWhatTheEffectPromises(EffectType type, string spec, int input, int expected)
    {
        // A 2×2 flat image, so every pixel gets the same result; the test reads pixel (1, 1).
        var px = Img.Run(Img.Solid(2, 2, input), 2, 2, Img.Fx(type, Img.Params(spec)));
        var p = Img.At(px, 2, 1, 1);
        Assert.Equal(255, p.A);
        // Each channel may be off by 3 for rounding. The expected 0xRRGGBB is split by shifts. For
        // example, Exposure=1 takes 0x40 to 0x80, and Black & White maps pure red to 0x4C, about
        // 0.299 of 255.
        Assert.InRange(p.R, (expected >> 16 & 255) - 3, (expected >> 16 & 255) + 3);
        Assert.InRange(p.G, (expected >> 8 & 255) - 3, (expected >> 8 & 255) + 3);
        Assert.InRange(p.B, (expected & 255) - 3, (expected & 255) + 3);
    }

    [Fact]
    public void ColourEffectsKeepTransparencyAndPremultiply()
    {
        // a half-covered white pixel stays half covered and inverts to premultiplied black
        var px = new byte[] { 128, 128, 128, 128, 0, 0, 0, 0 };
        // Bytes run B, G, R, A, so 128 in all four is white premultiplied by half cover; the fully
        // transparent second pixel must stay all zero.
        PixelFx.Apply(px, 2, 1, Img.Fx(EffectType.Invert), 0, 0);
        Assert.Equal(new byte[] { 0, 0, 0, 128, 0, 0, 0, 0 }, px);
        // Fill Color must not give colour to the transparent pixel, and must not change the half
        // cover of the first.
        PixelFx.Apply(px, 2, 1, Img.Fx(EffectType.FillColor), 0, 0);
        Assert.Equal(0, px[7]);
        Assert.Equal(128, px[3]);
    }

    [Fact]
    public void VibranceBoostsMutedColoursMoreThanSaturatedOnes()
    {
        var src = Img.Make(2, 1, (x, _) => x == 0 ? 0x8C7373 : 0xFF0A0A);
        var px = Img.Run(src, 2, 1, Img.Fx(EffectType.Vibrance, ("Amount", 100)));
        // Each gain is the change in red. The saturated pixel already has red at 0xFF, so its gain
        // cannot be positive, while the muted one must gain more than 5.
        int mutedGain = Img.At(px, 2, 0, 0).R - 0x8C, satGain = Img.At(px, 2, 1, 0).R - 0xFF;
        Assert.True(mutedGain > 5);
        Assert.True(mutedGain > satGain);
    }

    [Fact]
    public void LeaveColorKeepsTheChosenHueAndGraysTheRest()
    {
        var px = Img.Run(Img.Make(2, 1, (x, _) => x == 0 ? 0xE01040 : 0x2040E0), 2, 1, Img.Fx(EffectType.LeaveColor));
        var kept = Img.At(px, 2, 0, 0); var gray = Img.At(px, 2, 1, 0);
        // With the catalog defaults the red-pink pixel keeps its exact colour, while the blue one
        // ends with all three channels within 2 of each other.
        Assert.Equal((255, 0xE0, 0x10, 0x40), kept);
        Assert.True(Math.Abs(gray.R - gray.B) <= 2 && Math.Abs(gray.G - gray.B) <= 2);
    }

    [Fact]
    public void AutoColorStretchesEachChannelToTheFullRange()
    {
        var px = Img.Run(Img.Make(4, 1, (x, _) => x < 2 ? 0x506070 : 0x90A0B0), 4, 1, Img.Fx(EffectType.AutoColor));
        // Each channel is stretched from its own minimum and maximum: 0x50, 0x60 and 0x70 go to 0,
        // and 0x90, 0xA0 and 0xB0 go to 255, so the two halves become black and white.
        Assert.Equal((255, 0, 0, 0), Img.At(px, 4, 0, 0));
        Assert.Equal((255, 255, 255, 255), Img.At(px, 4, 3, 0));
    }

    [Fact]
    public void ChromaKeyClearsTheKeyColourKeepsFarColoursAndRemovesSpill()
    {
        // Pure key green, a far red, and a green-tinted pixel, keyed with full spill removal.
        var px = Img.Run(Img.Make(3, 1, (x, _) => new[] { 0x00FF00, 0xFF2020, 0x60C060 }[x] ), 3, 1, Img.Fx(EffectType.ChromaKey, ("Spill", 100)));
        Assert.Equal(0, Img.At(px, 3, 0, 0).A);
        Assert.Equal((255, 0xFF, 0x20, 0x20), Img.At(px, 3, 1, 0));
        var spill = Img.At(px, 3, 2, 0);   // a greenish edge pixel: kept in part, its green pulled down to the others
        Assert.True(spill.A > 0 && spill.G <= spill.R + 1);
    }

    [Theory]
    [InlineData(0, 0, 255)]
    [InlineData(1, 255, 0)]
    public void LumaKeyRemovesTheDarkOrInvertedTheBrightParts(int invert, int darkAlpha, int brightAlpha)
    {
        var px = Img.Run(Img.Make(2, 1, (x, _) => x == 0 ? 0x101010 : 0xF0F0F0), 2, 1,
            Img.Fx(EffectType.LumaKey, ("Invert", invert), ("Softness", 0)));
        Assert.Equal(darkAlpha, Img.At(px, 2, 0, 0).A);
        Assert.Equal(brightAlpha, Img.At(px, 2, 1, 0).A);
    }

    [Fact]
    public void GradientRampRunsFromColourOneToColourTwoAlongTheAngle()
    {
        var px = Img.Run(Img.Solid(20, 4, 0), 20, 4, Img.Fx(EffectType.GradientRamp, ("Angle", 0)));
        var left = Img.At(px, 20, 0, 2); var right = Img.At(px, 20, 19, 2);
        Assert.True(left.R > 200 && left.B < 0xB0);     // pink #EC4899
        Assert.True(right.R < 0x80 && right.B > 0xE0);  // indigo #6366F1
    }

    [Fact]
    public void FractalNoiseIsCloudyAndEvolvesOverTime()
    {
        var fx = Img.Fx(EffectType.FractalNoise, ("Scale", 8));
        // The same settings at times 0 and 1. The noise must vary across the frame, differ between
        // the two times, and repeat exactly when time 0 is run again.
        var a = Img.Run(Img.Solid(32, 32, 0), 32, 32, fx, 0);
        var b = Img.Run(Img.Solid(32, 32, 0), 32, 32, fx, 1);
        Assert.NotEqual(Img.Luma(a, 32, 0, 0), Img.Luma(a, 32, 20, 20));
        Assert.NotEqual(a, b);
        Assert.Equal(a, Img.Run(Img.Solid(32, 32, 0), 32, 32, fx, 0));
    }

    [Theory]
    [InlineData(EffectType.LightLeak, 30, 25)]
    [InlineData(EffectType.LensFlare, 25, 25)]
    [InlineData(EffectType.OpticalFlare, 30, 30)]
    public void LightIsBrightestAtItsPosition(EffectType type, double xPercent, double yPercent)
    {
        var px = Img.Run(Img.Solid(40, 40, 0x202020), 40, 40, Img.Fx(type));
        // Converts the percent of the 40-pixel side to a pixel, e.g. 30% gives x 12 and 25% gives
        // y 10. That pixel must beat the far corner's luma by more than 20, while the corner stays
        // opaque.
        int x = (int)(xPercent / 100 * 40), y = (int)(yPercent / 100 * 40);
        Assert.True(Img.Luma(px, 40, x, y) > Img.Luma(px, 40, 39, 39) + 20);
        Assert.Equal(255, Img.At(px, 40, 39, 39).A);
    }

    [Fact]
    public void LetterboxPaintsBarsOfTheRatio()
    {
        // 100x100 to 2:1 leaves a 50-pixel picture band with 25-pixel bars above and below
        var px = Img.Run(Img.Solid(100, 100, 0xFFFFFF), 100, 100, Img.Fx(EffectType.Letterbox, ("Ratio", 2)));
        Assert.Equal((255, 0, 0, 0), Img.At(px, 100, 50, 24));
        Assert.Equal((255, 255, 255, 255), Img.At(px, 100, 50, 25));
        Assert.Equal((255, 255, 255, 255), Img.At(px, 100, 50, 74));
        Assert.Equal((255, 0, 0, 0), Img.At(px, 100, 50, 75));
    }

    [Theory]
    [InlineData(0.1, 255)]
    [InlineData(0.2, 0)]
    public void StrobeHidesTheLayerInItsOffPhase(double t, int alpha)
    {
        // At 4 cycles per second a cycle lasts 0.25 s; the test expects the layer shown at 0.1 s
        // and hidden at 0.2 s.
        var px = Img.Run(Img.Solid(2, 2, 0xFFFFFF), 2, 2, Img.Fx(EffectType.Strobe, ("Frequency", 4), ("On Time", 50)), t);
        Assert.Equal(alpha, Img.At(px, 2, 1, 1).A);
    }
}
