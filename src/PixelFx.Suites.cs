namespace MotionStudio;

// The MEditor suites: Glow, Particles, Glitch, Looks and Warp.
public static partial class PixelFx
{
    // ---------------- light buffers ----------------

    /// <summary>The bright parts (premultiplied luma past the threshold, softly) as light in the given colour;
    /// with excess, only by how far they pass the threshold.</summary>
    static float[] Bright(byte[] px, double threshold, Rgb tint, bool excess = false)
    {
        var light = new float[px.Length];
        EachPixel(px, i =>
        {
            double l = (0.299 * px[i + 2] + 0.587 * px[i + 1] + 0.114 * px[i]) / 255;
            double k = excess ? Math.Max(0, (l - threshold) / Math.Max(0.01, 1 - threshold)) : l * Smooth(threshold, threshold + 0.15, l);
            light[i] = (float)(tint.B * k); light[i + 1] = (float)(tint.G * k); light[i + 2] = (float)(tint.R * k);
        });
        return light;
    }

    /// <summary>Adds light (B, G, R per pixel, 1 = full) to the pixels; where there was nothing the light gives its own coverage.</summary>
    static void AddLight(byte[] px, float[] light, double gain)
    {
        EachPixel(px, i =>
        {
            double b = light[i] * gain * 255, g = light[i + 1] * gain * 255, r = light[i + 2] * gain * 255;
            if (b <= 0 && g <= 0 && r <= 0) return;
            Write(px, i, Read(px, i) + new Px(b, g, r, Math.Max(b, Math.Max(g, r))));
        });
    }

    /// <summary>A soft round dot of light, radius r, added into a light buffer.</summary>
    static void Dot(float[] light, int w, int h, double x, double y, double r, Rgb c, double a)
    {
        double reach = Math.Max(r, 0.5) + 1, dim = r < 0.5 ? r * 2 : 1;
        for (int yy = Math.Max(0, (int)(y - reach)); yy <= Math.Min(h - 1, (int)(y + reach)); yy++)
            for (int xx = Math.Max(0, (int)(x - reach)); xx <= Math.Min(w - 1, (int)(x + reach)); xx++)
            {
                double d = Math.Sqrt((xx - x) * (xx - x) + (yy - y) * (yy - y)), k = Math.Clamp(Math.Max(r, 0.5) + 0.5 - d, 0, 1) * a * dim;
                if (k <= 0) continue;
                int i = (yy * w + xx) * 4;
                light[i] += (float)(c.B * k); light[i + 1] += (float)(c.G * k); light[i + 2] += (float)(c.R * k);
            }
    }

    // ---------------- MEditor Glow ----------------

    /// <summary>Bright parts bloomed at four radii, summed like real light, in the colour.</summary>
    static void DeepGlow(byte[] px, int w, int h, double radius, double exposure, double threshold, Rgb color)
    {
        var src = Bright(px, threshold, color);
        var sum = new float[px.Length];
        foreach (var (part, weight) in new[] { (0.08, 0.4), (0.2, 0.3), (0.5, 0.2), (1.0, 0.1) })
        {
            var layer = (float[])src.Clone();
            BlurF(layer, w, h, radius * part);
            for (int i = 0; i < sum.Length; i++) sum[i] += (float)(layer[i] * weight);
        }
        AddLight(px, sum, exposure);
    }

    /// <summary>Bright parts blurred (or smeared along rows) and added in the colour.</summary>
    static void Bloom(byte[] px, int w, int h, double radius, double gain, double threshold, Rgb color, bool horizontal = false)
    {
        var light = Bright(px, threshold, color);
        BlurF(light, w, h, radius, horizontal);
        AddLight(px, light, gain);
    }

