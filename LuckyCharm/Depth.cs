/*
 * Builds a layered, pseudo-3D version of an image with transparency. Layers scales the image so
 * its longer side is 384 pixels and gives each opaque pixel a height with HeightField. It then
 * keeps Levels copies, each holding only the pixels higher than its cut. Solid, Flat, HookX and
 * Shadow all start from those layers, so Layers runs once per image and its result is shared.
 * Every built bitmap is frozen and cached per image instance, while the dictionary of turned bakes
 * is emptied once it reaches 64 entries.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LuckyCharm
{
    /// The body, extruded: the image sliced into depth layers by each pixel's distance from the rim of
    /// its silhouette, and the turned, flat and shadow renderings built from those layers.
    public static class Depth
    {
        public const int Levels = 12;
        public const double HalfDepth = 0.06;
        /// <summary>
        /// Turns splits a full turn into 180 steps of 2 degrees, so nearby yaws share one baked
        /// bitmap.
        /// </summary>
        const int Side = 384, Turns = 180;
        public const int ShadowPad = 40;
        const double Rounding = 0.1;
        static readonly ConditionalWeakTable<BitmapSource, BitmapSource[]> cache = new();

        /// The height of every opaque pixel: its chamfer distance (3-4) to the rim over a forward and a
        /// backward sweep, mapped through a rounded profile to 0..1.
        public static float[] HeightField(byte[] alpha, int w, int h)
        {
            var d = new float[w * h];
            float At(int x, int y) => x < 0 || y < 0 || x >= w || y >= h ? 0 : d[y * w + x];
            // Pixels above alpha 60 start at a huge distance and all others at zero. The
            // transparent pixels and everything outside the image therefore act as the rim.
            for (int i = 0; i < d.Length; i++) d[i] = alpha[i] > 60 ? 1e9f : 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (d[i] <= 0) continue;
                    // In the forward sweep, each pixel takes the least of itself and its
                    // already-visited left, upper, upper-left and upper-right neighbours, plus 3
                    // for a straight step or 4 for a diagonal one. The backward sweep does the
                    // mirrored set, so distances arrive from every side.
                    d[i] = Math.Min(Math.Min(d[i], Math.Min(At(x - 1, y) + 3, At(x, y - 1) + 3)),
                                    Math.Min(At(x - 1, y - 1) + 4, At(x + 1, y - 1) + 4));
                }
            for (int y = h - 1; y >= 0; y--)
                for (int x = w - 1; x >= 0; x--)
                {
                    int i = y * w + x;
                    if (d[i] <= 0) continue;
                    d[i] = Math.Min(Math.Min(d[i], Math.Min(At(x + 1, y) + 3, At(x, y + 1) + 3)),
                                    Math.Min(At(x + 1, y + 1) + 4, At(x - 1, y + 1) + 4));
                }
            // across is 0.3 times the longer side in chamfer units, about a tenth of that side in
            // pixels, since a straight step costs 3. For 384 pixels it is 115.2, about 38 pixels
            // in. u(2-u) then rounds the profile: u = 0.5 gives 0.75, and deeper pixels stay at 1.
            float across = (float)(Math.Max(w, h) * Rounding * 3);
            for (int i = 0; i < d.Length; i++)
                if (d[i] > 0) { float u = Math.Min(d[i] / across, 1); d[i] = u * (2 - u); }
            return d;
        }

        /// [0] is the back, [Levels-1] the front. Cached per source image.
        public static BitmapSource[] Layers(BitmapSource image)
        {
            if (cache.TryGetValue(image, out var done)) return done;
            double scale = Side / (double)Math.Max(image.PixelWidth, image.PixelHeight);
            var f = new FormatConvertedBitmap(new TransformedBitmap(image, new ScaleTransform(scale, scale)),
                                              PixelFormats.Pbgra32, null, 0);
            int w = f.PixelWidth, h = f.PixelHeight;
            var px = new byte[w * h * 4];
            f.CopyPixels(px, w * 4, 0);
            var alpha = new byte[w * h];
            for (int i = 0; i < alpha.Length; i++) alpha[i] = px[i * 4 + 3];
            var height = HeightField(alpha, w, h);

            var layers = new BitmapSource[Levels];
            for (int k = 0; k < Levels; k++)
            {
                // Layer k keeps the pixels whose height exceeds k/12. Layer 0 therefore holds
                // every pixel that passed the alpha test, and the higher layers shrink toward the
                // thickest parts.
                float cut = k / (float)Levels;
                // Lower layers are darkened: k = 0 keeps about 0.817 of its colour, k = 10 about
                // 0.983, and the front layer keeps all of it. Alpha is copied unchanged, so the
                // premultiplied colours stay valid because they only shrink.
                float lit = k == Levels - 1 ? 1 : 0.8f + 0.2f * (k + 1) / Levels;
                var ly = new byte[px.Length];
                for (int i = 0; i < alpha.Length; i++)
                    if (height[i] > cut)
                    {
                        ly[i * 4]     = (byte)(px[i * 4] * lit);
                        ly[i * 4 + 1] = (byte)(px[i * 4 + 1] * lit);
                        ly[i * 4 + 2] = (byte)(px[i * 4 + 2] * lit);
                        ly[i * 4 + 3] = px[i * 4 + 3];
                    }
                var layer = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, ly, w * 4);
                layer.Freeze();
                layers[k] = layer;
            }
            cache.AddOrUpdate(image, layers);
            return layers;
        }

        /// Baked turns, keyed by image, whole turn and hook position.
        static readonly System.Collections.Generic.Dictionary<(BitmapSource, int, int), (BitmapSource Image, double Offset)> solids
            = new();

        /// The body turned toward yaw (radians about the vertical) as one bitmap, plus the x offset at which
        /// it must be drawn so the hook stays put. Each layer is squeezed by cos(yaw) around the hook and
        /// slid by its depth times sin(yaw), drawn back to front.
        public static (BitmapSource Image, double Offset) Solid(BitmapSource image, double yaw, double hookX)
        {
            // A yaw of pi/2 gives turn 45. For a negative yaw the modulo leaves a negative step,
            // which the next line wraps into 0..179.
            int turn = (int)Math.Round(yaw / (2 * Math.PI) * Turns) % Turns;
            if (turn < 0) turn += Turns;
            var key = (image, turn, (int)Math.Round(hookX * 1000));
            if (solids.TryGetValue(key, out var done)) return done;

            var layers = Layers(image);
            int w = layers[0].PixelWidth, h = layers[0].PixelHeight;
            double theta = turn * 2 * Math.PI / Turns;
            double squeeze = Math.Cos(theta), slip = Math.Sin(theta);
            // pitch is the layer spacing in pixels: with a 384-pixel longer side it is 0.06*384/12
            // = 1.92.
            double pitch = HalfDepth * Math.Max(w, h) / Levels;
            // extra copies per layer keep neighbouring copies at most half a pixel apart after
            // sliding. At slip 1 that is ceil(1.92/0.5) = 4, and at yaw 0 it is 1.
            int extra    = Math.Max(1, (int)Math.Ceiling(pitch * Math.Abs(slip) / 0.5));
            double lean  = Levels * pitch * Math.Abs(slip) + 2;
            double pivot = hookX * w;
            // left is where the squeezed image's left edge falls relative to the hook, widened by
            // lean for the sliding. At yaw 0, left is -pivot - 2 and fit is w + 4.
            double left  = Math.Min(-squeeze * pivot, squeeze * (w - pivot)) - lean;
            int fit      = Math.Max(1, (int)Math.Ceiling(Math.Abs(squeeze) * w + 2 * lean));
            var order = new System.Collections.Generic.List<(int Layer, double Rise)>();
            for (int k = 0; k < Levels; k++)
                for (int s = 1; s <= extra; s++)
                {
                    // Each layer is drawn at mirrored rises on both sides of the midplane, from
                    // pitch/extra up to Levels*pitch, which makes a symmetric slab.
                    double rise = (k + s / (double)extra) * pitch;
                    order.Add((k, rise)); order.Add((k, -rise));
                }
            // The painter's order goes by rise times squeeze. Past 90 degrees squeeze turns
            // negative and the order flips, so the opposite face ends on top.
            order.Sort((p, q) => (p.Rise * squeeze).CompareTo(q.Rise * squeeze));
            var vis = new DrawingVisual();
            using (var dc = vis.RenderOpen())
                foreach (var (k, rise) in order)
                {
                    // The matrix maps x to squeeze*x - left - squeeze*pivot + rise*slip, so the
                    // hook column lands at -left plus the slide. Drawing the bake at the returned
                    // left keeps the hook in place.
                    dc.PushTransform(new MatrixTransform(squeeze, 0, 0, 1, -left - squeeze * pivot + rise * slip, 0));
                    dc.DrawImage(layers[k], new Rect(0, 0, w, h));
                    dc.Pop();
                }
            var bake = new RenderTargetBitmap(fit, h, 96, 96, PixelFormats.Pbgra32);
            bake.Render(vis);
            bake.Freeze();
            if (solids.Count >= 64) solids.Clear();
            return solids[key] = (bake, left);
        }

        static readonly ConditionalWeakTable<BitmapSource, BitmapSource> flats = new();
        static readonly ConditionalWeakTable<BitmapSource, StrongBox<double>> hooks = new();

        /// All layers drawn into one flat bitmap, front to back and then back to front. Built once per
        /// image.
        public static BitmapSource Flat(BitmapSource image)
        {
            if (flats.TryGetValue(image, out var done)) return done;
            var layers = Layers(image);
            int w = layers[0].PixelWidth, h = layers[0].PixelHeight;
            var vis = new DrawingVisual();
            using (var dc = vis.RenderOpen())
            {
                // The back-to-front pass comes second, so the front layer ends on top.
                for (int k = Levels - 1; k >= 0; k--) dc.DrawImage(layers[k], new Rect(0, 0, w, h));
                for (int k = 0; k < Levels; k++)      dc.DrawImage(layers[k], new Rect(0, 0, w, h));
            }
            var bake = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bake.Render(vis);
            bake.Freeze();
            flats.AddOrUpdate(image, bake);
            return bake;
        }

        /// Where the hook sits, as a fraction of the width: the alpha-weighted middle of the topmost rows
        /// of the silhouette. Cached per image.
        public static double HookX(BitmapSource image)
        {
            if (hooks.TryGetValue(image, out var done)) return done.Value;
            var f = Layers(image)[0];
            int w = f.PixelWidth, h = f.PixelHeight;
            var px = new byte[w * h * 4];
            f.CopyPixels(px, w * 4, 0);
            var alpha = new byte[w * h];
            for (int i = 0; i < alpha.Length; i++) alpha[i] = px[i * 4 + 3];
            double hook = HookX(alpha, w, h);
            hooks.AddOrUpdate(image, new StrongBox<double>(hook));
            return hook;
        }

        public static double HookX(byte[] alpha, int w, int h)
        {
            // A row counts when any pixel has alpha above 40.
            int top = h, bottom = -1;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                    if (alpha[y * w + x] > 40) { top = Math.Min(top, y); bottom = y; break; }
            }
            if (bottom < 0) return 0.5;
            double sum = 0, weight = 0;
            // The band covers the top 6% of the silhouette's rows, at least one; a silhouette 300
            // rows tall gives 18. Each counted pixel's centre x is weighted by its alpha.
            for (int y = top; y < top + Math.Max(1, (int)Math.Round((bottom + 1 - top) * 0.06)); y++)
                for (int x = 0; x < w; x++)
                    if (alpha[y * w + x] > 40) { sum += (x + 0.5) * alpha[y * w + x]; weight += alpha[y * w + x]; }
            // When no row passes the threshold, the result is the middle, 0.5.
            return weight > 0 ? sum / weight / w : 0.5;
        }

        static readonly ConditionalWeakTable<BitmapSource, BitmapSource> shadows = new();

        /// The shadow under the body: the back layer's alpha (every opaque pixel), padded by ShadowPad on every side, box-blurred
        /// three times over and drawn at 30% strength. Built once per image.
        public static BitmapSource Shadow(BitmapSource image)
        {
            if (shadows.TryGetValue(image, out var done)) return done;
            var layers = Layers(image);
            var flat = layers[0];
            int w = flat.PixelWidth, h = flat.PixelHeight, pad = ShadowPad;
            int w2 = w + 2 * pad, h2 = h + 2 * pad;
            var src = new byte[w * h * 4];
            flat.CopyPixels(src, w * 4, 0);
            var a = new float[w2 * h2];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    a[(y + pad) * w2 + x + pad] = src[(y * w + x) * 4 + 3] / 255f;
            var to = new float[w2 * h2];
            for (int pass = 0; pass < 3; pass++)
            {
                for (int y = 0; y < h2; y++)
                {
                    float run = 0;
                    // This is a box blur over x-12..x+12, 25 samples, kept as a running sum. The
                    // sum starts with samples 0..12 for x = 0 and slides by dropping one sample
                    // and adding one. Samples past either edge count as zero.
                    for (int x = 0; x <= Levels && x < w2; x++) run += a[y * w2 + x];
                    for (int x = 0; x < w2; x++)
                    {
                        to[y * w2 + x] = run / 25f;
                        if (x - Levels >= 0)       run -= a[y * w2 + x - Levels];
                        if (x + Levels + 1 < w2)   run += a[y * w2 + x + Levels + 1];
                    }
                }
                // The vertical pass reads the horizontal result and writes back into a, so each
                // pass blurs both ways. Three passes spread the shadow up to 36 pixels, which
                // stays inside the 40-pixel pad.
                for (int x = 0; x < w2; x++)
                {
                    float run = 0;
                    for (int y = 0; y <= Levels && y < h2; y++) run += to[y * w2 + x];
                    for (int y = 0; y < h2; y++)
                    {
                        a[y * w2 + x] = run / 25f;
                        if (y - Levels >= 0)       run -= to[(y - Levels) * w2 + x];
                        if (y + Levels + 1 < h2)   run += to[(y + Levels + 1) * w2 + x];
                    }
                }
            }
            var bgra = new byte[w2 * h2 * 4];
            // Only alpha is written, so the shadow is black. With coverage at most 1, its alpha
            // reaches at most 76.
            for (int i = 0; i < a.Length; i++) bgra[i * 4 + 3] = (byte)Math.Min(255f, a[i] * 0.3f * 255);
            var bitmap = BitmapSource.Create(w2, h2, 96, 96, PixelFormats.Pbgra32, null, bgra, w2 * 4);
            bitmap.Freeze();
            shadows.AddOrUpdate(image, bitmap);
            return bitmap;
        }
    }
}
