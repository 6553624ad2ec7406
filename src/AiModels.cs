/*
 * Produces per-pixel subject masks by running a downloaded ONNX salient-object model on BGRA
 * frames, and handles fetching that model on demand. DownloadAsync streams the model to a
 * temporary file, reports progress and moves it into place, so Mask can start working once
 * Installed is true. Mask shrinks the frame to 320x320, runs inference under a shared lock,
 * rescales the output to 0..1 and resizes it back to the frame size. Results are cached under a
 * sampled pixel hash, so repeated calls with the same frame skip inference.
 */
using System.IO;
using System.Net.Http;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace MotionStudio;

/// <summary>Optional deep-learning subject masks. ONNX Runtime executes a small
/// salient-object model downloaded once into the application's Models folder.
/// The mask is cached while its inputs are unchanged so editing does not re-infer
/// every frame.</summary>
public static class AiModels
{
    public const string U2NetUrl = "https://github.com/danielgatis/rembg/releases/download/v0.0.0/u2netp.onnx";
    public static string ModelPath => Path.Combine(ProjectFiles.AppDir, "Models", "u2netp.onnx");
    /// <summary>
    /// A file of 1,000,000 bytes or less counts as not installed, so an empty or truncated model is
    /// treated as absent.
    /// </summary>
    public static bool Installed => File.Exists(ModelPath) && new FileInfo(ModelPath).Length > 1_000_000;
    public static bool Downloading { get; private set; }
    private static readonly object gate = new();
    /// <summary>
    /// Insertion order of cached keys; the cache keeps roughly the 24 most recent masks, and the
    /// oldest is evicted first.
    /// </summary>
    private static readonly Dictionary<long, float[]> cache = new();
    private static readonly Queue<long> order = new();
    /// <summary>
    /// Created lazily on the first Mask call, then reused, and only used inside the gate lock.
    /// </summary>
    private static InferenceSession session;
    private const int S = 320;

