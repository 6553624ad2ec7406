/*
 * Pixel effects that rewrite a premultiplied BGRA byte buffer in place, w×h pixels at 4 bytes
 * each. Read turns bytes into Px doubles, and Write clamps them back so that no colour channel
 * exceeds alpha. Most effects are built from a few shared helpers: Warp gives each output pixel a
 * bilinear sample from a mapped source point, Smear averages samples along a path, Blend mixes
 * toward a second image by a per-pixel weight, and Blurred returns a blurred copy. The helpers
 * that read neighbouring pixels read from a clone, so rows rewritten in parallel never feed later
 * reads.
 */
namespace MotionStudio;

/// <summary>A premultiplied pixel (B, G, R, A in 0..255) while it is being sampled and mixed.</summary>
readonly record struct Px(double B, double G, double R, double A)
{
    /// <summary>
    /// Adding and scaling all four channels alike keeps a mix of premultiplied pixels
    /// premultiplied, so sampling and averaging need no separate alpha handling.
    /// </summary>
    public static Px operator +(Px a, Px b) => new(a.B + b.B, a.G + b.G, a.R + b.R, a.A + b.A);
    public static Px operator *(Px a, double k) => new(a.B * k, a.G * k, a.R * k, a.A * k);
}

// Blur & Sharpen, Distort, Glitch, 3D and AI effects.
public static partial class PixelFx
{
    /// <summary>
    /// i is a byte offset, (y·w + x)·4, and the channel order matches the buffer.
    /// </summary>
    static Px Read(byte[] px, int i) => new(px[i], px[i + 1], px[i + 2], px[i + 3]);

    static void Write(byte[] px, int i, Px p)
    {
        // Alpha is clamped first because it caps the colour channels; the +0.5 rounds instead of
        // truncating, so 127.6 becomes 128.
        double a = Math.Clamp(p.A, 0, 255);
        px[i + 3] = (byte)(a + 0.5);
        px[i] = (byte)(Math.Clamp(p.B, 0, a) + 0.5);        // colour never exceeds coverage
        px[i + 1] = (byte)(Math.Clamp(p.G, 0, a) + 0.5);
        px[i + 2] = (byte)(Math.Clamp(p.R, 0, a) + 0.5);
    }

    /// <summary>Bilinear sample at pixel coordinates (pixel i's centre is i); outside reads transparent, or wraps.</summary>
    static Px Sample(byte[] src, int w, int h, double x, double y, bool wrap = false)
    {
        // Floor rather than a cast, so negative coordinates round down: x = -0.3 gives x0 = -1 and
        // fx = 0.7.
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double fx = x - x0, fy = y - y0;
        Px At(int xx, int yy)
        {
            // The double modulo keeps negatives in range: xx = -1 with w = 100 gives 99.
            if (wrap) { xx = ((xx % w) + w) % w; yy = ((yy % h) + h) % h; }
            else if (xx < 0 || yy < 0 || xx >= w || yy >= h) return default;
            return Read(src, (yy * w + xx) * 4);
        }
        // Weights the four neighbours by nearness: at x = 2.25 on a whole row, the result is 0.75
        // of pixel 2 plus 0.25 of pixel 3.
        return (At(x0, y0) * (1 - fx) + At(x0 + 1, y0) * fx) * (1 - fy) + (At(x0, y0 + 1) * (1 - fx) + At(x0 + 1, y0 + 1) * fx) * fy;
    }

    /// <summary>Moves pixels: each output pixel reads the source where <paramref name="from"/> says (null = transparent).</summary>
    static void Warp(byte[] px, int w, int h, Func<double, double, (double X, double Y)?> from, bool wrap = false)
    {
        // The mapping reads from an untouched copy, because px is being overwritten by parallel
        // rows.
        var src = (byte[])px.Clone();
        Parallel.For(0, h, y =>
        {
            // A null mapping writes a fully transparent pixel.
            for (int x = 0, i = y * w * 4; x < w; x++, i += 4)
                Write(px, i, from(x, y) is { } s ? Sample(src, w, h, s.X, s.Y, wrap) : default);
        });
    }

