namespace LuckyCharm;

// The pointer only touches the rope's opaque pixels (and a small region around the medallion, so it stays easy to grab). Pure math.
public static class Touch
{
    public static (double minX, double minY, double maxX, double maxY) Bounds((double x, double y)[] rope, (double x, double y) center, double size)
    {
        // The box is asymmetric: 0.95·size around the center plus a margin of 20 on the left and
        // top, 24 on the right and 30 at the bottom.
        double minX = center.x - size * 0.95 - 20, minY = center.y - size * 0.95 - 20, maxX = center.x + size * 0.95 + 24, maxY = center.y + size * 0.95 + 30;
        foreach ((double x, double y) in rope)
        {
            // Each rope point widens the box by 8 on every side, the same 8px the cord hit test
            // allows.
            minX = Math.Min(minX, x - 8);
            minY = Math.Min(minY, y - 8);
            maxX = Math.Max(maxX, x + 8);
            maxY = Math.Max(maxY, y + 8);
        }

        return (minX, minY, maxX, maxY);
    }

    // Dilate a frame's alpha by `grow` pixels (Chebyshev box, exact and separable) so pointer events anywhere near the drawn rope still reach it.
    public static void Mask(byte[] frame, int stride, int w, int h, int grow, byte[] scratch, byte[] mask)
    {
        for (int y = 0; y < h; y++)
        {
            int row = y * stride;
            // Starting more than grow away means pixels before the first opaque one stay clear
            // instead of counting as near.
            int last = -grow - 1;
            for (int x = 0; x < w; x++)
            {
                if (frame[row + x * 4 + 3] >= 128)
                {
                    last = x;
                }

                // Forward pass marks pixels within grow after an opaque pixel; the backward pass
                // adds those within grow before one.
                scratch[y * w + x] = (byte)(x - last <= grow ? 1 : 0);
            }

            // Half of MaxValue keeps last - x from overflowing while still being far beyond any
            // grow.
            last = int.MaxValue / 2;
            for (int x = w - 1; x >= 0; x--)
            {
                if (frame[row + x * 4 + 3] >= 128)
                {
                    last = x;
                }

                if (last - x <= grow)
                {
                    scratch[y * w + x] = 1;
                }
            }
        }

        // Second pass spreads the row result vertically; the two one-dimensional passes together
        // give a square of side 2·grow+1.
        for (int x = 0; x < w; x++)
        {
            int last = -grow - 1;
            for (int y = 0; y < h; y++)
            {
                if (scratch[y * w + x] == 1)
                {
                    last = y;
                }

                // Only the alpha byte of each mask pixel is written, as 0 or 1; the other channels
                // are left untouched.
                mask[y * stride + x * 4 + 3] = (byte)(y - last <= grow ? 1 : 0);
            }

            last = int.MaxValue / 2;
            for (int y = h - 1; y >= 0; y--)
            {
                if (scratch[y * w + x] == 1)
                {
                    last = y;
                }

                if (last - y <= grow)
                {
                    mask[y * stride + x * 4 + 3] = 1;
                }
            }
        }
    }

    // A point counts as on the cord when it is not within 0.3·size of the medallion and lies within 8px of the rope polyline. The segment test uses squared distances: hit-testing runs on every pointer event on the UI thread.
    public static bool OnCord((double x, double y)[] rope, (double x, double y) center, double size, (double x, double y) p)
    {
        if (Math.Sqrt(Math.Pow(p.x - center.x, 2) + Math.Pow(p.y - center.y, 2)) < size * 0.3)
        {
            return false;
        }

        for (int k = 0; k < rope.Length - 1; k++)
        {
            (double ax, double ay) = rope[k];
            (double bx, double by) = rope[k + 1];
            double dx = bx - ax, dy = by - ay;
            double l2 = dx * dx + dy * dy;
            // A degenerate segment (two equal points) is treated as its start point to avoid
            // dividing by zero.
            double t = l2 < 1e-9 ? 0 : Math.Clamp(((p.x - ax) * dx + (p.y - ay) * dy) / l2, 0, 1);
            // 64 is 8 squared, so this is the 8px radius without a square root.
            if (Math.Pow(p.x - ax - t * dx, 2) + Math.Pow(p.y - ay - t * dy, 2) < 64)
            {
                return true;
            }
        }

        return false;
    }
}
