using System;
using System.Drawing;
using System.Windows.Forms;

namespace ScreenBlur {
  /// <summary>
  /// Control panel for the blur regions, opened at start and by the Panel shortcut. Closing it only
  /// hides it; Exit ends the program.
  /// </summary>
  public sealed class ControlPanelForm : Form {
    private readonly ScreenBlurApplication application;
    private readonly Font textFont;
    private readonly Font titleFont;
    private readonly Font monoFont;
    private readonly ThemeBadge badge;
    private readonly Button lockButton;
    private readonly Button visibilityButton;
    private readonly ComboBox effect;
    private readonly NumericUpDown strength;
    private readonly TextBox[] shortcutFields;
    private readonly Label status;
    private string shortcutMessage;
    private bool showingState;

    internal ControlPanelForm(ScreenBlurApplication application) {
      this.application = application;
      textFont = UiTheme.TextFont(10, FontStyle.Regular);
      titleFont = UiTheme.TextFont(16, FontStyle.Bold);
      monoFont = UiTheme.MonoFont(10);
      Text = "Screen Blur";
      Name = "ScreenBlurPanel";
      AccessibleName = "Screen Blur control panel";
      Font = textFont;
      BackColor = UiTheme.Background;
      ForeColor = UiTheme.Foreground;
      StartPosition = FormStartPosition.CenterScreen;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      AutoScaleDimensions = new SizeF(96, 96);
      AutoScaleMode = AutoScaleMode.Dpi;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      var layout = new TableLayoutPanel {
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 1, Padding = new Padding(22)
      };
      Controls.Add(layout);
      Label heading = Paragraph("Screen Blur", "PanelTitle", UiTheme.Foreground);
      heading.Font = titleFont;
      layout.Controls.Add(heading);
      badge = new ThemeBadge { Name = "PanelState", ForeColor = UiTheme.Muted,
        Margin = new Padding(0, 0, 0, 12) };
      layout.Controls.Add(badge);

      var actions = Row();
      Button draw = ActionButton(actions, "DrawRegions", "Draw regions", true);
      draw.Click += (_, __) => application.DrawRegions();
      ActionButton(actions, "ClearRegions", "Clear", false).Click +=
        (_, __) => application.ClearRegions();
      lockButton = ActionButton(actions, "LockRegions", "Lock", false);
      lockButton.Click += (_, __) => application.ToggleLocked();
      visibilityButton = ActionButton(actions, "HideRegions", "Hide", false);
      visibilityButton.Click += (_, __) => application.ToggleVisible();
      layout.Controls.Add(actions);

      var effectRow = Row();
      effectRow.Controls.Add(Caption("Effect"));
      effect = new ComboBox { Name = "Effect", AccessibleName = "Effect",
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 110,
        BackColor = UiTheme.Surface, ForeColor = UiTheme.Foreground,
        FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 12, 0) };
      effect.Items.AddRange(new object[] { "Blur", "Pixelate" });
      effectRow.Controls.Add(effect);
      effectRow.Controls.Add(Caption("Strength"));
      strength = new NumericUpDown { Name = "Strength", AccessibleName = "Strength",
        Minimum = 1, Maximum = 100, Width = 64, BackColor = UiTheme.Surface,
        ForeColor = UiTheme.Foreground };
      effectRow.Controls.Add(strength);
      layout.Controls.Add(effectRow);
      effect.SelectedIndexChanged += ApplyEffect;
      strength.ValueChanged += ApplyEffect;

      layout.Controls.Add(Paragraph("Shortcuts", "ShortcutsLabel", UiTheme.Foreground));
      var shortcuts = new TableLayoutPanel { AutoSize = true, ColumnCount = 2,
        Margin = new Padding(0, 0, 0, 12) };
      string[] names = { "Draw", "Clear", "Lock", "Visibility", "Panel" };
      string[] labels = { "Draw regions", "Clear", "Lock or unlock", "Hide or show",
        "Open this panel" };
      ShortcutSettings hotkeys = application.Settings.Hotkeys;
      string[] values = { hotkeys.Draw, hotkeys.Clear, hotkeys.Lock, hotkeys.Visibility,
        hotkeys.Panel };
      shortcutFields = new TextBox[names.Length];
      for (int i = 0; i < names.Length; i++) {
        shortcuts.Controls.Add(Caption(labels[i]), 0, i);
        shortcutFields[i] = new TextBox { Name = "Shortcut" + names[i],
          AccessibleName = labels[i] + " shortcut", Text = values[i], Font = monoFont,
          Width = 190, MaxLength = 20, BackColor = UiTheme.Surface,
          ForeColor = UiTheme.Foreground, BorderStyle = BorderStyle.FixedSingle,
          Margin = new Padding(0, 0, 0, 6) };
        shortcuts.Controls.Add(shortcutFields[i], 1, i);
      }
      layout.Controls.Add(shortcuts);
      var shortcutActions = Row();
      ActionButton(shortcutActions, "SaveShortcuts", "Save shortcuts", false).Click += SaveShortcuts;
      layout.Controls.Add(shortcutActions);