    /// <summary>Averages n samples per pixel along a path: at(x, y, k) gives the k-th sample point.</summary>
    static void Smear(byte[] px, int w, int h, int n, Func<double, double, int, (double X, double Y)> at)
    {
        // With fewer than two samples there is nothing to average, so the layer is left as it is.
        if (n < 2) return;
        var src = (byte[])px.Clone();
        Parallel.For(0, h, y =>
        {
            for (int x = 0, i = y * w * 4; x < w; x++, i += 4)
            {
                Px sum = default;
                for (int k = 0; k < n; k++) { var (sx, sy) = at(x, y, k); sum += Sample(src, w, h, sx, sy); }
                Write(px, i, sum * (1.0 / n));
            }
        });
    }

    /// <summary>Mixes each pixel toward <paramref name="other"/> by k(x, y) in 0..1.</summary>
    static void Blend(byte[] px, byte[] other, int w, int h, Func<int, int, double> k)
    {
        Parallel.For(0, h, y =>
        {
            for (int x = 0, i = y * w * 4; x < w; x++, i += 4)
            {
                // Weights are clamped, so callers may return any value; a weight of 0 or less
                // skips the pixel and keeps its bytes exactly.
                double m = Math.Clamp(k(x, y), 0, 1);
                if (m > 0) Write(px, i, Read(px, i) * (1 - m) + Read(other, i) * m);
            }
        });
    }

    static byte[] Blurred(byte[] px, int w, int h, double radius)
    {
        var copy = (byte[])px.Clone();
        Blur(copy, w, h, radius);
        return copy;
    }

    // ---------------- Blur & Sharpen ----------------

    static void MotionBlur(byte[] px, int w, int h, double angle, double distance)
    {
        double a = angle * Math.PI / 180, dx = Math.Cos(a), dy = Math.Sin(a);
        // Takes about one sample per pixel of distance, at least 2 and at most 96.
        int n = Math.Clamp((int)Math.Ceiling(distance), 2, 96);
        if (distance < 0.5) return;
        // Samples run from -distance/2 to +distance/2 along the angle, centred on the pixel: with
        // distance 10, n = 10 and sample k sits at (k/9 - 0.5)·10, from -5 to +5.
        Smear(px, w, h, n, (x, y, k) => { double s = (k / (n - 1.0) - 0.5) * distance; return (x + dx * s, y + dy * s); });
    }

    static void Sharpen(byte[] px, int w, int h, double amount)
    {
        // Unsharp mask: each colour moves away from a radius-3 blur by amount times the
        // difference, so 100 against a blur of 80 at amount 1 becomes 120. Alpha is kept, and
        // Write's clamp holds the colour within it.
        var soft = Blurred(px, w, h, 3);
        Parallel.For(0, h, y =>
        {
            for (int x = 0, i = y * w * 4; x < w; x++, i += 4)
            {
                Px p = Read(px, i), b = Read(soft, i);
                Write(px, i, new Px(p.B + (p.B - b.B) * amount, p.G + (p.G - b.G) * amount, p.R + (p.R - b.R) * amount, p.A));
            }
        });
    }

    static void ZoomBlur(byte[] px, int w, int h, double amount, double cx, double cy)
    {
        double reach = amount * 0.5;
        // Sample k lies the fraction reach·k/23 of the way toward (cx, cy), so the 24 samples run
        // from the pixel itself to reach; amount 1 reaches halfway to the centre.
        Smear(px, w, h, 24, (x, y, k) => { double s = reach * k / 23.0; return (x + (cx - x) * s, y + (cy - y) * s); });
    }

    static void SpinBlur(byte[] px, int w, int h, double angle, double cx, double cy)
    {
        double span = angle * Math.PI / 180;
        // About 1.5 samples per degree, between 2 and 64, spread over ±angle/2 of rotation about
        // (cx, cy).
        int n = Math.Clamp((int)(angle * 1.5), 2, 64);
        if (angle < 0.1) return;
        Smear(px, w, h, n, (x, y, k) =>
        {
            double a = (k / (n - 1.0) - 0.5) * span, c = Math.Cos(a), s = Math.Sin(a);
            return (cx + (x - cx) * c - (y - cy) * s, cy + (x - cx) * s + (y - cy) * c);
        });
    }

