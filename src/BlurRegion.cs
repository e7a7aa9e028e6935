using System;
using System.Drawing;

namespace ScreenBlur
{
    /// <summary>
    /// Blur must stay 0, because a new overlay relies on its field's default.
    /// </summary>
    public enum BlurMode
    {
        Blur = 0,
        Pixelate = 1
    }

    /// <summary>
    /// One screen rectangle covered by an overlay, stored with the settings. Its bounds are in
    /// screen pixels.
    /// </summary>
    public sealed class BlurRegion
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public BlurRegion Copy()
        {
            return new BlurRegion
            {
                Id = Id,
                Name = Name,
                X = X,
                Y = Y,
                Width = Width,
                Height = Height
            };
        }

        public Rectangle ToRectangle()
        {
            return new Rectangle(X, Y, Width, Height);
        }
    }

    public static class RegionGeometry
    {
        /// <summary>
        /// The rectangle spanned by two screen points, whichever corners they are.
        /// </summary>
        public static Rectangle FromPoints(Point first, Point second)
        {
            return Rectangle.FromLTRB(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y),
                Math.Max(first.X, second.X), Math.Max(first.Y, second.Y));
        }
    }
}
