using System;
using System.Drawing;

namespace CallistoScript.Objects
{
    /// <summary>
    /// Image filters that Avatar applies. GrayScale, Sphere and TimeWarp change the bitmap in
    /// place; Blur returns a new one. A bitmap with an indexed pixel format cannot be written and
    /// throws.
    /// </summary>
    static class AvatarEffects
    {
        public static void GrayScale(Bitmap b)
        {
            for (int y = 0; y < b.Height; y++)
                for (int x = 0; x < b.Width; x++)
                {
                    Color c = b.GetPixel(x, y);
                    int g = (int)(c.R * 0.299 + c.G * 0.587 + c.B * 0.114);
                    b.SetPixel(x, y, Color.FromArgb(c.A, g, g, g));
                }
        }

        /// <summary>
        /// Magnifies the centre as if the picture lay on a ball: a pixel at distance r from the
        /// centre shows the one at r * r / rmax.
        /// </summary>
        public static void Sphere(Bitmap b, bool smoothing)
        {
            Displace(b, smoothing, (r, rmax) => r * r / rmax);
        }

        /// <summary>
        /// Pulls the picture towards the centre: a pixel at distance r shows the one at
        /// sqrt(r) * factor.
        /// </summary>
        public static void TimeWarp(Bitmap b, byte factor, bool smoothing)
        {
            Displace(b, smoothing, (r, rmax) => Math.Sqrt(r) * factor);
        }

        /// <summary>
        /// Each pixel inside rect becomes the mean of the square of side 2 * size + 1 around it;
        /// pixels outside rect are copied.
        /// </summary>
        public static Bitmap Blur(Bitmap b, Rectangle rect, int size)
        {
            Bitmap result = new Bitmap(b);

            for (int y = Math.Max(rect.Top, 0); y < Math.Min(rect.Bottom, b.Height); y++)
                for (int x = Math.Max(rect.Left, 0); x < Math.Min(rect.Right, b.Width); x++)
                {
                    int a = 0, r = 0, g = 0, bl = 0, n = 0;

                    for (int yy = Math.Max(y - size, 0); yy <= Math.Min(y + size, b.Height - 1); yy++)
                        for (int xx = Math.Max(x - size, 0); xx <= Math.Min(x + size, b.Width - 1); xx++)
                        {
                            Color c = b.GetPixel(xx, yy);
                            a += c.A; r += c.R; g += c.G; bl += c.B; n++;
                        }

                    result.SetPixel(x, y, Color.FromArgb(a / n, r / n, g / n, bl / n));
                }

            return result;
        }

        /// <summary>
        /// Moves every pixel along the line from the centre: the pixel at distance r shows the
        /// source pixel at radius(r, rmax) in the same direction. With smoothing the source is
        /// sampled between its four neighbours, otherwise the nearest pixel is taken.
        /// </summary>
        private static void Displace(Bitmap b, bool smoothing, Func<double, double, double> radius)
        {
            Bitmap src = new Bitmap(b);
            FloatPoint centre = new FloatPoint { X = (b.Width - 1) / 2.0, Y = (b.Height - 1) / 2.0 };
            double rmax = Math.Sqrt(centre.X * centre.X + centre.Y * centre.Y);

            for (int y = 0; y < b.Height; y++)
                for (int x = 0; x < b.Width; x++)
                {
                    double dx = x - centre.X, dy = y - centre.Y;
                    double r = Math.Sqrt(dx * dx + dy * dy);
                    double scale = r == 0 ? 0 : radius(r, rmax) / r;
                    FloatPoint p = new FloatPoint { X = centre.X + dx * scale, Y = centre.Y + dy * scale };

                    b.SetPixel(x, y, smoothing ? Sample(src, p) : Pixel(src, (int)Math.Round(p.X), (int)Math.Round(p.Y)));
                }

            src.Dispose();
        }

        private static Color Pixel(Bitmap b, int x, int y)
        {
            return b.GetPixel(Math.Min(Math.Max(x, 0), b.Width - 1), Math.Min(Math.Max(y, 0), b.Height - 1));
        }

        private static Color Sample(Bitmap b, FloatPoint p)
        {
            int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
            double fx = p.X - x, fy = p.Y - y;
            Color c00 = Pixel(b, x, y), c10 = Pixel(b, x + 1, y), c01 = Pixel(b, x, y + 1), c11 = Pixel(b, x + 1, y + 1);

            Func<int, int, int, int, int> mix = (v00, v10, v01, v11) =>
                (int)Math.Round((v00 * (1 - fx) + v10 * fx) * (1 - fy) + (v01 * (1 - fx) + v11 * fx) * fy);

            return Color.FromArgb(mix(c00.A, c10.A, c01.A, c11.A), mix(c00.R, c10.R, c01.R, c11.R),
                mix(c00.G, c10.G, c01.G, c11.G), mix(c00.B, c10.B, c01.B, c11.B));
        }
    }
}