    static void TiltShift(byte[] px, int w, int h, double focus, double band, double blur)
    {
        if (blur < 0.5) return;
        // The weight (|y - fy| - half)/ramp is 0 or less inside the band and reaches full blur
        // after ramp rows, which is 15% of the height. With h = 400, focus 0.5 and band 0.2, rows
        // 160 to 240 stay sharp and row 300 is fully blurred.
        double fy = focus * h, half = band * h / 2, ramp = Math.Max(1, h * 0.15);
        Blend(px, Blurred(px, w, h, blur), w, h, (_, y) => (Math.Abs(y - fy) - half) / ramp);
    }

    // ---------------- Distort ----------------

    static void Twirl(byte[] px, int w, int h, double angle, double radius)
    {
        // r0 is radius times half the shorter side; the twist is strongest at the centre and falls
        // with the square of the distance to zero at r0, beyond which pixels map to themselves.
        double cx = (w - 1) / 2.0, cy = (h - 1) / 2.0, r0 = Math.Max(1, radius * Math.Min(w, h) / 2), turn = angle * Math.PI / 180;
        Warp(px, w, h, (x, y) =>
        {
            double dx = x - cx, dy = y - cy, d = Math.Sqrt(dx * dx + dy * dy);
            if (d >= r0) return (x, y);
            double a = -turn * (1 - d / r0) * (1 - d / r0), c = Math.Cos(a), s = Math.Sin(a);
            return (cx + dx * c - dy * s, cy + dx * s + dy * c);
        });
    }

    static void Bulge(byte[] px, int w, int h, double amount, double radius, double cx, double cy)
    {
        // Radius is at least 1 pixel to keep the divisions below finite.
        double r0 = Math.Max(1, radius * Math.Min(w, h) / 2), e = 1 + amount * 0.75;   // >1 magnifies, <1 pinches
        Warp(px, w, h, (x, y) =>
        {
            double dx = x - cx, dy = y - cy, d = Math.Sqrt(dx * dx + dy * dy);
            if (d >= r0 || d < 1e-9) return (x, y);
            // A pixel at distance d reads from r0·(d/r0)^e: with amount 1, e = 1.75, and a pixel
            // at half of r0 reads from about 0.30 of r0, nearer the centre, which magnifies the
            // middle. The centre point itself is skipped to avoid dividing by zero.
            double k = Math.Pow(d / r0, e) * r0 / d;
            return (cx + dx * k, cy + dy * k);
        });
    }

    static void Kaleidoscope(byte[] px, int w, int h, double segments, double angle)
    {
        // seg is the slice angle; fewer than 2 segments counts as 2.
        double cx = (w - 1) / 2.0, cy = (h - 1) / 2.0, seg = 2 * Math.PI / Math.Max(2, segments), a0 = angle * Math.PI / 180;
        Warp(px, w, h, (x, y) =>
        {
            double dx = x - cx, dy = y - cy, r = Math.Sqrt(dx * dx + dy * dy);
            // The angle measured from a0 is folded into 0..seg; the double modulo handles Atan2's
            // negative angles.
            double th = ((Math.Atan2(dy, dx) - a0) % seg + seg) % seg;
            if (th > seg / 2) th = seg - th;                     // every other slice mirrored
            // The radius is kept and only the angle changes.
            return (cx + r * Math.Cos(th + a0), cy + r * Math.Sin(th + a0));
        });
    }

    static void Crop(byte[] px, int w, int h, double left, double right, double top, double bottom)
    {
        // Margins are fractions of each side, and a pixel is cleared when its centre lies outside
        // the kept rectangle: with w = 200 and left 0.1, columns 0 to 19 are cleared.
        double x0 = left * w, x1 = w - right * w, y0 = top * h, y1 = h - bottom * h;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (x + 0.5 < x0 || x + 0.5 > x1 || y + 0.5 < y0 || y + 0.5 > y1) Array.Clear(px, (y * w + x) * 4, 4);
    }

    // ---------------- Glitch ----------------

