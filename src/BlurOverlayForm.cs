/*
 * Covers one screen region with a borderless, topmost tool window that shows either a DWM-backed
 * composition blur or a pixelation renderer. The form keeps its own BlurRegion copy: ApplyRegion
 * pushes bounds in, and moves or resizes by the user flow back out through RegionBoundsChanged
 * once the move/size loop ends. Locking makes the window click-through and non-activating.
 * Unlocking adds resize borders, dragging from anywhere inside, painted edit chrome and a
 * right-click Remove menu. Input, stacking and compositor failures are kept apart and merged into
 * BackdropError, which raises BackdropStateChanged only when the merged text changes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScreenBlur
{
    public sealed class BlurOverlayForm : Form
    {
        private const int WsExToolWindow = 0x80;
        /// <summary>
        /// The minimum size is enforced in three places: MinimumSize, the clamp in ApplyRegion, and
        /// the WM_GETMINMAXINFO override in WndProc.
        /// </summary>
        private const int MinimumRegionWidth = 24;
        private const int MinimumRegionHeight = 12;
        private const int DwmUseHostBackdropBrush = 17;
        /// <summary>
        /// Returned from WM_NCHITTEST for points away from the edges, so dragging anywhere inside
        /// the unlocked form moves the window.
        /// </summary>
        private const int HitCaption = 2;
        private const int WmDpiChanged = 0x02E0;
        private const int WmDwmCompositionChanged = 0x031E;
        private const int WmPowerBroadcast = 0x0218;

        private BlurRegion region;
        private bool locked;
        /// <summary>
        /// True while the form sets Bounds itself, so ReportBoundsIfReady does not report a
        /// programmatic change back as a user edit.
        /// </summary>
        private bool applyingBounds;
        /// <summary>
        /// Set between WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE. It holds back bounds reports until the
        /// drag ends and blocks stack repair.
        /// </summary>
        private bool movingOrSizing;
        /// <summary>
        /// Guards against a nested ApplyBackdrop call while one is already running.
        /// </summary>
        private bool applyingBackdrop;
        /// <summary>
        /// True only after the composition path succeeds. WndProc uses it to keep the non-client
        /// area drawn as active.
        /// </summary>
        private bool backdropApplied;
        /// <summary>
        /// The bounds last applied or reported. A report fires only when Bounds differs from this
        /// value.
        /// </summary>
        private Rectangle lastReportedBounds;
        /// <summary>
        /// Holds the merged message. The three strings below each hold one source, and
        /// PublishBackdropState combines them.
        /// </summary>
        private string backdropError;
        private string inputError;
        private string compositorError;
        private string stackingError;
        /// <summary>
        /// The window found above this one on the last repair check. Unforced repairs stop after
        /// three attempts against the same obstruction.
        /// </summary>
        private IntPtr lastStackObstruction;
        private int stackRepairAttempts;
        private readonly ContextMenuStrip regionMenu;
        private CompositionBlurRenderer renderer;
        private PixelationRenderer pixelRenderer;
        private BlurMode effectMode;
        /// <summary>
        /// Kept in the range 1 to 100 by SetEffect.
        /// </summary>
        private int effectStrength = 25;
        private Action<string, Rectangle> regionBoundsChanged;
        private Action<string> removeRequested;
        private EventHandler backdropStateChanged;

        public BlurOverlayForm(BlurRegion initialRegion, bool initiallyLocked)
        {
            if (initialRegion == null) throw new ArgumentNullException("initialRegion");
            // Keeps the object returned by Copy, not the caller's instance. Later changes arrive
            // only through ApplyRegion.
            region = initialRegion.Copy();
            locked = initiallyLocked;

            Name = "BlurRegion_" + region.Id;
            AccessibleName = "Blur region " + region.Name;
            Text = "Screen Blur - " + region.Name;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            MinimumSize = new Size(MinimumRegionWidth, MinimumRegionHeight);
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Black;
            SetStyle(ControlStyles.ResizeRedraw, true);

            regionMenu = new ContextMenuStrip();
            // Only raises RemoveRequested with the region ID. The form does not close itself.
            regionMenu.Items.Add("Remove region", null, delegate
            {
                var handler = removeRequested;
                if (handler != null) handler(RegionId);
            });
            // region already holds a copy with the same ID, so the ID check in ApplyRegion passes
            // and the initial bounds are set without being reported.
            ApplyRegion(region);
        }

        public string RegionId { get { return region.Id; } }
        public bool IsLocked { get { return locked; } }
        /// <summary>
        /// True while the form is being disposed, during a move/size loop, or while the context
        /// menu is open, so restacking does not interfere with those.
        /// </summary>
        public bool IsStackRepairBlocked
        {
            get { return IsDisposed || Disposing || movingOrSizing || regionMenu.Visible; }
        }
        public string BackdropError { get { return backdropError; } }
        public event Action<string, Rectangle> RegionBoundsChanged
        {
            add { regionBoundsChanged += value; }
            remove { regionBoundsChanged -= value; }
        }
        public event Action<string> RemoveRequested
        {
            add { removeRequested += value; }
            remove { removeRequested -= value; }
        }
        public event EventHandler BackdropStateChanged
        {
            add { backdropStateChanged += value; }
            remove { backdropStateChanged -= value; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                // The tool-window style is also kept by ApplyInputMode, which rebuilds these
                // extended styles after the handle exists.
                createParams.ExStyle |= WsExToolWindow;
                if (locked)
                {
                    // These flags apply only at creation. After that, SetLocked toggles them
                    // through ApplyInputMode.
                    createParams.ExStyle |= NativeMethods.WS_EX_NOACTIVATE |
                        NativeMethods.WS_EX_TRANSPARENT | NativeMethods.WS_EX_LAYERED;
                }
                createParams.ClassStyle &= ~NativeMethods.CS_DROPSHADOW;
                return createParams;
            }
        }

        /// <summary>
        /// Matches locked, so a locked overlay does not take focus when shown.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return locked; } }

        public void ApplyRegion(BlurRegion updatedRegion)
        {
            if (updatedRegion == null) throw new ArgumentNullException("updatedRegion");
            // The ID is fixed for the life of the overlay. This check also runs from the
            // constructor, where region is already the same copy.
            if (region != null &&
                !string.Equals(region.Id, updatedRegion.Id, StringComparison.Ordinal))
            {
                throw new ArgumentException("An existing overlay cannot be assigned another region ID.",
                    "updatedRegion");
            }
            region = updatedRegion.Copy();
            Text = "Screen Blur - " + region.Name;
            AccessibleName = "Blur region " + region.Name;

            applyingBounds = true;
            try
            {
                Rectangle bounds = region.ToRectangle();
                // Clamps to the minimum size. For example, a 10x5 region gives a 24x12 window,
                // while the stored copy keeps 10x5 until a user edit is reported.
                Bounds = new Rectangle(bounds.X, bounds.Y,
                    Math.Max(MinimumRegionWidth, bounds.Width),
                    Math.Max(MinimumRegionHeight, bounds.Height));
                // Synced here so the Location and Size events raised by the Bounds setter are not
                // reported later as changes.
                lastReportedBounds = Bounds;
            }
            finally { applyingBounds = false; }
            Invalidate();
        }

        public void SetLocked(bool value)
        {
            if (locked == value) return;
            locked = value;
            // Before the handle exists, CreateParams picks up the new state when the window is
            // created.
            if (IsHandleCreated)
            {
                ApplyInputMode();
                ApplyBackdrop();
            }
            Invalidate();
        }

        /// <summary>
        /// Returns true only when the native restore succeeds.
        /// </summary>
        public bool RestoreTopmostOrder(bool force)
        {
            if (IsStackRepairBlocked || !IsHandleCreated || !Visible ||
                !NativeMethods.IsStackRepairEligible(Handle))
            {
                return false;
            }
            try
            {
                IntPtr obstruction = NativeMethods.FindExternalWindowAbove(Handle);
                bool topmost = (NativeMethods.GetExtendedStyle(Handle) &
                    NativeMethods.WS_EX_TOPMOST) != 0;
                // The attempt counter resets when forced, when a different obstruction appears, or
                // when nothing is above and the window is already topmost.
                if (force || obstruction != lastStackObstruction ||
                    (obstruction == IntPtr.Zero && topmost))
                {
                    stackRepairAttempts = 0;
                }
                lastStackObstruction = obstruction;
                // Unforced, with nothing above and the window already topmost, the method clears
                // the stacking error and makes no native call. If nothing is above but the window
                // is not topmost, it falls through to a repair.
                if (!force && obstruction == IntPtr.Zero)
                {
                    if (topmost)
                    {
                        stackingError = null;
                        PublishBackdropState();
                        return false;
                    }
                }
                // If the same window stays above, unforced calls 1 to 3 each try a native restore.
                // The fourth call returns false with this error until the obstruction changes or a
                // forced call resets the count.
                if (!force && stackRepairAttempts >= 3)
                {
                    stackingError = "Another window is staying above this blur region.";
                    PublishBackdropState();
                    return false;
                }
                stackRepairAttempts++;
                bool restored = NativeMethods.RestoreTopmostOrder(Handle, force);
                stackingError = restored ? null :
                    "Another window is staying above this blur region.";
                PublishBackdropState();
                return restored;
            }
            catch (Win32Exception ex)
            {
                stackingError = ex.Message;
                PublishBackdropState();
                return false;
            }
        }
        /// <summary>
        /// Lets a caller clear the counter so the next unforced call can try again.
        /// </summary>
        internal void ResetStackRepairAttempts() { stackRepairAttempts = 0; }

        public void SetEffect(BlurMode mode, int strength)
        {
            // Any mode other than Pixelate is treated as Blur. Strength is clamped, so 0 becomes 1
            // and 250 becomes 100.
            effectMode = mode == BlurMode.Pixelate ? BlurMode.Pixelate : BlurMode.Blur;
            effectStrength = Math.Max(1, Math.Min(100, strength));
            if (IsHandleCreated) ApplyBackdrop();
        }

        /// <summary>
        /// Called only after renderer exists. It always passes Blur with the current strength, and
        /// the returned policy warning becomes compositorError.
        /// </summary>
        private string ApplyCurrentEffect()
        {
            renderer.SetEffect(BlurMode.Blur, effectStrength);
            return NativeMethods.GetAcrylicPolicyWarning();
        }

        private void ReleasePixelRenderer()
        {
            // The field is cleared before Dispose, so PixelationChanged callbacks raised during
            // disposal see null and are ignored.
            PixelationRenderer pending = pixelRenderer;
            pixelRenderer = null;
            if (pending != null) pending.Dispose();
        }

        /// <summary>
        /// Callback from the pixel renderer. It is ignored after disposal or once the renderer has
        /// been released.
        /// </summary>
        private void PixelationChanged(string error)
        {
            if (IsDisposed || pixelRenderer == null) return;
            compositorError = error;
            PublishBackdropState();
            Invalidate();
        }

        private void ReleaseRenderer()
        {
            // The field is cleared before Dispose, the same as in ReleasePixelRenderer.
            CompositionBlurRenderer compositor = renderer;
            renderer = null;
            if (compositor != null) compositor.Dispose();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Both renderers are tied to the window handle. OnHandleCreated rebuilds them through
            // ApplyBackdrop.
            ReleasePixelRenderer();
            ReleaseRenderer();
            base.OnHandleDestroyed(e);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyInputMode();
            ApplyBackdrop();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Re-applies the backdrop once visible, syncs the reported bounds, and forces a
            // topmost restore that ignores the attempt limit.
            ApplyBackdrop();
            lastReportedBounds = Bounds;
            RestoreTopmostOrder(true);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // The pixel renderer runs only while the form is visible.
            if (pixelRenderer != null) pixelRenderer.SetEnabled(Visible);
        }

        private void ApplyInputMode()
        {
            try
            {
                // Reads the live style and keeps the tool-window bit, then adds or removes the
                // three input flags depending on locked.
                long exStyle = NativeMethods.GetExtendedStyle(Handle) | WsExToolWindow;
                long inputFlags = NativeMethods.WS_EX_NOACTIVATE |
                    NativeMethods.WS_EX_TRANSPARENT | NativeMethods.WS_EX_LAYERED;
                exStyle = locked ? exStyle | inputFlags : exStyle & ~inputFlags;
                NativeMethods.SetExtendedStyle(Handle, exStyle);
                // A layered window needs its attributes set before it is drawn. Alpha 255 keeps it
                // fully opaque.
                if (locked && !NativeMethods.SetLayeredWindowAttributes(Handle, 0,
                    255, NativeMethods.LWA_ALPHA))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                        "Windows could not initialize the locked region's visibility.");
                }
                // Success clears any earlier input error. A failure stores its message, and the
                // state is published either way.
                inputError = null;
            }
            catch (Win32Exception ex) { inputError = ex.Message; }
            PublishBackdropState();
        }

        private void ApplyBackdrop()
        {
            // Skipped without a handle, after disposal, or when called again while already
            // running.
            if (!IsHandleCreated || IsDisposed || applyingBackdrop) return;
            applyingBackdrop = true;
            try
            {
                // The pixelate branch removes the glass and system backdrop, uses a dark fill,
                // creates the pixel renderer once, and syncs its bounds, strength and visibility.
                // The early return still runs the finally block.
                if (effectMode == BlurMode.Pixelate)
                {
                    ReleaseRenderer();
                    backdropApplied = false;
                    var zero = new NativeMethods.Margins(0);
                    NativeMethods.DwmExtendFrameIntoClientArea(Handle, ref zero);
                    int noBackdrop = NativeMethods.DWMSBT_NONE;
                    NativeMethods.DwmSetWindowAttribute(Handle,
                        NativeMethods.DWMWA_SYSTEMBACKDROP_TYPE, ref noBackdrop, 4);
                    BackColor = Color.FromArgb(28, 30, 36);
                    if (pixelRenderer == null)
                    {
                        pixelRenderer = new PixelationRenderer(PixelationChanged);
                    }
                    pixelRenderer.SetBounds(Bounds);
                    pixelRenderer.SetStrength(effectStrength);
                    pixelRenderer.SetEnabled(Visible);
                    compositorError = pixelRenderer.Error;
                    ConfigureSquareFrame();
                    return;
                }

                ReleasePixelRenderer();
                bool compositionEnabled;
                int result = NativeMethods.DwmIsCompositionEnabled(out compositionEnabled);
                // If composition is off or the query fails, the region becomes a solid dark cover
                // and no renderer is created.
                if (result < 0 || !compositionEnabled)
                {
                    backdropApplied = false;
                    compositorError = "Windows desktop composition is unavailable. The region is a solid cover.";
                    BackColor = Color.FromArgb(28, 30, 36);
                    return;
                }
                // Margins of -1 extend the DWM frame over the whole client area.
                var glass = new NativeMethods.Margins(-1);
                result = NativeMethods.DwmExtendFrameIntoClientArea(Handle, ref glass);
                if (result < 0)
                {
                    backdropApplied = false;
                    compositorError = NativeMethods.HResultMessage("Desktop glass setup", result);
                    BackColor = Color.FromArgb(28, 30, 36);
                    return;
                }
                // The result of this first attribute call is not checked. The host-backdrop result
                // below is turned into an exception and handled by the general catch.
                int policyDisabled = 1;
                NativeMethods.DwmSetWindowAttribute(Handle,
                    NativeMethods.DWMWA_SYSTEMBACKDROP_TYPE, ref policyDisabled, 4);
                int hostBackdrop = 1;
                result = NativeMethods.DwmSetWindowAttribute(Handle,
                    DwmUseHostBackdropBrush, ref hostBackdrop, 4);
                Marshal.ThrowExceptionForHR(result);
                // The renderer is created once per handle and resized on every call.
                if (renderer == null)
                {
                    renderer = new CompositionBlurRenderer(Handle, ClientSize);
                }
                renderer.Resize(ClientSize);
                string effectWarning = ApplyCurrentEffect();
                renderer.SetEditing(!locked);
                backdropApplied = true;
                compositorError = effectWarning;
                BackColor = Color.Black;
                ConfigureSquareFrame();
                // Forces the window to draw as active. WndProc does the same for every
                // WM_NCACTIVATE while backdropApplied is true.
                NativeMethods.DefWindowProc(Handle, NativeMethods.WM_NCACTIVATE,
                    new IntPtr(1), new IntPtr(-1));
            }
            catch (DllNotFoundException ex)
            {
                backdropApplied = false;
                compositorError = "Windows Desktop Acrylic is unavailable: " + ex.Message;
            }
            catch (EntryPointNotFoundException ex)
            {
                backdropApplied = false;
                compositorError = "This Windows version does not provide Desktop Acrylic: " + ex.Message;
            }
            catch (Exception ex)
            {
                // Tears down both renderers and the glass, so the region falls back to a solid
                // cover.
                ReleasePixelRenderer();
                ReleaseRenderer();
                backdropApplied = false;
                compositorError = "Live desktop effect failed: " + ex.Message +
                    " The region is a solid cover.";
                var noGlass = new NativeMethods.Margins(0);
                NativeMethods.DwmExtendFrameIntoClientArea(Handle, ref noGlass);
                BackColor = Color.FromArgb(28, 30, 36);
            }
            finally
            {
                // Runs on every path, including the early returns: it clears the guard, publishes
                // the merged error state and repaints.
                applyingBackdrop = false;
                PublishBackdropState();
                Invalidate();
            }
        }

        /// <summary>
        /// Requests square corners, no border colour and dark mode. Only a failed corner request is
        /// reported, by prefixing a warning to compositorError.
        /// </summary>
        private void ConfigureSquareFrame()
        {
            int square = NativeMethods.DWMWCP_DONOTROUND;
            int borderNone = -2;
            int darkMode = 1;
            int squareResult = NativeMethods.DwmSetWindowAttribute(Handle,
                NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref square, 4);
            if (squareResult < 0)
            {
                compositorError = "Windows could not disable rounded region corners. Check edge coverage. " +
                    compositorError;
            }
            NativeMethods.DwmSetWindowAttribute(Handle,
                NativeMethods.DWMWA_BORDER_COLOR, ref borderNone, 4);
            NativeMethods.DwmSetWindowAttribute(Handle,
                NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref darkMode, 4);
        }

        private void PublishBackdropState()
        {
            // Messages are merged in the order input, stacking, compositor, separated by spaces.
            // For example, no input error, stacking "A" and compositor "B" gives "A B".
            string composite = inputError;
            if (!string.IsNullOrEmpty(stackingError))
            {
                composite = string.IsNullOrEmpty(composite) ? stackingError :
                    composite + " " + stackingError;
            }
            if (!string.IsNullOrEmpty(compositorError))
            {
                composite = string.IsNullOrEmpty(composite) ? compositorError :
                    composite + " " + compositorError;
            }
            // No event is raised when the merged text is unchanged, including null staying null
            // when there are no errors.
            if (string.Equals(composite, backdropError, StringComparison.Ordinal))
            {
                return;
            }
            backdropError = composite;
            EventHandler handler = backdropStateChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The pixel renderer draws in both locked and unlocked states.
            if (pixelRenderer != null)
            {
                pixelRenderer.Draw(e.Graphics, ClientRectangle);
            }
            if (locked) return;
            // Edit chrome is drawn only when unlocked and no composition renderer exists. It uses
            // one accent colour when BackdropError is empty and another when it is not.
            if (renderer != null) return;
            Color accent = string.IsNullOrEmpty(BackdropError) ?
                Color.FromArgb(78, 199, 218) : Color.FromArgb(245, 139, 92);
            using (var pen = new Pen(accent, 2.0f))
            {
                e.Graphics.DrawRectangle(pen, 1, 1,
                    Math.Max(0, ClientSize.Width - 3),
                    Math.Max(0, ClientSize.Height - 3));
            }
            // The name bar is drawn only when the client area is at least 160x56.
            if (ClientSize.Width >= 160 && ClientSize.Height >= 56)
            {
                using (var barBrush = new SolidBrush(Color.FromArgb(18, 19, 26)))
                {
                    e.Graphics.FillRectangle(barBrush, 3, 3,
                        Math.Max(0, ClientSize.Width - 6), 25);
                }
                TextRenderer.DrawText(e.Graphics, region.Name + "  -  drag to move",
                    Font, new Rectangle(9, 7,
                    Math.Max(0, ClientSize.Width - 18), 18), Color.White,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine |
                    TextFormatFlags.NoPadding);
            }
            using (var pen = new Pen(accent, 1))
            {
                // Offsets 5, 9 and 13 draw three diagonal grip lines in the bottom-right corner.
                for (int offset = 5; offset <= 13; offset += 4)
                {
                    e.Graphics.DrawLine(pen, ClientSize.Width - offset,
                        ClientSize.Height - 4, ClientSize.Width - 4,
                        ClientSize.Height - offset);
                }
            }
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            // Keeps the pixel renderer aligned with the window's screen bounds.
            if (pixelRenderer != null) pixelRenderer.SetBounds(Bounds);
            ReportBoundsIfReady();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (pixelRenderer != null) pixelRenderer.SetBounds(Bounds);
            if (renderer != null) renderer.Resize(ClientSize);
            ReportBoundsIfReady();
        }

        private void ReportBoundsIfReady()
        {
            // Skipped during programmatic bounds changes, inside a move/size loop, before the
            // handle exists, or when nothing changed.
            if (region == null || applyingBounds || movingOrSizing ||
                !IsHandleCreated || Bounds == lastReportedBounds)
            {
                return;
            }
            lastReportedBounds = Bounds;
            // Updates the stored copy in place, so later IDs and names stay as they are and the
            // event carries the new bounds.
            region.X = Bounds.X;
            region.Y = Bounds.Y;
            region.Width = Bounds.Width;
            region.Height = Bounds.Height;
            var handler = regionBoundsChanged;
            if (handler != null) handler(RegionId, Bounds);
        }

        protected override void WndProc(ref Message message)
        {
            // Keeps the non-client area drawn as active while the composition backdrop is applied.
            if (message.Msg == NativeMethods.WM_NCACTIVATE && backdropApplied)
            {
                message.Result = NativeMethods.DefWindowProc(Handle, message.Msg,
                    new IntPtr(1), new IntPtr(-1));
                return;
            }
            if (message.Msg == NativeMethods.WM_NCHITTEST && !locked)
            {
                Point client = PointToClient(NativeMethods.PointFromLParam(message.LParam));
                // The border is 7 pixels at 96 DPI and scales up with DPI, so 144 DPI gives 10.
                int border = Math.Max(7, 7 * NativeMethods.GetWindowDpi(Handle) / 96);
                // Capped at a quarter of the client size but at least 2. For a 24-pixel width,
                // 24/4 = 6, so the border is min(10, 6) = 6.
                int horizontalBorder = Math.Min(border, Math.Max(2, ClientSize.Width / 4));
                int verticalBorder = Math.Min(border, Math.Max(2, ClientSize.Height / 4));
                bool left = client.X < horizontalBorder;
                bool right = client.X >= ClientSize.Width - horizontalBorder;
                bool top = client.Y < verticalBorder;
                bool bottom = client.Y >= ClientSize.Height - verticalBorder;
                // Corners are tested before edges. Points on no edge return HitCaption.
                int hit = top ? (left ? NativeMethods.HTTOPLEFT :
                    right ? NativeMethods.HTTOPRIGHT : NativeMethods.HTTOP) :
                    bottom ? (left ? NativeMethods.HTBOTTOMLEFT :
                    right ? NativeMethods.HTBOTTOMRIGHT : NativeMethods.HTBOTTOM) :
                    left ? NativeMethods.HTLEFT : right ? NativeMethods.HTRIGHT :
                    HitCaption;
                message.Result = new IntPtr(hit);
                return;
            }
            if (message.Msg == NativeMethods.WM_NCRBUTTONUP && !locked)
            {
                // Because the interior hit-tests as caption, a right-click anywhere on the
                // unlocked form shows the menu at that screen point.
                regionMenu.Show(NativeMethods.PointFromLParam(message.LParam));
                message.Result = IntPtr.Zero;
                return;
            }
            if (message.Msg == NativeMethods.WM_ENTERSIZEMOVE)
            {
                // Set before base processing. The matching flag clear happens after base
                // processing on WM_EXITSIZEMOVE.
                movingOrSizing = true;
            }
            if (message.Msg == WmDpiChanged && message.LParam != IntPtr.Zero)
            {
                // lParam points to the suggested new window rectangle. It is applied under
                // applyingBounds, then reported once afterwards if the bounds changed.
                var rect = (NativeMethods.NativeRect)Marshal.PtrToStructure(
                    message.LParam, typeof(NativeMethods.NativeRect));
                applyingBounds = true;
                try
                {
                    base.WndProc(ref message);
                    Bounds = rect.ToRectangle();
                }
                finally { applyingBounds = false; }
                ReportBoundsIfReady();
                Invalidate();
                return;
            }
            base.WndProc(ref message);

            if (message.Msg == NativeMethods.WM_GETMINMAXINFO && message.LParam != IntPtr.Zero)
            {
                var minMax = (NativeMethods.MinMaxInfo)Marshal.PtrToStructure(
                    message.LParam, typeof(NativeMethods.MinMaxInfo));
                // Runs after base processing has filled the structure, so these minimums override
                // it during interactive resizing.
                minMax.MinTrackSize.X = MinimumRegionWidth;
                minMax.MinTrackSize.Y = MinimumRegionHeight;
                Marshal.StructureToPtr(minMax, message.LParam, false);
            }
            if (message.Msg == NativeMethods.WM_EXITSIZEMOVE)
            {
                // The flag is cleared before reporting, so the final bounds of a drag are reported
                // exactly once.
                movingOrSizing = false;
                ReportBoundsIfReady();
            }
            // Composition, settings, theme and power changes all re-run ApplyBackdrop.
            if (message.Msg == WmDwmCompositionChanged ||
                message.Msg == NativeMethods.WM_SETTINGCHANGE ||
                message.Msg == NativeMethods.WM_THEMECHANGED ||
                message.Msg == WmPowerBroadcast)
            {
                ApplyBackdrop();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases both renderers and the context menu only when disposing managed state.
            if (disposing) ReleasePixelRenderer();
            if (disposing) ReleaseRenderer();
            if (disposing && regionMenu != null) regionMenu.Dispose();
            base.Dispose(disposing);
        }
    }
}