    static void Saber(byte[] px, int w, int h, double core, double glow, double intensity, double flicker, double distortion,
                      bool keepLayer, Rgb color, double t, int frame)
    {
        var layer = (byte[])px.Clone();
        var shape = (byte[])px.Clone();
        if (distortion > 0)      // the beam wobbles: its shape is read through moving noise
            Warp(shape, w, h, (x, y) => (x + (Fbm(x / 24.0, y / 24.0, t * 3, 2) - 0.5) * distortion, y + (Fbm(x / 24.0 + 9, y / 24.0, t * 3, 2) - 0.5) * distortion));
        double energy = intensity * (1 - flicker * 0.6 * Hash(frame, 5, 77));
        var light = new float[px.Length];
        for (int i = 0; i < light.Length; i += 4)
        {
            float a = shape[i + 3] / 255f;
            light[i] = (float)color.B * a; light[i + 1] = (float)color.G * a; light[i + 2] = (float)color.R * a;
        }
        var wide = (float[])light.Clone();
        BlurF(light, w, h, glow * 0.35);
        BlurF(wide, w, h, glow);
        for (int i = 0; i < light.Length; i++) light[i] = light[i] * 0.6f + wide[i] * 0.8f;
        var dist = Distance(shape, w, h);
        Array.Clear(px);
        AddLight(px, light, energy);
        Parallel.For(0, h, y =>
        {
            for (int x = 0, i = y * w * 4; x < w; x++, i += 4)
            {
                double c = Math.Clamp(core + 0.5 - dist[y * w + x], 0, 1) * Math.Min(1, energy);   // the white-hot core
                if (c > 0) Write(px, i, new Px(255, 255, 255, 255) * c + Read(px, i) * (1 - c));
                if (keepLayer) { Px l = Read(layer, i); Write(px, i, l + Read(px, i) * (1 - l.A / 255)); }
            }
        });
    }

