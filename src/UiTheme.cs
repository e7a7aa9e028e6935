/*
 * Holds the dark palette and the font, button and shape helpers used by the forms. Bundled font
 * files are loaded once into a private collection when the class is first used. TextFont and
 * MonoFont look for a preferred family there first, then among installed fonts, then fall back to
 * a named system family. StyleButton applies flat colours and records the primary flag on
 * ThemeButton, and ThemeBadge paints a bordered rounded rectangle built by RoundedRectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScreenBlur {
  internal static class UiTheme {
    internal static readonly Color Background = Color.FromArgb(10, 11, 13);
    internal static readonly Color Surface = Color.FromArgb(18, 19, 26);
    internal static readonly Color Foreground = Color.FromArgb(245, 245, 247);
    internal static readonly Color Muted = Color.FromArgb(174, 182, 195);
    internal static readonly Color Border = Color.FromArgb(65, 74, 88);
    internal static readonly Color Accent = Color.FromArgb(101, 217, 232);
    internal static readonly Color Error = Color.FromArgb(255, 173, 160);
    private static readonly PrivateFontCollection BundledFonts =
      LoadBundledFonts();

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int AddFontResourceEx(string fileName, uint flags,
      IntPtr reserved);

    /// <summary>
    /// Missing files are skipped and files that fail to load are ignored, so the collection may end
    /// up empty. Each file is registered with GDI and also added to the collection.
    /// </summary>
    private static PrivateFontCollection LoadBundledFonts() {
      PrivateFontCollection collection = new PrivateFontCollection();
      string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "assets", "fonts");
      string[] names = {
        "SpaceGrotesk-Regular.ttf", "SpaceGrotesk-Bold.ttf",
        "JetBrainsMono-Regular.ttf"
      };
      foreach (string name in names) {
        string path = Path.Combine(folder, name);
        if (!File.Exists(path)) continue;
        try {
          AddFontResourceEx(path, 0x10, IntPtr.Zero);
          collection.AddFontFile(path);
        } catch (Exception) {
          // Missing or invalid bundled faces retain the installed substitute.
        }
      }
      return collection;
    }

    /// <summary>
    /// Each call returns a new Font that the caller must dispose, as SignupForm does.
    /// </summary>
    internal static Font TextFont(float size, FontStyle style) {
      return LocalFont("Space Grotesk", "Segoe UI", size, style);
    }

    internal static Font MonoFont(float size) {
      return LocalFont("JetBrains Mono", "Consolas", size, FontStyle.Regular);
    }

    /// <summary>
    /// Uses the control's own Graphics once its handle exists, so measurement matches its device.
    /// NoPrefix keeps an ampersand literal.
    /// </summary>
    internal static Size MeasureControlText(Control control, string text) {
      TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
      if (!control.IsHandleCreated) {
        return TextRenderer.MeasureText(text, control.Font, Size.Empty, flags);
      }
      using (Graphics graphics = control.CreateGraphics()) {
        return TextRenderer.MeasureText(graphics, text, control.Font,
          Size.Empty, flags);
      }
    }

    /// <summary>
    /// A bundled family with the requested style wins, then an installed family whose resolved name
    /// matches ignoring case, then the fallback name. A family name that is not installed throws
    /// ArgumentException, which is ignored so the fallback applies.
    /// </summary>
    private static Font LocalFont(string preferred, string fallback,
      float size, FontStyle style) {
      foreach (FontFamily family in BundledFonts.Families) {
        if (String.Equals(family.Name, preferred,
          StringComparison.OrdinalIgnoreCase) &&
          family.IsStyleAvailable(style)) {
          return new Font(family, size, style, GraphicsUnit.Point);
        }
      }
      try {
        using (FontFamily family=new FontFamily(preferred)) {
          if (String.Equals(family.Name,preferred,
            StringComparison.OrdinalIgnoreCase) &&
            family.IsStyleAvailable(style)) {
            return new Font(family,size,style,GraphicsUnit.Point);
          }
        }
      } catch (ArgumentException) {}
      return new Font(fallback,size,style,GraphicsUnit.Point);
    }

    /// <summary>
    /// Primary buttons take the accent fill with dark text and an accent border. Secondary ones use
    /// the surface colour with the neutral border.
    /// </summary>
    internal static void StyleButton(Button button, bool primary) {
      button.AutoSize = true;
      button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
      button.MinimumSize = new Size(72, 32);
      button.Padding = new Padding(10, 4, 10, 4);
      button.Margin = new Padding(0, 0, 6, 0);
      button.FlatStyle = FlatStyle.Flat;
      button.FlatAppearance.BorderSize = 1;
      button.FlatAppearance.BorderColor = primary ? Accent : Border;
      button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(
        136, 231, 243) : Color.FromArgb(36, 42, 53);
      button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(
        72, 181, 197) : Color.FromArgb(47, 58, 71);
      button.BackColor = primary ? Accent : Surface;
      button.ForeColor = primary ? Background : Foreground;
      button.UseVisualStyleBackColor = false;
      button.Cursor = Cursors.Hand;
      ThemeButton themed = button as ThemeButton;
      if (themed != null) themed.Primary = primary;
    }

    /// <summary>
    /// The diameter is clamped to the shorter side so corners never overlap: radius 8 on a 10 by 30
    /// rectangle gives diameter 10. The arcs run clockwise from the top-left, and the caller owns
    /// the path.
    /// </summary>
    internal static GraphicsPath RoundedRectangle(RectangleF bounds,
      float radius) {
      GraphicsPath path = new GraphicsPath();
      float diameter = Math.Min(radius * 2, Math.Min(bounds.Width,
        bounds.Height));
      path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
      path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter,
        270, 90);
      path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter,
        diameter, 0, 90);
      path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter,
        90, 90);
      path.CloseFigure();
      return path;
    }
  }

  /// <summary>
  /// A button styled by UiTheme.StyleButton, which records whether it is the primary action.
  /// </summary>
  internal sealed class ThemeButton : Button {
    internal bool Primary { get; set; }
  }

  internal sealed class ThemeBadge : Label {
    /// <summary>
    /// User painting with double buffering lets OnPaint draw the whole badge without flicker. With
    /// mnemonics off, ampersands render literally.
    /// </summary>
    internal ThemeBadge() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
        ControlStyles.OptimizedDoubleBuffer, true);
      UseMnemonic = false;
    }

    protected override void OnPaint(PaintEventArgs e) {
      // Clearing with the parent's colour hides the pixels outside the rounded corners.
      e.Graphics.Clear(Parent == null ? UiTheme.Background : Parent.BackColor);
      if (Width < 2 || Height < 2) return;
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      // The half-pixel inset keeps the one-pixel outline on whole pixels. The corner radius scales
      // with DPI, so 5 at 96 DPI becomes 7.5 at 144.
      using (GraphicsPath shape = UiTheme.RoundedRectangle(
        new RectangleF(0.5f, 0.5f, Width - 1, Height - 1),
        5f * e.Graphics.DpiX / 96f)) {
        using (Brush fill = new SolidBrush(UiTheme.Surface))
        using (Pen pen = new Pen(UiTheme.Border)) {
          e.Graphics.FillPath(fill, shape);
          e.Graphics.DrawPath(pen, shape);
        }
      }
      TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
        ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
        TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
  }
}