    public static async Task<bool> DownloadAsync(IProgress<double> progress)
    {
        if (Installed) return true;
        Downloading = true;
        // Bytes go to a .part file first, so an interrupted download never leaves a file at
        // ModelPath.
        string part = ModelPath + ".part";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ModelPath)!);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            using var resp = await http.GetAsync(U2NetUrl, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length header, this fixed size is the progress denominator, so
            // reported progress may not end exactly at 1.
            long total = resp.Content.Headers.ContentLength ?? 4_574_861L;
            await using (var input = await resp.Content.ReadAsStreamAsync())
            await using (var output = File.Create(part))
            {
                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = await input.ReadAsync(buf)) > 0)
                {
                    await output.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    progress?.Report((double)done / total);
                }
            }
            // Overwrites any existing file, and the result still goes through the size check in
            // Installed.
            File.Move(part, ModelPath, true);
            return Installed;
        }
        catch
        {
            // Any failure, including timeout or an HTTP error status, discards the partial file
            // and reports false.
            try { File.Delete(part); } catch { }
            return false;
        }
        finally { Downloading = false; }
    }

    /// <summary>Subject mask (0..1, w*h) from BGRA pixels, or null while not installed
    /// or on any inference failure.</summary>
    public static float[] Mask(byte[] px, int w, int h)
    {
        if (!Installed) return null;
        long key = Fingerprint(px, w, h);
        // A cache hit returns the same array instance that was stored.
        lock (gate) if (cache.TryGetValue(key, out var hit)) return hit;
        try
        {
            lock (gate)
            {
                session ??= new InferenceSession(ModelPath);
            }
            // Sample the image down to SxS and scale by the brightest sampled channel
            // before ImageNet normalisation.
            var t = new DenseTensor<float>(new[] { 1, 3, S, S });
            // Starting above zero avoids dividing by zero on an all-black frame.
            float brightest = 1e-6f;
            var sampled = new float[3, S, S];
            for (int y = 0; y < S; y++)
            {
                // Nearest-pixel sampling at cell centres: for w=1920, column x=0 reads pixel
                // (0.5*1920/320)=3.
                int syPix = Math.Min(h - 1, (int)((y + 0.5) * h / S));
                for (int x = 0; x < S; x++)
                {
                    int sxPix = Math.Min(w - 1, (int)((x + 0.5) * w / S));
                    int i = (syPix * w + sxPix) * 4;
                    // BGRA bytes are reordered into RGB channel planes.
                    sampled[0, y, x] = px[i + 2];
                    sampled[1, y, x] = px[i + 1];
                    sampled[2, y, x] = px[i];
                    brightest = Math.Max(brightest, Math.Max(px[i + 2], Math.Max(px[i + 1], px[i])));
                }
            }
            float[] mean = { 0.485f, 0.456f, 0.406f }, std = { 0.229f, 0.224f, 0.225f };
            for (int c = 0; c < 3; c++)
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                        t[0, c, y, x] = (sampled[c, y, x] / brightest - mean[c]) / std[c];
            string input = session.InputMetadata.Keys.First();
            var small = new float[S * S];
            // Inference and output reading hold the lock, so concurrent callers share the session
            // one at a time.
            lock (gate)
            {
                using var res = session.Run(new[] { NamedOnnxValue.CreateFromTensor(input, t) });
                var o = res.First().AsTensor<float>();
                float mn = float.MaxValue, mx = float.MinValue;
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        float v = o[0, 0, y, x];
                        small[y * S + x] = v;
                        mn = Math.Min(mn, v); mx = Math.Max(mx, v);
                    }
                // Min-max stretch to 0..1; a flat output gets a tiny divisor, which maps every
                // value to 0.
                float div = Math.Max(1e-6f, mx - mn);
                for (int i = 0; i < small.Length; i++) small[i] = (small[i] - mn) / div;
            }
            var mask = new float[w * h];
            Parallel.For(0, h, y =>
            {
                // Bilinear upsampling with centre alignment: for w=1920, x=10 gives
                // sx=10.5/6-0.5=1.25, blending columns 1 and 2 with weight 0.25.
                double sy = Math.Clamp((y + 0.5) * S / (double)h - 0.5, 0, S - 1);
                int y0 = (int)sy; int y1 = Math.Min(S - 1, y0 + 1); double fy = sy - y0;
                for (int x = 0; x < w; x++)
                {
                    double sx = Math.Clamp((x + 0.5) * S / (double)w - 0.5, 0, S - 1);
                    int x0 = (int)sx; int x1 = Math.Min(S - 1, x0 + 1); double fx = sx - x0;
                    double a = small[y0 * S + x0] + (small[y0 * S + x1] - small[y0 * S + x0]) * fx;
                    double b = small[y1 * S + x0] + (small[y1 * S + x1] - small[y1 * S + x0]) * fx;
                    mask[y * w + x] = (float)(a + (b - a) * fy);
                }
            });
            lock (gate)
            {
                cache[key] = mask; order.Enqueue(key);
                while (order.Count > 24) cache.Remove(order.Dequeue());
            }
            return mask;
        }
        catch { return null; }
    }

    /// <summary>
    /// Hashes the dimensions and the B, G and R bytes of about 4096 evenly spaced pixels, so
    /// changes between samples may not alter the key.
    /// </summary>
    private static long Fingerprint(byte[] px, int w, int h)
    {
        long f = 1469598103934665603L ^ ((long)w << 32 ^ h);
        // The stride is rounded down to a multiple of 4 so every sample starts on a pixel:
        // 1920x1080 gives 8294400/4096=2025, which becomes 2024.
        int step = Math.Max(4, px.Length / 4096) & ~3;
        for (int i = 0; i < px.Length; i += step)
            f = (f ^ px[i] ^ (px[i + 1] << 8) ^ (px[i + 2] << 16)) * 1099511628211L;
        return f;
    }
}