    /// <summary>Bright parts streaming away from the centre: each pixel gathers the light on its way back to it.</summary>
    static void LightRays(byte[] px, int w, int h, double cx, double cy, double length, double intensity, double threshold, Rgb color)
    {
        var src = Bright(px, threshold, color);
        var rays = new float[px.Length];
        const int n = 32;
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                double b = 0, g = 0, r = 0;
                for (int k = 0; k < n; k++)
                {
                    double s = length * k / n, fall = 1 - (double)k / n;
                    int sx = (int)Math.Round(x + (cx - x) * s), sy = (int)Math.Round(y + (cy - y) * s), j = (sy * w + sx) * 4;
                    if (sx < 0 || sy < 0 || sx >= w || sy >= h) continue;
                    b += src[j] * fall; g += src[j + 1] * fall; r += src[j + 2] * fall;
                }
                int o = (y * w + x) * 4;
                rays[o] = (float)(b / n * 1.2); rays[o + 1] = (float)(g / n * 1.2); rays[o + 2] = (float)(r / n * 1.2);
            }
        });
        AddLight(px, rays, intensity);
    }

    /// <summary>Streaks out of every highlight: one arm per point, fading along its length.</summary>
    static void StarGlow(byte[] px, int w, int h, double length, double intensity, double threshold, int points, double angle, Rgb color)
    {
        var src = Bright(px, threshold, color, excess: true);   // only true highlights sparkle
        var star = new float[px.Length];
        int n = Math.Clamp((int)length, 2, 64);
        // each arm as whole-pixel steps with their falloff, worked out once
        var arms = Enumerable.Range(0, points).Select(p =>
        {
            double a = (angle + p * 360.0 / points) * Math.PI / 180;
            return Enumerable.Range(1, n).Select(k => (X: (int)Math.Round(Math.Cos(a) * length * k / n), Y: (int)Math.Round(Math.Sin(a) * length * k / n),
                                                       Fall: Math.Pow(1 - (double)k / (n + 1), 2))).ToArray();
        }).ToArray();
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                double b = 0, g = 0, r = 0;
                foreach (var arm in arms)
                {
                    // each arm carries the strongest highlight behind it, so wide bright areas don't pile up
                    double ab = 0, ag = 0, ar = 0;
                    foreach (var (ax, ay, fall) in arm)
                    {
                        int sx = x - ax, sy = y - ay, j = (sy * w + sx) * 4;
                        if (sx < 0 || sy < 0 || sx >= w || sy >= h) break;
                        ab = Math.Max(ab, src[j] * fall); ag = Math.Max(ag, src[j + 1] * fall); ar = Math.Max(ar, src[j + 2] * fall);
                    }
                    b += ab; g += ag; r += ar;
                }
                int o = (y * w + x) * 4;
                star[o] = (float)(b * 0.22); star[o + 1] = (float)(g * 0.22); star[o + 2] = (float)(r * 0.22);
            }
        });
        AddLight(px, star, intensity);
    }

    // ---------------- MEditor Particles ----------------

    /// <summary>A stream: each spark first leaves the emitter within the first quarter of its life and is born again
    /// there every lifetime; it flies out along Direction ± Spread/2 (0 = up), falls with gravity and fades out.</summary>
    static void Particles(byte[] px, int w, int h, int count, double ex, double ey, double speed, double direction, double spread,
                          double gravity, double size, double life, Rgb color, double t)
    {
        var light = new float[px.Length];
        for (int i = 0; i < count; i++)
        {
            double lifeI = life * (0.6 + 0.4 * Hash(i, 1, 91)), age = t - life * 0.25 * Hash(i, 2, 91);
            if (age < 0) continue;
            age %= lifeI;
            double a = (direction + (Hash(i, 3, 91) - 0.5) * spread) * Math.PI / 180, v = speed * (0.4 + 0.6 * Hash(i, 4, 91));
            double x = ex + Math.Sin(a) * v * age, y = ey - Math.Cos(a) * v * age + 0.5 * gravity * age * age;
            double fade = 1 - age / lifeI;
            Dot(light, w, h, x, y, size * (0.5 + 0.5 * fade), color, fade);
        }
        AddLight(px, light, 1);
    }

    /// <summary>Flakes at depths 0.3..1: nearer ones bigger, faster and brighter, swaying and blown by the wind; they wrap around.</summary>
    static void Snowfall(byte[] px, int w, int h, int amount, double size, double speed, double wind, Rgb color, double t)
    {
        var light = new float[px.Length];
        for (int i = 0; i < amount; i++)
        {
            double z = 0.3 + 0.7 * Hash(i, 1, 51);
            double x = Hash(i, 2, 51) * w + wind * z * t + Math.Sin(t * (0.8 + Hash(i, 3, 51)) + i) * 6 * z;
            double y = Hash(i, 4, 51) * h + speed * z * t;
            Dot(light, w, h, (x % w + w) % w, (y % h + h) % h, size * z / 2, color, 0.35 + 0.65 * z);
        }
        AddLight(px, light, 1);
    }

    /// <summary>Drifting points joined by lines that fade as they part, up to Max Distance.</summary>
    static void Plexus(byte[] px, int w, int h, int points, double maxDist, double speed, double lineWidth, double dotSize, double brightness, Rgb color, double t)
    {
        var p = new (double X, double Y)[points];
        for (int i = 0; i < points; i++)
        {
            double a = Hash(i, 1, 33) * 2 * Math.PI, v = speed * (0.3 + 0.7 * Hash(i, 2, 33));
            p[i] = (((Hash(i, 3, 33) * w + Math.Cos(a) * v * t) % w + w) % w, ((Hash(i, 4, 33) * h + Math.Sin(a) * v * t) % h + h) % h);
        }
        var light = new float[px.Length];
        for (int i = 0; i < points; i++)
        {
            for (int j = i + 1; j < points; j++)
            {
                double dx = p[j].X - p[i].X, dy = p[j].Y - p[i].Y, d = Math.Sqrt(dx * dx + dy * dy);
                if (d >= maxDist || d < 1e-6) continue;
                double k = (1 - d / maxDist) * 0.6;
                for (double s = 0; s <= d; s += 1) Dot(light, w, h, p[i].X + dx * s / d, p[i].Y + dy * s / d, lineWidth / 2, color, k * 0.5);
            }
            if (dotSize > 0) Dot(light, w, h, p[i].X, p[i].Y, dotSize / 2, color, 1);
        }
        AddLight(px, light, brightness);
    }

    // ---------------- MEditor Glitch ----------------

    /// <summary>On some steps of Speed a jolt: the layer slides, scales, splits its red and blue and flickers.</summary>
    static void Twitch(byte[] px, int w, int h, double amount, double speed, double slide, double split, double flicker, double scale, double t)
    {
        int step = (int)Math.Floor(t * speed);
        if (Hash(step, 1, 61) >= amount) return;
        double ox = (Hash(step, 2, 61) - 0.5) * 2 * slide, k = 1 + (Hash(step, 3, 61) - 0.5) * 2 * scale, sp = Hash(step, 4, 61) * split;
        double cx = (w - 1) / 2.0, cy = (h - 1) / 2.0;
        Warp(px, w, h, (x, y) => (cx + (x - ox - cx) / k, cy + (y - cy) / k));
        if (sp > 0) SplitChannels(px, w, h, (x, y) => (x - sp, y), (x, y) => (x + sp, y));
        double dim = 1 - flicker * Hash(step, 5, 61);
        for (int i = 0; i < px.Length; i++) if ((i & 3) != 3) px[i] = (byte)(px[i] * dim);
    }

    /// <summary>Sorts each run of pixels whose brightness lies between Low and High, along rows or columns.</summary>
    static void PixelSort(byte[] px, int w, int h, double low, double high, bool vertical, bool reverse)
    {
        int lines = vertical ? w : h, n = vertical ? h : w;
        Parallel.For(0, lines, line =>
        {
            int Idx(int q) => vertical ? (q * w + line) * 4 : (line * w + q) * 4;
            double L(int q) { int i = Idx(q); return (0.299 * px[i + 2] + 0.587 * px[i + 1] + 0.114 * px[i]) / 255; }
            int q0 = 0;
            while (q0 < n)
            {
                if (L(q0) < low || L(q0) > high) { q0++; continue; }
                int q1 = q0;
                while (q1 < n && L(q1) >= low && L(q1) <= high) q1++;
                var run = Enumerable.Range(q0, q1 - q0).Select(q => (L: L(q), P: Read(px, Idx(q)))).OrderBy(e => reverse ? -e.L : e.L).ToList();
                for (int k = 0; k < run.Count; k++) Write(px, Idx(q0 + k), run[k].P);
                q0 = q1;
            }
        });
    }

    static void Vhs(byte[] px, int w, int h, double amount, double tracking, double noise, double t, int frame)
    {
        double band = (t * 0.3 % 1) * (h + h * 0.2) - h * 0.1, bandH = h * 0.1 * tracking;
        // wobbling lines, the tracking band torn sideways, red bleeding to the right
        Warp(px, w, h, (x, y) =>
        {
            double shift = amount * (2 * Math.Sin(y * 0.09 + t * 7) + 3 * (Hash((int)y, frame, 71) - 0.5));
            if (Math.Abs(y - band) < bandH / 2) shift += (Hash((int)y / 3, frame, 72) - 0.5) * 40 * tracking;
            return (x - shift, y);
        });
        SplitChannels(px, w, h, (x, y) => (x - 3 * amount, y), (x, y) => (x + amount, y));
        Shade(px, w, h, 1, (x, y, p) =>
        {
            double n = Hash(x, y, frame);
            if (n < noise * 0.02 || Math.Abs(y - band) < bandH / 2 && n < 0.15 * tracking) return Gray(0.9);   // tape speckles
            return p.Map(v => v * (1 - 0.1 * amount) + (n - 0.5) * 0.2 * noise);
        });
    }

    static void Crt(byte[] px, int w, int h, double curvature, double mask, double scanlines, double glow)
    {
        double k = curvature * 0.25, cx = (w - 1) / 2.0, cy = (h - 1) / 2.0;
        Warp(px, w, h, (x, y) =>
        {
            double u = (x - cx) / cx, v = (y - cy) / cy, f = 1 + k * (u * u + v * v);     // barrel: the glass bulges
            u *= f; v *= f;
            return Math.Abs(u) > 1 || Math.Abs(v) > 1 ? null : (cx + u * cx, cy + v * cy);
        });
        Shade(px, w, h, 1, (x, y, p) =>
        {
            double keep = 1 - mask * 0.6;                                                   // RGB phosphor stripes
            var m = (x % 3) switch { 0 => new Rgb(1, keep, keep), 1 => new Rgb(keep, 1, keep), _ => new Rgb(keep, keep, 1) };
            return p * m * (y % 2 == 1 ? 1 - scanlines * 0.5 : 1);
        });
        if (glow > 0) Bloom(px, w, h, 6, glow * 1.5, 0.4, new Rgb(1, 1, 1));
    }

    // ---------------- MEditor Looks ----------------

    static void FilmLook(byte[] px, int w, int h, double amount, double tealOrange, double contrast, double grain, double fade, int frame)
    {
        Rgb teal = new(0.0, 0.45, 0.55), orange = new(1.0, 0.6, 0.3);
        Shade(px, w, h, amount, (x, y, p) =>
        {
            double l = p.Luma;
            p = p.Lerp(teal * (l * 1.6), tealOrange * 0.5 * (1 - Smooth(0, 0.5, l)));        // shadows toward teal
            p = p.Lerp(orange * Math.Min(1.2, l * 1.2), tealOrange * 0.35 * Smooth(0.5, 1, l));  // highlights toward orange
            p = p.Map(v => { double s = v * v * (3 - 2 * v); return v + (s - v) * contrast * 1.5; });   // S-curve
            p = p.Map(v => fade * 0.25 + v * (1 - fade * 0.25));                            // faded blacks
            return p + Gray((Hash(x, y, frame) - 0.5) * grain * 0.25);
        });
    }

    /// <summary>Lens blur: a disc of samples (a golden-angle spiral), bright samples weighing more so they bloom into discs.</summary>
    static void BokehBlur(byte[] px, int w, int h, double radius, double highlights)
    {
        if (radius < 0.5) return;
        const int n = 64;
        var taps = Enumerable.Range(0, n).Select(k => { double r = radius * Math.Sqrt((k + 0.5) / n), a = k * 2.39996; return (X: r * Math.Cos(a), Y: r * Math.Sin(a)); }).ToArray();
        var src = (byte[])px.Clone();
        Parallel.For(0, h, y =>
        {
            for (int x = 0, i = y * w * 4; x < w; x++, i += 4)
            {
                Px sum = default; double wsum = 0;
                foreach (var (dx, dy) in taps)
                {
                    Px s = Sample(src, w, h, x + dx, y + dy);
                    double l = (0.299 * s.R + 0.587 * s.G + 0.114 * s.B) / 255, wt = 1 + highlights * 12 * Math.Pow(Math.Max(0, l - 0.55), 2) * 10;
                    sum += s * wt; wsum += wt;
                }
                Write(px, i, sum * (1 / wsum));
            }
        });
    }

    static void PencilSketch(byte[] px, int w, int h, double strength, double hatching)
    {
        var lum = Lumas(px, w, h);
        Shade(px, w, h, 1, (x, y, p) =>
        {
            double l = p.Luma, ink = Math.Clamp(Sobel(lum, w, h, x, y) * 2.5 * strength, 0, 1);
            if (l < 0.6 && (x + y) % 6 == 0) ink = Math.Max(ink, hatching * 0.6);          // hatching in the shadows
            if (l < 0.3 && ((x - y) % 6 + 6) % 6 == 0) ink = Math.Max(ink, hatching * 0.8); // and cross-hatching in the dark
            return Gray(0.97 * (1 - ink) + 0.15 * ink);
        });
    }

    /// <summary>A bevel inside the edges: the height rises over Depth from the edge, and its slopes catch the light from Angle.</summary>
    static void Bevel(byte[] px, int w, int h, double depth, double angle, double highlight, double shadow)
    {
        var inside = Distance(px, w, h, toOutside: true);
        double a = angle * Math.PI / 180, lx = Math.Cos(a), ly = -Math.Sin(a);
        double H(int x, int y)
        {
            x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1);
            double edge = Math.Min(Math.Min(x + 1, y + 1), Math.Min(w - x, h - y));      // the layer's own border is an edge too
            return Math.Min(depth, Math.Min(edge, inside[y * w + x]));
        }
        Shade(px, w, h, 1, (x, y, p) =>
        {
            double gx = (H(x + 1, y) - H(x - 1, y)) / 2, gy = (H(x, y + 1) - H(x, y - 1)) / 2;
            double facing = -(gx * lx + gy * ly);                                             // the slope faces away from its rise
            return facing > 0 ? p.Lerp(new Rgb(1, 1, 1), Math.Min(1, facing) * highlight) : p.Lerp(default, Math.Min(1, -facing) * shadow);
        });
    }

    /// <summary>The shape's shadow stamped along the angle for Length, fading, behind the layer.</summary>
    static void LongShadow(byte[] px, int w, int h, double angle, double length, double opacity, double fade, Rgb color)
    {
        int n = (int)Math.Round(length);
        if (n < 1 || opacity <= 0) return;
        double a = angle * Math.PI / 180, dx = Math.Cos(a), dy = Math.Sin(a);
        var alpha = new float[w * h];
        for (int i = 0; i < alpha.Length; i++) alpha[i] = px[i * 4 + 3] / 255f;
        Parallel.For(0, h, y =>
        {
            for (int x = 0, i = y * w * 4; x < w; x++, i += 4)
            {
                double best = 0;
                for (int k = 1; k <= n; k++)
                {
                    double sx = x - dx * k, sy = y - dy * k;
                    if (sx < -0.5 || sy < -0.5 || sx > w - 0.5 || sy > h - 0.5) break;
                    best = Math.Max(best, At(alpha, w, h, sx, sy) * (1 - fade * k / n));
                }
                if (best <= 0) continue;
                Px p = Read(px, i);
                double sa = best * opacity * 255;
                Write(px, i, p + new Px(color.B * sa, color.G * sa, color.R * sa, sa) * (1 - p.A / 255));   // behind the layer
            }
        });
    }

    // ---------------- MEditor Warp ----------------

    static void ShakePro(byte[] px, int w, int h, double amount, double rotation, double zoom, double speed, double t)
    {
        double u = t * speed;
        double ox = (Fbm(u, 0.3, 1, 3) - 0.5) * 2 * amount, oy = (Fbm(u, 7.1, 2, 3) - 0.5) * 2 * amount;
        double rot = (Fbm(u, 3.7, 3, 3) - 0.5) * 2 * rotation * Math.PI / 180, k = 1 + (Fbm(u, 5.9, 4, 3) - 0.5) * 2 * zoom;
        double cx = (w - 1) / 2.0, cy = (h - 1) / 2.0, c = Math.Cos(-rot), s = Math.Sin(-rot);
        Warp(px, w, h, (x, y) =>
        {
            double dx = (x - ox - cx) / k, dy = (y - oy - cy) / k;
            return (cx + dx * c - dy * s, cy + dx * s + dy * c);
        });
    }

    static void LiquidGlass(byte[] px, int w, int h, double amount, double scale, double speed, double shine, double t)
    {
        double z = t * speed;
        double F(double x, double y) => Fbm(x / scale, y / scale, z, 3);
        Warp(px, w, h, (x, y) =>
        {
            double gx = F(x + 2, y) - F(x - 2, y), gy = F(x, y + 2) - F(x, y - 2);           // refraction follows the surface's slope
            return (x + gx * amount * scale / 8, y + gy * amount * scale / 8);
        });
        if (shine > 0)
            Shade(px, w, h, 1, (x, y, p) => p.Screen(Gray(shine * 0.8 * Smooth(0.62, 0.8, F(x - 3, y - 3)))));
    }
}
