namespace MotionStudio.Tests;

/// <summary>Small premultiplied BGRA images for the effect tests.</summary>
static class Img
{
    /// <summary>An image whose pixel (x, y) is the colour f gives (0xRRGGBB, opaque) or -1 for transparent.</summary>
    public static byte[] Make(int w, int h, Func<int, int, int> f)
    {
        // All-zero bytes are a transparent pixel in premultiplied BGRA.
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int c = f(x, y), i = (y * w + x) * 4;
                if (c < 0) continue;
                // Bytes are stored blue, green, red, alpha. Alpha 255 makes the premultiplied
                // value equal the colour.
                px[i] = (byte)c; px[i + 1] = (byte)(c >> 8); px[i + 2] = (byte)(c >> 16); px[i + 3] = 255;
            }
        return px;
    }

    public static byte[] Solid(int w, int h, int rgb) => Make(w, h, (_, _) => rgb);

    /// <summary>(A, R, G, B) of pixel (x, y), as stored (premultiplied).</summary>
    public static (int A, int R, int G, int B) At(byte[] px, int w, int x, int y)
    {
        int i = (y * w + x) * 4;
        // Reordered from the stored BGRA to (A, R, G, B).
        return (px[i + 3], px[i + 2], px[i + 1], px[i]);
    }

    public static double Luma(byte[] px, int w, int x, int y)
    {
        var p = At(px, w, x, y);
        // BT.601 luma weights, which sum to 1.
        return 0.299 * p.R + 0.587 * p.G + 0.114 * p.B;
    }

    /// <summary>An effect with the catalog's defaults, then the given parameters.</summary>
    public static EffectInstance Fx(EffectType type, params (string Name, double Value)[] values)
    {
        var fx = EffectInstance.Create(type);
        foreach (var (name, value) in values)
        {
            // A misspelt parameter name fails here, naming the effect.
            Assert.True(fx.Props.ContainsKey(name), $"{type} has no parameter {name}");
            fx.Props[name].Base = value;
        }
        return fx;
    }

    /// <summary>Applies the effect to a copy of the image and returns the copy.</summary>
    public static byte[] Run(byte[] src, int w, int h, EffectInstance fx, double t = 0, int frame = 0)
    {
        // Copies first so the shared static images such as Halves and Pattern are never altered.
        var px = (byte[])src.Clone();
        PixelFx.Apply(px, w, h, fx, t, frame);
        return px;
    }

    /// <summary>
    /// "a=1;b=0.5" becomes pairs, read with the invariant culture so "0.5" parses the same in every
    /// locale. An empty spec gives none.
    /// </summary>
    public static (string, double)[] Params(string spec) =>
        spec.Length == 0 ? [] : spec.Split(';').Select(p => p.Split('=')).Select(p => (p[0], double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture))).ToArray();
}
