/*
 * Checks the animation and effect model: how AnimProp interpolates between and beyond keys, how
 * SetKey merges and orders keys, and how effects and presets take their defaults from the catalog.
 */
namespace MotionStudio.Tests;

/// <summary>The keyframe, effect and preset rules that every job rests on.</summary>
public class ModelTests
{
    /// <summary>
    /// Two keys, 0 at 1 s and 100 at 3 s; each test varies the first key's interpolation, and the
    /// Bezier handles are set on both keys.
    /// </summary>
    static AnimProp Ramp(KeyInterp interp) => new()
    {
        Keys = { new Keyframe { Time = 1, Value = 0, Interp = interp, OutX = 0.5, OutY = 0 }, new Keyframe { Time = 3, Value = 100, InX = 0.5, InY = 1 } }
    };

    [Theory]
    [InlineData(KeyInterp.Linear, 1.5, 25)]
    [InlineData(KeyInterp.Ease, 1.5, 15.625)]
    [InlineData(KeyInterp.Hold, 2.9, 0)]
    [InlineData(KeyInterp.Bezier, 2, 50)]
    [InlineData(KeyInterp.Bezier, 1.5, 10.5)]
    public void ValueAtFollowsTheFromKeysInterpolation(KeyInterp interp, double t, double expected)
    {
        // At 1.5 s a quarter of the span has passed. Linear gives 25, and Ease gives 15.625, which
        // equals 100·(3·0.25² − 2·0.25³). Hold stays at 0 until 3 s.
        Assert.Equal(expected, Ramp(interp).ValueAt(t), 0.2);
    }

    [Fact]
    public void ValueAtHoldsTheEndValuesAndTheBaseWithoutKeys()
    {
        var p = Ramp(KeyInterp.Linear);
        Assert.Equal(0, p.ValueAt(-5));
        Assert.Equal(100, p.ValueAt(10));
        Assert.Equal(100, p.ValueAt(3));
        // Before the first key the first value holds, and from the last key on the last value
        // holds; with no keys, Base is returned.
        Assert.Equal(42, new AnimProp { Base = 42 }.ValueAt(7));
    }

    [Fact]
    public void AutoInterpolationSmoothsOnlyWhenSmoothIsOn()
    {
        try
        {
            // Smooth is static and shared, so the finally block restores it to true. With Smooth
            // on, Auto matches Ease's 15.625; with it off, Auto matches linear's 25.
            AnimProp.Smooth = true;
            Assert.Equal(15.625, Ramp(KeyInterp.Auto).ValueAt(1.5), 6);
            AnimProp.Smooth = false;
            Assert.Equal(25, Ramp(KeyInterp.Auto).ValueAt(1.5), 6);
        }
        finally { AnimProp.Smooth = true; }
    }

    [Fact]
    public void SetKeyReplacesAKeyWithinToleranceAndKeepsTimeOrder()
    {
        var p = new AnimProp();
        p.SetKey(2, 20, 0.01);
        p.SetKey(1, 10, 0.01);
        // 2.005 is within 0.01 of the key at 2, so it replaces that key's value and keeps its time
        // of 2.
        p.SetKey(2.005, 25, 0.01);
        p.SetKey(1.5, 15, 0.01);
        Assert.Equal(new[] { 1, 1.5, 2 }, p.Keys.Select(k => k.Time));
        Assert.Equal(new double[] { 10, 15, 25 }, p.Keys.Select(k => k.Value));
    }

    [Fact]
    public void CreateTakesTheCatalogsDefaultsAndColours()
    {
        var fx = EffectInstance.Create(EffectType.Duotone);
        Assert.Equal("#FFF472B6", fx.ColorHex);
        Assert.Equal("#FF1E1B4B", fx.Color2Hex);
        Assert.Equal(100, fx.V("Amount", 0));
        var blur = EffectInstance.Create(EffectType.ZoomBlur);
        // Zoom Blur has exactly these three parameters, in this order.
        Assert.Equal(new[] { "Amount", "Center X", "Center Y" }, blur.Props.Keys);
        Assert.Equal("#FFFFFFFF", blur.ColorHex);
        Assert.Equal("#FF000000", blur.Color2Hex);
    }

    [Fact]
    public void PresetBuildOverridesOnlyTheNamedParameters()
    {
        var stack = FxPreset.All.First(p => p.Name == "Retro VHS").Build();
        Assert.Equal(new[] { EffectType.RgbSplit, EffectType.Scanlines, EffectType.Noise }, stack.Select(e => e.Type));
        // Retro VHS sets the Scroll of its Scanlines to 20.
        Assert.Equal(20, stack[1].V("Scroll", 0));
        var neon = FxPreset.All.First(p => p.Name == "Neon Energy Title").Build()[0];
        Assert.Equal("#FF22D3EE", neon.ColorHex);
        Assert.Equal(3, neon.V("Core Size", 0));       // not named: the catalog's default
        Assert.Equal(16, neon.V("Glow Size", 0));
    }
}
