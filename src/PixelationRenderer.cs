using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ScreenBlur
{
    /// <summary>
    /// Window capture renderer for Pixelate mode. While enabled it copies the screen area under
    /// its bounds on a timer and keeps one pixel per block, which Draw scales back up into solid
    /// blocks.
    /// </summary>
    internal sealed class PixelationRenderer : IDisposable
    {
        private const int CaptureInterval = 100;
        private readonly Action<string> frameChanged;
        private readonly Timer timer;
        private Rectangle bounds;
        private int strength = 25;
        private Bitmap frame;

        internal PixelationRenderer(Action<string> frameChanged)
        {
            if (frameChanged == null) throw new ArgumentNullException("frameChanged");
            this.frameChanged = frameChanged;
            timer = new Timer { Interval = CaptureInterval };
            timer.Tick += delegate { Capture(); };
        }

        internal string Error { get; private set; }

        internal void SetBounds(Rectangle screenBounds)
        {
            bounds = screenBounds;
        }

        internal void SetStrength(int value)
        {
            strength = Math.Max(1, Math.Min(100, value));
        }

        internal void SetEnabled(bool enabled)
        {
            timer.Enabled = enabled;
        }

        /// <summary>
        /// Strength 1 gives 2-pixel blocks and strength 100 gives 32-pixel blocks.
        /// </summary>
        private int BlockSize
        {
            get { return 2 + (strength - 1) * 30 / 99; }
        }

        private void Capture()
        {
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            int block = BlockSize;
            // Partial blocks at the right and bottom edges still get a pixel of their own.
            Bitmap reduced = new Bitmap((bounds.Width + block - 1) / block,
                (bounds.Height + block - 1) / block);
            try
            {
                using (Bitmap screen = new Bitmap(bounds.Width, bounds.Height))
                {
                    using (Graphics graphics = Graphics.FromImage(screen))
                    {
                        graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    }
                    // Scaling down with bilinear filtering averages each block into its pixel.
                    using (Graphics graphics = Graphics.FromImage(reduced))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        graphics.PixelOffsetMode = PixelOffsetMode.Half;
                        graphics.DrawImage(screen, new Rectangle(Point.Empty, reduced.Size));
                    }
                }
                Bitmap previous = frame;
                frame = reduced;
                if (previous != null) previous.Dispose();
                Error = null;
            }
            catch (Exception ex)
            {
                reduced.Dispose();
                Error = "Screen capture for pixelation failed: " + ex.Message;
            }
            frameChanged(Error);
        }

        internal void Draw(Graphics graphics, Rectangle destination)
        {
            if (frame == null) return;
            // Nearest-neighbour scaling with half-pixel offsets turns each pixel into one sharp,
            // solid block.
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(frame, destination);
        }

        public void Dispose()
        {
            timer.Dispose();
            if (frame != null) frame.Dispose();
            frame = null;
        }
    }
}