      status = Paragraph("", "PanelStatus", UiTheme.Error);
      status.AccessibleRole = AccessibleRole.StaticText;
      layout.Controls.Add(status);
      var exitRow = Row();
      ActionButton(exitRow, "ExitScreenBlur", "Exit", false).Click += (_, __) => application.Exit();
      layout.Controls.Add(exitRow);
      ShowState();
    }

    private Label Paragraph(string text, string name, Color color) {
      return new Label { Text = text, Name = name, AccessibleName = text,
        AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = color,
        Margin = new Padding(0, 0, 0, 12) };
    }

    private static Label Caption(string text) {
      return new Label { Text = text, AutoSize = true, ForeColor = UiTheme.Muted,
        Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 8, 0) };
    }

    private static FlowLayoutPanel Row() {
      return new FlowLayoutPanel { AutoSize = true, WrapContents = false,
        Margin = new Padding(0, 0, 0, 12) };
    }

    private static Button ActionButton(FlowLayoutPanel row, string name, string text,
      bool primary) {
      var button = new ThemeButton { Name = name, AccessibleName = text, Text = text };
      UiTheme.StyleButton(button, primary);
      row.Controls.Add(button);
      return button;
    }

    /// <summary>
    /// Shows the application's current state. The shortcut fields are left alone, so a change the
    /// user is still typing is kept.
    /// </summary>
    internal void ShowState() {
      AppSettings settings = application.Settings;
      // Setting the effect controls here raises their change events; the flag keeps that from
      // being applied and saved again.
      showingState = true;
      effect.SelectedIndex = settings.Mode == BlurMode.Pixelate ? 1 : 0;
      strength.Value = Math.Max(1, Math.Min(100, settings.Strength));
      showingState = false;
      lockButton.Text = settings.Locked ? "Unlock" : "Lock";
      lockButton.AccessibleName = lockButton.Text;
      visibilityButton.Text = settings.BlurVisible ? "Hide" : "Show";
      visibilityButton.AccessibleName = visibilityButton.Text;
      badge.Text = settings.Regions.Count + (settings.Regions.Count == 1 ? " region" : " regions") +
        (settings.Locked ? " | locked" : " | editable") +
        (settings.BlurVisible ? " | shown" : " | hidden");
      Size text = UiTheme.MeasureControlText(badge, badge.Text);
      badge.Size = new Size(text.Width + 20, text.Height + 10);
      string message = application.StatusText;
      if (!string.IsNullOrEmpty(shortcutMessage)) {
        message = string.IsNullOrEmpty(message) ? shortcutMessage :
          shortcutMessage + " " + message;
      }
      status.Text = message;
      status.AccessibleName = message;
    }

    private void ApplyEffect(object sender, EventArgs e) {
      if (showingState) return;
      application.SetEffect(effect.SelectedIndex == 1 ? BlurMode.Pixelate : BlurMode.Blur,
        (int)strength.Value);
    }

    private void SaveShortcuts(object sender, EventArgs e) {
      var hotkeys = new ShortcutSettings {
        Draw = shortcutFields[0].Text, Clear = shortcutFields[1].Text,
        Lock = shortcutFields[2].Text, Visibility = shortcutFields[3].Text,
        Panel = shortcutFields[4].Text
      };
      shortcutMessage = application.SaveShortcuts(hotkeys);
      ShowState();
    }

    /// <summary>
    /// Closing by the user only hides the panel, because the regions keep running; Exit disposes
    /// it instead.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
      if (e.CloseReason == CloseReason.UserClosing) {
        e.Cancel = true;
        Hide();
      }
      base.OnFormClosing(e);
    }

    /// <summary>
    /// Fonts are freed after base disposal since controls used them until then.
    /// </summary>
    protected override void Dispose(bool disposing) {
      base.Dispose(disposing);
      if (disposing) {
        textFont.Dispose();
        titleFont.Dispose();
        monoFont.Dispose();
      }
    }
  }
}
