/*
 * Lets the user draw rectangles anywhere on the virtual screen and returns them in screen
 * coordinates. The selector form is a faintly dimmed window that receives the mouse and keyboard
 * input. The nested overlay form is colour-keyed and passes input through, and it draws outlines
 * and labels by calling back into the selector's painting routine. Mouse handlers update the
 * shared drag state and invalidate the overlay. Releasing the left button adds a region, remembers
 * a click for double-click detection, or shows a size hint. Right-click, double-click, Escape,
 * Enter or reaching the region limit closes the modal dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ScreenBlur {
    public sealed class RegionSelectorForm : Form {
        /// <summary>
        /// A region smaller than this, measured after clipping to the virtual screen, is not added,
        /// and the feedback text repeats these values.
        /// </summary>
        private const int MinimumSelectionWidth = 24;
        private const int MinimumSelectionHeight = 12;
        /// <summary>
        /// Capped at 24 by SelectRegions, and the dialog closes as soon as this many regions are
        /// added.
        /// </summary>
        private readonly int maximumCount;
        private readonly SelectionGuidance guidance;
        private readonly List<Rectangle> selectedRegions = new List<Rectangle>();
        private bool dragging;
        private bool movedPastDragThreshold;
        /// <summary>
        /// Set on a press that follows a short click closely enough in time and position, so that
        /// the matching release finishes instead of drawing.
        /// </summary>
        private bool pendingDoubleClick;
        /// <summary>
        /// previousClick and previousClickTimestamp count only while this is true. A short release
        /// without movement sets it, and every press clears it.
        /// </summary>
        private bool hasPreviousClick;
        /// <summary>
        /// Raw Stopwatch ticks, not milliseconds.
        /// </summary>
        private long pressTimestamp;
        private long previousClickTimestamp;
        private Point previousClick;
        /// <summary>
        /// origin and current are screen coordinates, so regions compare directly with the virtual
        /// screen across monitors.
        /// </summary>
        private Point origin;
        private Point current;
        /// <summary>
        /// A hint shown in the idle label until the next press clears it.
        /// </summary>
        private string feedback;

        private RegionSelectorForm(int maximumCount) {
            this.maximumCount = maximumCount;
            Name = "RegionSelector";
            AccessibleName = "Draw screen blur regions";
            Text = "Select blur regions";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            // Spans all monitors, so the left or top edge can be negative when a monitor sits left
            // of or above the primary one.
            Bounds = SystemInformation.VirtualScreen;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Black;
            Opacity = .16;
            Cursor = Cursors.Cross;
            KeyPreview = true;
            DoubleBuffered = true;
            guidance = new SelectionGuidance(this);
        }

        /// <summary>
        /// A zero or negative count returns an empty list without showing anything, and larger
        /// counts are clamped to 24. The list is copied out before the form is disposed, and it is
        /// empty when the user finished without drawing.
        /// </summary>
        public static List<Rectangle> SelectRegions(int maximumCount) {
            if (maximumCount <= 0) {
                return new List<Rectangle>();
            }
            using (var selector = new RegionSelectorForm(Math.Min(maximumCount, 24))) {
                selector.ShowDialog();
                return new List<Rectangle>(selector.selectedRegions);
            }
        }

        /// <summary>
        /// Null when the selector closed before any region was drawn.
        /// </summary>
        public static Rectangle? SelectRegion() {
            var selections = SelectRegions(1);
            return selections.Count == 0 ? (Rectangle?)null : selections[0];
        }

        protected override CreateParams CreateParams {
            get {
                var parameters = base.CreateParams;
                // Adds the tool-window extended style, which keeps the full-screen form out of the
                // taskbar and the Alt+Tab list.
                parameters.ExStyle |= 0x80;
                return parameters;
            }
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // Bounds are reapplied after showing, and the overlay's bounds again after its own
            // Show, so both windows cover the same rectangle. Activation and focus are taken
            // explicitly because the overlay shows without activation and keys must arrive here.
            Bounds = SystemInformation.VirtualScreen;
            guidance.Bounds = Bounds;
            guidance.Show(this);
            guidance.Bounds = Bounds;
            Activate();
            Focus();
        }

        protected override void WndProc(ref Message message) {
            // WM_DPICHANGED is not passed to the base form. Instead of taking a suggested size,
            // both windows are stretched back over the whole virtual screen.
            if (message.Msg == 0x02e0) {
                Bounds = SystemInformation.VirtualScreen;
                if (guidance != null) {
                    guidance.Bounds = Bounds;
                }
                return;
            }
            base.WndProc(ref message);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // Right-click finishes at once and keeps the regions already added.
            if (e.Button == MouseButtons.Right) {
                FinishSelection();
                return;
            }
            if (e.Button != MouseButtons.Left) {
                return;
            }
            origin = PointToScreen(e.Location);
            current = origin;
            pressTimestamp = Stopwatch.GetTimestamp();
            // Stopwatch ticks are converted to milliseconds. With a frequency of 10,000,000 and
            // 3,000,000 ticks between presses, this gives 300 ms, which is compared against the
            // system double-click time.
            var elapsedMilliseconds = (pressTimestamp - previousClickTimestamp) * 1000.0 / Stopwatch.Frequency;
            pendingDoubleClick = hasPreviousClick
                && elapsedMilliseconds <= SystemInformation.DoubleClickTime
                && IsWithinSystemRectangle(previousClick, origin, SystemInformation.DoubleClickSize);
            // A press consumes the remembered click, and only this press's own release can record
            // a new one.
            hasPreviousClick = false;
            movedPastDragThreshold = false;
            dragging = true;
            feedback = null;
            // Capture keeps move and release events arriving for the rest of the drag.
            Capture = true;
            guidance.Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (!dragging) {
                return;
            }
            current = PointToScreen(e.Location);
            TrackDragMotion();
            guidance.Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (!dragging || e.Button != MouseButtons.Left) {
                return;
            }
            current = PointToScreen(e.Location);
            TrackDragMotion();
            // The rectangle is normalized from the two corners and clipped before the size check,
            // so dragging past an edge counts only the visible part.
            var rectangle = RegionGeometry.FromPoints(origin, current);
            rectangle.Intersect(SystemInformation.VirtualScreen);
            // dragging is cleared before capture is released. OnMouseCaptureChanged then sees a
            // finished drag and keeps the click state that double-click detection needs.
            dragging = false;
            Capture = false;
            if (rectangle.Width < MinimumSelectionWidth || rectangle.Height < MinimumSelectionHeight) {
                // A small rectangle without real movement is a click: the second of two quick
                // nearby clicks finishes, and a first click is remembered. A small rectangle after
                // a real drag only sets the size hint.
                if (!movedPastDragThreshold) {
                    if (pendingDoubleClick) {
                        FinishSelection();
                        return;
                    }
                    hasPreviousClick = true;
                    previousClick = origin;
                    previousClickTimestamp = pressTimestamp;
                } else {
                    feedback = "Minimum 24 × 12 px.";
                }
                guidance.Invalidate();
                return;
            }
            selectedRegions.Add(rectangle);
            if (selectedRegions.Count >= maximumCount) {
                FinishSelection();
            } else {
                guidance.Invalidate();
            }
        }

        /// <summary>
        /// Once the pointer leaves the system drag rectangle around the press point, the flag stays
        /// set for the rest of the drag, even if the pointer returns.
        /// </summary>
        private void TrackDragMotion() {
            if (!IsWithinSystemRectangle(origin, current, SystemInformation.DragSize)) {
                movedPastDragThreshold = true;
            }
        }

        /// <summary>
        /// Centres a rectangle of the given size on center and tests point against it. A 4 × 4 size
        /// at (100, 100) starts at (98, 98), so coordinates 98 to 101 count as inside. A zero size
        /// is widened to 1, which still matches the centre point.
        /// </summary>
        private static bool IsWithinSystemRectangle(Point center, Point point, Size size) {
            var width = Math.Max(1, size.Width);
            var height = Math.Max(1, size.Height);
            var rectangle = new Rectangle(center.X - size.Width / 2,
                center.Y - size.Height / 2, width, height);
            return rectangle.Contains(point);
        }

        protected override void OnMouseCaptureChanged(EventArgs e) {
            base.OnMouseCaptureChanged(e);
            // Only a loss of capture during an active drag abandons the drag and forgets any
            // pending click. Ordinary releases clear dragging first, so they skip this reset.
            if (dragging && !Capture) {
                dragging = false;
                pendingDoubleClick = false;
                hasPreviousClick = false;
                if (guidance != null) {
                    guidance.Invalidate();
                }
            }
        }

        protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
            // Escape does not discard anything: both keys finish with whatever has been drawn.
            if (keyData == Keys.Escape || keyData == Keys.Return) {
                FinishSelection();
                return true;
            }
            return base.ProcessCmdKey(ref message, keyData);
        }

        private void FinishSelection() {
            dragging = false;
            pendingDoubleClick = false;
            hasPreviousClick = false;
            Capture = false;
            // Cancel means no regions, and SelectRegions returns an empty list in that case.
            DialogResult = selectedRegions.Count == 0 ? DialogResult.Cancel : DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing) {
            // The overlay is created in this form's constructor, so it is disposed together with
            // this form.
            if (disposing && guidance != null) {
                guidance.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs inside the overlay's paint handler. Finished regions get an accent outline. During
        /// a drag, the live rectangle is clipped as on release and drawn in white with its size.
        /// Otherwise a status label with the count, the limit and any feedback is placed near the
        /// top-left of each monitor's working area.
        /// </summary>
        private void PaintGuidance(Graphics graphics) {
            foreach (var region in selectedRegions) {
                DrawBoundary(graphics, region, Color.FromArgb(88, 224, 195));
            }
            if (dragging) {
                var drawing = RegionGeometry.FromPoints(origin, current);
                drawing.Intersect(SystemInformation.VirtualScreen);
                DrawBoundary(graphics, drawing, Color.White);
                DrawDimensions(graphics, drawing);
            } else {
                var message = selectedRegions.Count + " / " + maximumCount
                    + "   ·   Drag to add   ·   Double-click to finish";
                if (feedback != null) {
                    message = feedback + "   " + message;
                }
                foreach (var screen in Screen.AllScreens) {
                    var size = TextRenderer.MeasureText(
                        message, SystemFonts.MessageBoxFont);
                    // Screen positions are converted to overlay client coordinates, because the
                    // overlay's origin is the virtual screen's top-left corner.
                    var point = guidance.PointToClient(new Point(
                        screen.WorkingArea.Left + 20, screen.WorkingArea.Top + 20));
                    DrawLabel(graphics, message, new Rectangle(
                        point, new Size(size.Width + 20, size.Height + 14)));
                }
            }
        }

        private void DrawBoundary(Graphics graphics, Rectangle screenRectangle, Color color) {
            if (screenRectangle.Width < 1 || screenRectangle.Height < 1) {
                return;
            }
            // Width and height shrink by one because DrawRectangle covers width + 1 by height + 1
            // pixels. This keeps the outline on the region's own pixels, and the wider dark pen
            // drawn first gives contrast on any background.
            var drawing = new Rectangle(
                guidance.PointToClient(screenRectangle.Location),
                new Size(Math.Max(0, screenRectangle.Width - 1), Math.Max(0, screenRectangle.Height - 1)));
            using (var shadow = new Pen(Color.FromArgb(15, 21, 25), 3)) {
                graphics.DrawRectangle(shadow, drawing);
            }
            using (var border = new Pen(color, 1)) {
                graphics.DrawRectangle(border, drawing);
            }
        }

        private void DrawDimensions(Graphics graphics, Rectangle screenRectangle) {
            var text = screenRectangle.Width + " × " + screenRectangle.Height + " px";
            var textSize = TextRenderer.MeasureText(text, SystemFonts.MessageBoxFont);
            var size = new Size(textSize.Width + 16, textSize.Height + 10);
            // Placement uses the bounds of the monitor under the cursor, so the size label never
            // straddles monitors.
            var virtualScreen = Screen.FromPoint(current).Bounds;
            // Tried in order, each 8 px from the region: above it, below it, then right and left
            // of it, centred on the cursor's height.
            var candidates = new Rectangle[] {
                new Rectangle(screenRectangle.Left,
                    screenRectangle.Top - size.Height - 8, size.Width, size.Height),
                new Rectangle(screenRectangle.Left, screenRectangle.Bottom + 8,
                    size.Width, size.Height),
                new Rectangle(screenRectangle.Right + 8,
                    current.Y - size.Height / 2, size.Width, size.Height),
                new Rectangle(screenRectangle.Left - size.Width - 8,
                    current.Y - size.Height / 2, size.Width, size.Height)
            };
            // Each candidate is clamped into the monitor and kept only if it fits and does not
            // cover the region. For a region touching the monitor's top edge, clamping pushes the
            // first candidate onto the region, so the label goes below. If no candidate passes, no
            // size label is drawn.
            foreach (var candidate in candidates) {
                var rectangle = candidate;
                rectangle.X = Math.Max(virtualScreen.Left,
                    Math.Min(rectangle.X, virtualScreen.Right - rectangle.Width));
                rectangle.Y = Math.Max(virtualScreen.Top,
                    Math.Min(rectangle.Y, virtualScreen.Bottom - rectangle.Height));
                if (virtualScreen.Contains(rectangle) && !rectangle.IntersectsWith(screenRectangle)) {
                    DrawLabel(graphics, text, new Rectangle(
                        guidance.PointToClient(rectangle.Location), rectangle.Size));
                    return;
                }
            }
        }

        private static void DrawLabel(Graphics graphics, string text, Rectangle rectangle) {
            using (var background = new SolidBrush(Color.FromArgb(18, 23, 29))) {
                graphics.FillRectangle(background, rectangle);
            }
            TextRenderer.DrawText(graphics, text, SystemFonts.MessageBoxFont, rectangle,
                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter);
        }

        private sealed class SelectionGuidance : Form {
            private readonly RegionSelectorForm selector;

            internal SelectionGuidance(RegionSelectorForm selector) {
                this.selector = selector;
                Name = "SelectionGuidance";
                Text = "Screen Blur drawing guidance";
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                AutoScaleMode = AutoScaleMode.None;
                ShowInTaskbar = false;
                TopMost = true;
                // Fuchsia is the transparency key, so every unpainted overlay pixel shows the
                // screen through it and only outlines and labels are visible.
                BackColor = Color.Fuchsia;
                TransparencyKey = Color.Fuchsia;
                DoubleBuffered = true;
                // Repaints the whole overlay whenever its bounds change, such as after a DPI
                // change.
                SetStyle(ControlStyles.ResizeRedraw, true);
            }

            /// <summary>
            /// Keeps keyboard focus on the selector when the overlay appears.
            /// </summary>
            protected override bool ShowWithoutActivation {
                get { return true; }
            }

            /// <summary>
            /// Because the overlay passes input through, mouse events reach the selector below it
            /// even though the overlay is on top.
            /// </summary>
            protected override CreateParams CreateParams {
                get {
                    var parameters = base.CreateParams;
                    parameters.ExStyle |= 0x080800A0; // no activation, layered, tool window and transparent to input
                    return parameters;
                }
            }

            protected override void WndProc(ref Message message) {
                // Same DPI handling as the selector: the overlay is stretched back over the
                // virtual screen.
                if (message.Msg == 0x02e0) {
                    Bounds = SystemInformation.VirtualScreen;
                    return;
                }
                base.WndProc(ref message);
            }

            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e);
                // All drawing state lives in the selector, and the overlay only supplies the
                // Graphics.
                selector.PaintGuidance(e.Graphics);
            }
        }
    }
}
