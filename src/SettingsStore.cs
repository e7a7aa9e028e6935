using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ScreenBlur
{
    /// <summary>
    /// Keeps the settings and regions in settings.json, in the same data folder as
    /// registration.json.
    /// </summary>
    public sealed class SettingsStore
    {
        public string SettingsPath { get; private set; }

        public SettingsStore(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new ArgumentException("A settings folder is required.", "directory");
            }
            SettingsPath = Path.Combine(Path.GetFullPath(directory), "settings.json");
        }

        /// <summary>
        /// A missing file gives the defaults with no warning. A file that cannot be read or parsed
        /// gives the defaults and a warning, and stored shortcuts that fail validation are replaced
        /// by the default shortcuts, with the validation message as the warning.
        /// </summary>
        public SettingsLoadResult Load()
        {
            if (!File.Exists(SettingsPath)) return new SettingsLoadResult(new AppSettings(), null);
            AppSettings settings;
            try
            {
                string json = File.ReadAllText(SettingsPath, Encoding.UTF8);
                settings = new JavaScriptSerializer().Deserialize<AppSettings>(json);
                if (settings == null) throw new InvalidDataException("The settings file is empty.");
            }
            catch (Exception ex)
            {
                // The serializer reports malformed JSON and mistyped values with several exception
                // types, so every failure to read or parse is treated the same way.
                return new SettingsLoadResult(new AppSettings(),
                    "Your settings could not be read, so the defaults are in use: " + ex.Message);
            }
            if (settings.Regions == null) settings.Regions = new List<BlurRegion>();
            if (settings.Hotkeys == null) settings.Hotkeys = new ShortcutSettings();
            string error;
            if (!settings.Hotkeys.TryValidate(out error))
            {
                settings.Hotkeys = new ShortcutSettings();
                return new SettingsLoadResult(settings, error);
            }
            return new SettingsLoadResult(settings, null);
        }

        public void Save(AppSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, new JavaScriptSerializer().Serialize(settings),
                Encoding.UTF8);
        }
    }
}
