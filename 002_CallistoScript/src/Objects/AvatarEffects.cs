using System;
using System.Drawing;

namespace CallistoScript.Objects
{
    /// <summary>
    /// Image filters that Avatar applies.
    /// </summary>
    static class AvatarEffects
    {
        public static void GrayScale(Bitmap b) { throw new NotImplementedException(); }
        public static void Sphere(Bitmap b, bool smoothing) { throw new NotImplementedException(); }
        public static void TimeWarp(Bitmap b, byte factor, bool smoothing) { throw new NotImplementedException(); }
        public static Bitmap Blur(Bitmap b, Rectangle rect, int size) { throw new NotImplementedException(); }
    }
}
