/*
 * Checks the Stylize and Noise & Grain effects by running each one over a small synthetic image
 * and reading a few output pixels. Img.Fx builds an effect with named parameter overrides, and
 * Img.Run renders it and returns the pixel bytes. Img.At reads one pixel back as a tuple with
 * alpha first, as the red shape's (255, 255, 0, 0) shows.
 */
namespace MotionStudio.Tests;

/// <summary>Stylize and Noise &amp; Grain effects of PixelFx.</summary>
public class StylizeFxTests
{
    /// <summary>
    /// The only edge lies between columns 9 and 10, so column 3 is deep in flat black.
    /// </summary>
    static readonly byte[] Half = Img.Make(20, 20, (x, _) => x < 10 ? 0x000000 : 0xFFFFFF);   // black left, white right

    [Fact]
    public void PixelateAveragesEachBlock()
    {
        // Columns alternate 0 and 0xC8 (200), so each 2 by 2 block holds two of each and averages
        // to (0+0+200+200)/4 = 100 on every pixel.
        var px = Img.Run(Img.Make(4, 4, (x, _) => x % 2 == 0 ? 0 : 0xC8C8C8), 4, 4, Img.Fx(EffectType.Pixelate, ("Block Size", 2)));
        Assert.All(Enumerable.Range(0, 16), i => Assert.Equal(100, px[i * 4]));
    }

    [Fact]
    public void VignetteDarkensTheEdgesAndNotTheCentre()
    {
        var px = Img.Run(Img.Solid(40, 40, 0xFFFFFF), 40, 40, Img.Fx(EffectType.Vignette));
        Assert.Equal(255, Img.At(px, 40, 20, 20).R);
        Assert.True(Img.At(px, 40, 0, 0).R < 160);
    }

    [Fact]
    public void EmbossLeavesFlatAreasMidGrayAndRaisesEdges()
    {
        var px = Img.Run(Half, 20, 20, Img.Fx(EffectType.Emboss, ("Angle", 0)));
        // Column 3 sees only flat black, which must map near mid grey, while column 9 borders the
        // edge and must leave that band.
        Assert.InRange(Img.At(px, 20, 3, 10).R, 125, 130);
        Assert.NotInRange(Img.At(px, 20, 9, 10).R, 120, 135);
    }

    [Theory]
    [InlineData(1, 255, 0)]
    [InlineData(0, 0, 255)]
    public void FindEdgesKeepsOnlyTheOutlines(int invert, int flat, int edge)
    {
        // Invert 1 swaps the outcomes, so flat areas turn white and the edge at column 10 turns
        // black.
        var px = Img.Run(Half, 20, 20, Img.Fx(EffectType.FindEdges, ("Invert", invert)));
        Assert.Equal(flat, Img.At(px, 20, 3, 10).R);
        Assert.Equal(edge, Img.At(px, 20, 10, 10).R);
    }

    [Fact]
    public void CartoonFlattensColoursAndDarkensEdges()
    {
        var src = Img.Make(20, 20, (x, _) => x < 10 ? 0x303030 : 0xD8D8D8);
        // With two levels 0x30 must posterize to 0 and 0xD8 to 255, while the boundary at column
        // 10 is darkened below half.
        var px = Img.Run(src, 20, 20, Img.Fx(EffectType.Cartoon, ("Levels", 2), ("Edges", 100)));
        Assert.Equal(0, Img.At(px, 20, 3, 10).R);
        Assert.Equal(255, Img.At(px, 20, 16, 10).R);
        Assert.True(Img.At(px, 20, 10, 10).R < 128);
    }

    [Fact]
    public void HalftoneDrawsInkDotsSizedByDarkness()
    {
        var px = Img.Run(Half, 20, 20, Img.Fx(EffectType.Halftone, ("Dot Size", 5)));
        Assert.Equal(0x11, Img.At(px, 20, 2, 2).R);     // a dark cell's dot covers its centre
        Assert.Equal(255, Img.At(px, 20, 17, 17).R);    // white stays paper
    }

    [Fact]
    public void OutlinePaintsAStrokeOutsideTheShapeWithinPad()
    {
        var fx = Img.Fx(EffectType.Outline, ("Width", 3));
        // Pad gives the margin the effect needs, so the canvas grows by it on each side and the 10
        // by 10 shape sits inside it, with -1 elsewhere.
        int pad = PixelFx.Pad(fx, 0), size = 10 + 2 * pad;
        Assert.True(pad >= 3);
        var src = Img.Make(size, size, (x, y) => x >= pad && x < pad + 10 && y >= pad && y < pad + 10 ? 0xFF0000 : -1);
        var px = Img.Run(src, size, size, fx);
        Assert.Equal((255, 255, 0, 0), Img.At(px, size, pad + 5, pad + 5));         // the shape itself
        Assert.Equal((255, 255, 255, 255), Img.At(px, size, pad - 2, pad + 5));      // stroke, 2 px outside
        Assert.Equal(0, Img.At(px, size, pad - 5, pad + 5).A);                       // beyond the width
    }

    [Theory]
    [InlineData(EffectType.Noise)]
    [InlineData(EffectType.FilmDamage)]
    public void GrainChangesEveryFrameAndRendersTheSameFrameTheSame(EffectType type)
    {
        var src = Img.Solid(32, 32, 0x808080);
        var fx = Img.Fx(type);
        // Mid grey leaves room for grain to go both up and down. The fifth and sixth arguments are
        // repeated exactly, then moved on by one thirtieth and by one.
        var a = Img.Run(src, 32, 32, fx, 0.5, 15);
        Assert.NotEqual(src, a);
        Assert.Equal(a, Img.Run(src, 32, 32, fx, 0.5, 15));
        Assert.NotEqual(a, Img.Run(src, 32, 32, fx, 0.5 + 1 / 30.0, 16));
    }
}
