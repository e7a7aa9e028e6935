/*
 * Tests a single overlay form on the form thread, apart from the application. The tests cover how
 * pixelate mode paints, which window styles locking sets, which bounds changes are reported, and
 * what the remove menu item raises. WithOverlay shows one overlay for a fixed region with effect
 * strength 50, pumps messages, hands the overlay to the test and disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace ScreenBlur.Tests
{
    public class BlurOverlayFormTests
    {
        /// <summary>
        /// Shows an overlay for a 200 by 120 region at (120, 100) on the form thread.
        /// </summary>
        private static void WithOverlay(BlurMode mode, Action<BlurOverlayForm> test)
        {
            Ui.Run(() =>
            {
                using (var overlay = new BlurOverlayForm(new BlurRegion
                {
                    Id = "r1", Name = "Region 1", X = 120, Y = 100, Width = 200, Height = 120
                }, false))
                {
                    overlay.SetEffect(mode, 50);
                    overlay.Show();
                    Application.DoEvents();
                    test(overlay);
                }
            });
        }

        [Fact]
        public void PixelateModePaintsBlocksOfTheScreenAtItsBounds()
        {
            WithOverlay(BlurMode.Pixelate, overlay =>
            {
                // Under X the screen at the overlay's bounds is whatever is stacked on top, so
                // one-pixel black and white stripes are put there; blocks average them to grey.
                using (var stripes = new Form
                {
                    FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                    Bounds = new Rectangle(100, 80, 300, 200), BackColor = Color.White, TopMost = true,
                    ShowInTaskbar = false
                })
                {
                    // The stripe form spans (100, 80) to (400, 280), which covers the overlay's
                    // bounds of (120, 100) to (320, 220) on every side.
                    stripes.Paint += (sender, e) =>
                    {
                        // Lines drawn on even x leave the odd columns white, so any block spanning
                        // several columns averages to about half brightness.
                        for (int x = 0; x < 300; x += 2) e.Graphics.DrawLine(Pens.Black, x, 0, x, 200);
                    };
                    stripes.Show();
                    Color middle = Color.Empty;
                    // Pumps messages and samples again until the pixel turns grey, with red
                    // between 90 and 165, so the check waits for the stripes to reach the
                    // overlay's painting.
                    Ui.PumpUntil(() =>
                    {
                        using (var painted = new Bitmap(overlay.Width, overlay.Height))
                        {
                            overlay.DrawToBitmap(painted, new Rectangle(Point.Empty, overlay.Size));
                            // (100, 60) is the centre of the 200 by 120 overlay.
                            middle = painted.GetPixel(100, 60);
                        }
                        return middle.R > 90 && middle.R < 165;
                    });

                    Assert.Equal(new Rectangle(120, 100, 200, 120), overlay.Bounds);
                    // Equal channels confirm the sample is a neutral grey, which is what averaging
                    // black and white gives.
                    Assert.True(middle.R == middle.G && middle.G == middle.B);
                    Assert.True(string.IsNullOrEmpty(overlay.BackdropError), overlay.BackdropError);
                }
            });
        }

        [Fact]
        public void LockingSetsAndUnlockingClearsTheClickThroughStyles()
        {
            const long clickThrough = NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TRANSPARENT |
                NativeMethods.WS_EX_LAYERED;
            WithOverlay(BlurMode.Pixelate, overlay =>
            {
                overlay.SetLocked(true);
                // Masking with the three flags ignores any other extended styles the window
                // carries.
                Assert.Equal(clickThrough, NativeMethods.GetExtendedStyle(overlay.Handle) & clickThrough);

                overlay.SetLocked(false);
                Assert.Equal(0, NativeMethods.GetExtendedStyle(overlay.Handle) & clickThrough);
            });
        }

        [Fact]
        public void MoveIsReportedOnceAndAppliedRegionIsNot()
        {
            WithOverlay(BlurMode.Pixelate, overlay =>
            {
                var reports = new List<Rectangle>();
                overlay.RegionBoundsChanged += (id, bounds) => reports.Add(bounds);

                overlay.Location = new Point(300, 250);
                Application.DoEvents();
                // The move is reported exactly once, and the 200 by 120 size is kept.
                Assert.Equal(new[] { new Rectangle(300, 250, 200, 120) }, reports);

                overlay.ApplyRegion(new BlurRegion { Id = "r1", Name = "Region 1", X = 10, Y = 20, Width = 100, Height = 50 });
                Application.DoEvents();
                // ApplyRegion moves and resizes the overlay to (10, 20, 100, 50) without a report,
                // so the list still holds only the earlier move.
                Assert.Single(reports);
                Assert.Equal(new Rectangle(10, 20, 100, 50), overlay.Bounds);
            });
        }

        [Fact]
        public void RemoveRegionMenuItemRequestsRemovalOfItsRegion()
        {
            WithOverlay(BlurMode.Blur, overlay =>
            {
                string removed = null;
                overlay.RemoveRequested += id => removed = id;

                Ui.ClickRemoveRegion(overlay);

                // The event carries the region's id, r1, not its name.
                Assert.Equal("r1", removed);
            });
        }
    }
}
