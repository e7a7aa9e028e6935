using System;
using System.Collections.Generic;

namespace ScreenBlur
{
    /// <summary>
    /// User-configurable global shortcuts, stored alongside the blur regions.
    /// Each value is a combo string such as Ctrl+Alt+B.
    /// </summary>
    public sealed class ShortcutSettings
    {
        public string Draw { get; set; }
        public string Clear { get; set; }
        public string Lock { get; set; }
        public string Visibility { get; set; }
        public string Panel { get; set; }

        /// <summary>
        /// Each default uses Ctrl+Alt with a distinct letter, so a fresh instance passes
        /// TryValidate.
        /// </summary>
        public ShortcutSettings()
        {
            Draw = "Ctrl+Alt+B";
            Clear = "Ctrl+Alt+K";
            Lock = "Ctrl+Alt+L";
            Visibility = "Ctrl+Alt+H";
            Panel = "Ctrl+Alt+O";
        }

        /// <summary>
        /// Strings are immutable, so copying the references gives an independent instance: changing
        /// a shortcut on the copy leaves the original unchanged.
        /// </summary>
        public ShortcutSettings Copy()
        {
            return new ShortcutSettings
            {
                Draw = Draw,
                Clear = Clear,
                Lock = Lock,
                Visibility = Visibility,
                Panel = Panel
            };
        }

        /// <summary>
        /// Validates every shortcut. F12 is reserved by Windows for debuggers,
        /// even with Control and Alt, so it is rejected.
        /// </summary>
        public bool TryValidate(out string error)
        {
            // The two arrays are parallel, with names[i] labelling values[i] in error messages, so
            // their orders must match.
            string[] names = { "Draw", "Clear", "Lock", "Visibility", "Panel" };
            string[] values = { Draw, Clear, Lock, Visibility, Panel };
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < values.Length; i++)
            {
                string value = values[i];
                // This check runs before the general pattern, which would also reject F12, so the
                // user gets the specific reason instead of the generic format message.
                if (value != null && value.EndsWith("+F12", StringComparison.Ordinal))
                {
                    error = names[i] + " shortcut cannot use F12 because Windows reserves it for debuggers. Use F1-F11 or A-Z.";
                    return false;
                }
                // The pattern fixes modifier order: Ctrl+Shift+F5 and Alt+Shift+Q pass, while
                // Shift+A, Alt+Ctrl+B and Ctrl+F13 fail. The longest accepted value,
                // Ctrl+Alt+Shift+F11, has 18 characters, so the length cap rejects nothing the
                // pattern would accept.
                if (value == null || value.Length > 20 ||
                    !System.Text.RegularExpressions.Regex.IsMatch(
                        value,
                        @"\A(?:Ctrl\+(?:Alt\+)?(?:Shift\+)?|Alt\+(?:Shift\+)?)(?:[A-Z]|F(?:[1-9]|1[01]))\z",
                        System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                {
                    error = names[i] + " shortcut must use Ctrl or Alt, optional Shift, then A-Z or F1-F11. Write modifiers in Ctrl+Alt+Shift order.";
                    return false;
                }
                // Validation stops at the first problem. On a duplicate, the later action in list
                // order is the one named: if Lock equals Draw, the error reports Lock.
                if (!seen.Add(value))
                {
                    error = names[i] + " shortcut duplicates another action.";
                    return false;
                }
            }
            error = null;
            return true;
        }
    }

    public sealed class AppSettings
    {
        public int Version { get; set; }
        public bool Locked { get; set; }
        public bool BlurVisible { get; set; }
        public BlurMode Mode { get; set; }
        public int Strength { get; set; }
        public ShortcutSettings Hotkeys { get; set; }
        public List<BlurRegion> Regions { get; set; }

        public AppSettings()
        {
            Version = 2;
            BlurVisible = true;
            Mode = BlurMode.Blur;
            Strength = 25;
            Hotkeys = new ShortcutSettings();
            Regions = new List<BlurRegion>();
        }

        /// <summary>
        /// A null Regions list stays null and null entries stay null. Every other entry is replaced
        /// by its own Copy, so the new list can be edited without touching the original list.
        /// </summary>
        public AppSettings Copy()
        {
            AppSettings copy = new AppSettings
            {
                Version = Version,
                Locked = Locked,
                BlurVisible = BlurVisible,
                Mode = Mode,
                Strength = Strength,
                Hotkeys = Hotkeys == null ? null : Hotkeys.Copy(),
                Regions = Regions == null ? null : new List<BlurRegion>()
            };
            if (Regions != null)
            {
                foreach (BlurRegion region in Regions)
                {
                    copy.Regions.Add(region == null ? null : region.Copy());
                }
            }
            return copy;
        }
    }

    /// <summary>
    /// Pairs loaded settings with an optional warning, and only the constructor sets them.
    /// </summary>
    public sealed class SettingsLoadResult
    {
        public AppSettings Settings { get; private set; }
        public string Warning { get; private set; }

        public SettingsLoadResult(AppSettings settings, string warning)
        {
            Settings = settings;
            Warning = warning;
        }
    }
}