    /// <summary>Red read from one place and blue from another; alpha is the widest of the three.</summary>
    static void SplitChannels(byte[] px, int w, int h, Func<double, double, (double X, double Y)> red, Func<double, double, (double X, double Y)> blue)
    {
        // Green comes from the pixel itself; red and blue are sampled at their own offsets from a
        // copy.
        var src = (byte[])px.Clone();
        Parallel.For(0, h, y =>
        {
            for (int x = 0, i = y * w * 4; x < w; x++, i += 4)
            {
                var (rx, ry) = red(x, y); var (bx, by) = blue(x, y);
                Px r = Sample(src, w, h, rx, ry), g = Read(src, i), b = Sample(src, w, h, bx, by);
                // Alpha takes the largest of the three so the shifted colour fringes keep
                // coverage, since Write caps colour at alpha.
                Write(px, i, new Px(b.B, g.G, r.R, Math.Max(g.A, Math.Max(r.A, b.A))));
            }
        });
    }

    static void DigitalGlitch(byte[] px, int w, int h, double amount, double block, double speed, double t)
    {
        if (amount <= 0) return;
        // The seed changes only when t·speed passes a whole number, so the pattern holds still
        // between steps.
        int seed = (int)Math.Floor(t * speed);
        var src = (byte[])px.Clone();
        int b = Math.Max(2, (int)block);
        for (int y0 = 0, band = 0; y0 < h; band++)
        {
            // Each band's height is the block size scaled by a hashed factor, never less than one
            // row.
            int bh = Math.Max(1, (int)(b * (0.3 + 1.4 * Hash(band, 1, seed))));
            if (Hash(band, 2, seed) < amount * 0.5)
            {
                // Shift in pixels with a hashed sign; source columns are clamped, so the edge
                // pixel repeats.
                int shift = (int)((Hash(band, 3, seed) - 0.5) * b * 6 * amount);
                int mode = (int)(Hash(band, 4, seed) * 3);       // plain slide, red drift, or channels swapped
                for (int y = y0; y < Math.Min(h, y0 + bh); y++)
                    for (int x = 0; x < w; x++)
                    {
                        int i = (y * w + x) * 4, sx = Math.Clamp(x - shift, 0, w - 1), j = (y * w + sx) * 4;
                        Px p = Read(src, j);
                        // Mode 1 takes red from half a block further left; mode 2 rotates the
                        // channels, so blue takes the old red, green the old blue and red the old
                        // green.
                        if (mode == 1) p = p with { R = Read(src, (y * w + Math.Clamp(sx - b / 2, 0, w - 1)) * 4).R };
                        else if (mode == 2) p = new Px(p.R, p.B, p.G, p.A);
                        Write(px, i, p);
                    }
            }
            // Bands advance whether or not they were disturbed, so the same seed always lays out
            // the same bands.
            y0 += bh;
        }
    }

    // ---------------- 3D ----------------

    /// <summary>The layer as a card turned by X, Y and Z seen from the camera distance in perspective:
    /// each output pixel's ray is cut with the turned plane and read back in the card's own coordinates.</summary>
    static void Rotate3D(byte[] px, int w, int h, double rx, double ry, double rz, double dist, bool showBack)
    {
        // Degrees to radians; the matrix applies X, then Y, then Z to column vectors.
        double ax = rx * Math.PI / 180, ay = ry * Math.PI / 180, az = rz * Math.PI / 180;
        // R = Rz * Ry * Rx, as rows
        double cx = Math.Cos(ax), sx = Math.Sin(ax), cy = Math.Cos(ay), sy = Math.Sin(ay), cz = Math.Cos(az), sz = Math.Sin(az);
        double[,] r =
        {
            { cz * cy, cz * sy * sx - sz * cx, cz * sy * cx + sz * sx },
            { sz * cy, sz * sy * sx + cz * cx, sz * sy * cx - cz * sx },
            { -sy, cy * sx, cy * cx },
        };
        double nx = r[0, 2], ny = r[1, 2], nz = r[2, 2];            // the card's normal, R·(0,0,1)
        // The image centre is the pivot, and the camera stays at least 1 pixel away.
        double mx = (w - 1) / 2.0, my = (h - 1) / 2.0, d = Math.Max(1, dist);
        Warp(px, w, h, (x, y) =>
        {
            double dx = x - mx, dy = y - my, dz = d;                   // ray from the camera (0,0,-d) through the screen at z = 0
            // den is the normal dotted with the ray; near zero the ray runs along the card and
            // misses it.
            double den = nx * dx + ny * dy + nz * dz;
            if (Math.Abs(den) < 1e-9) return null;
            // k scales the ray from the camera to the plane; k of 0 or less means the plane meets
            // the ray behind the camera.
            double k = nz * d / den;                                   // plane n·P = 0 through the origin
            if (k <= 1e-6) return null;
            if (den < 0 && !showBack) return null;                      // the camera faces the card's back
            double Pz = -d + k * dz;
            double X = k * dx, Y = k * dy;
            // The transpose turns the hit point back onto the flat card. With no rotation, k = 1
            // and Pz = 0, so every pixel reads itself.
            double u = r[0, 0] * X + r[1, 0] * Y + r[2, 0] * Pz, v = r[0, 1] * X + r[1, 1] * Y + r[2, 1] * Pz;   // Rᵀ·P
            return (mx + u, my + v);
        });
    }

