/*
 * Draws soft glowing dots, round-capped lines and solid brushes from 0xRRGGBB colors, the same
 * packed format the catalog's color readers return. Draw quantizes alpha and pulls frozen radial
 * brushes from a cache shared across calls. Mix, Noise and the random helpers supply color blends,
 * repeatable jitter and per-spawn variation. Now gives seconds for animation timing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace LuckyCharm;

static class Puff
{
    private static readonly Dictionary<(uint, int), Brush> brushes = [];

    /// <summary>
    /// Builds a brush on first use of a color and fade pair and reuses it afterwards. The center is
    /// the full color, alpha 110 at 0.45 of the radius, and fully transparent at the edge.
    /// </summary>
    private static Brush Of(uint c, int fade)
    {
        if (brushes.TryGetValue((c, fade), out var b)) return b;
        var color = Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c);
        var r = new RadialGradientBrush { Opacity = fade / 64.0 };
        r.GradientStops.Add(new GradientStop(color, 0));
        r.GradientStops.Add(new GradientStop(Color.FromArgb(110, color.R, color.G, color.B), 0.45));
        r.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1));
        r.Freeze();
        brushes[(c, fade)] = r;
        return r;
    }

    /// A soft round pixel. One cached brush per color and quantized fade,
    /// so a relayout storm allocates nothing.
    public static void Draw(DrawingContext dc, double x, double y, double r, uint c, double alpha)
    {
        // Alpha 0.5 gives fade 32, so opacity is 0.5. Alpha at or above 1 gives 64, which caps the
        // cache at 64 fades per color.
        int fade = (int)Math.Round(Math.Min(1, alpha) * 64);
        // An alpha below about 0.008 rounds to fade 0 and draws nothing.
        if (fade <= 0 || r <= 0) return;
        dc.DrawEllipse(Of(c, fade), null, new Point(x, y), r, r);
    }

    /// A frozen solid brush with the alpha clamped to [0, 1].
    public static SolidColorBrush Solid(uint c, double alpha)
    {
        // Solid is not cached, so each call builds a new brush.
        var b = new SolidColorBrush(Color.FromArgb(
            (byte)(Math.Clamp(alpha, 0, 1) * 255),
            (byte)(c >> 16), (byte)(c >> 8), (byte)c));
        b.Freeze();
        return b;
    }

    /// A round-capped segment.
    public static void Line(DrawingContext dc, uint c, double alpha, double width,
        double x1, double y1, double x2, double y2)
    {
        dc.DrawLine(new Pen(Solid(c, alpha), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            new Point(x1, y1), new Point(x2, y2));
    }

    public static uint Mix(uint a, uint b, double k)
    {
        uint Ch(int s)
        {
            // Mix(0x000000, 0xFFFFFF, 0.5) gives round(127.5) = 128 per channel, which is
            // 0x808080.
            return (uint)Math.Round((a >> s & 0xFF) + ((double)(b >> s & 0xFF) - (a >> s & 0xFF)) * k);
        }
        return Ch(16) << 16 | Ch(8) << 8 | Ch(0);
    }

    /// A deterministic hash noise in [0, 1) for an index and a channel.
    public static double Noise(long i, int k)
    {
        double s = Math.Sin(i * 12.9898 + k * 78.233) * 43758.5453;
        // Keeping only the fractional part of the scaled sine puts the value in [0, 1). The same i
        // and k always give the same value.
        return s - Math.Floor(s);
    }

    private static readonly Random random = new();
    public static double R(double a, double b) => a + random.NextDouble() * (b - a);
    public static double R() => random.NextDouble();
    public static uint Pick(uint[] cs) => cs[random.Next(cs.Length)];

    /// Monotonic render-tick time, immune to wall-clock changes.
    public static double Now => Environment.TickCount64 / 1000.0;
}