    static void Extrude(byte[] px, int w, int h, double depth, double angle, double shading, Rgb color)
    {
        // Depth is counted in whole pixel steps, and below 1 nothing is drawn.
        int n = (int)Math.Round(depth);
        if (n < 1) return;
        double a = angle * Math.PI / 180, dx = Math.Cos(a), dy = Math.Sin(a);
        var alpha = new float[w * h];
        for (int i = 0; i < alpha.Length; i++) alpha[i] = px[i * 4 + 3] / 255f;
        // the side walls: the shape stamped behind itself, nearer copies over farther ones, darker toward the back
        var side = new Px[w * h];
        // Copies run from the farthest, k = n, down to 1, each laid over the last so nearer copies
        // win; shade falls with k to 1 - 0.8·shading at the back.
        for (int k = n; k >= 1; k--)
        {
            double shade = 1 - shading * k / n * 0.8;
            Rgb c = color * shade;
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    double sa = At(alpha, w, h, x - dx * k, y - dy * k);
                    // Copies whose source lies more than half a pixel outside the image, or has no
                    // coverage, leave the wall as it is.
                    if (x - dx * k < -0.5 || y - dy * k < -0.5 || x - dx * k > w - 0.5 || y - dy * k > h - 0.5 || sa <= 0) continue;
                    var o = side[y * w + x];
                    // Source-over compositing: the new coverage plus whatever of the old one shows
                    // through.
                    double na = sa + o.A * (1 - sa);
                    side[y * w + x] = new Px(c.B * sa + o.B * (1 - sa), c.G * sa + o.G * (1 - sa), c.R * sa + o.R * (1 - sa), na);
                }
            });
        }
        Parallel.For(0, h, y =>
        {
            for (int x = 0, i = y * w * 4; x < w; x++, i += 4)
            {
                // Walls are scaled to bytes and added only where the face leaves coverage, so a
                // face pixel with alpha 255 hides them.
                Px p = Read(px, i), s = side[y * w + x] * 255;
                Write(px, i, p + s * (1 - p.A / 255));                  // the walls go behind the face
            }
        });
    }

    // ---------------- AI ----------------

    static void AiRemoveBackground(byte[] px, int w, int h, double threshold, double softness, bool invert)
    {
        var mask = AiModels.Mask(px, w, h);
        if (mask == null) return;                                      // no model yet: the layer stays as it is
        Parallel.For(0, h, y =>
        {
            for (int x = 0, i = y * w * 4; x < w; x++, i += 4)
            {
                double m = invert ? 1 - mask[y * w + x] : mask[y * w + x];
                // With softness 0 the cut at threshold is hard; otherwise it ramps over softness
                // centred on threshold, so threshold 0.5 and softness 0.2 drop everything below
                // 0.4 and keep everything above 0.6.
                double k = softness <= 0 ? (m >= threshold ? 1 : 0) : Math.Clamp((m - threshold) / softness + 0.5, 0, 1);
                // Scaling all four premultiplied channels fades colour and coverage together.
                Write(px, i, Read(px, i) * k);
            }
        });
    }

    static void AiBackgroundBlur(byte[] px, int w, int h, double blur)
    {
        var mask = AiModels.Mask(px, w, h);
        if (mask == null) return;
        // The weight 1 - mask blurs fully where the mask is 0 and leaves pixels where it is 1
        // sharp.
        Blend(px, Blurred(px, w, h, blur), w, h, (x, y) => 1 - mask[y * w + x]);
    }
}
