/*
 * Tests that shortcut validation names the offending action in its message, and that the settings
 * store round-trips values through disk. They also test that a corrupt settings file, or one with
 * bad shortcuts, loads with a warning. In the corrupt case the loaded settings are defaults; with
 * bad shortcuts the other fields are kept.
 */
using System.IO;
using Xunit;

namespace ScreenBlur.Tests
{
    public class ShortcutSettingsTests
    {
        /// <summary>
        /// Asserts that validation fails and hands back its message, so each case can compare the
        /// exact text.
        /// </summary>
        private static string Error(ShortcutSettings shortcuts)
        {
            string error;
            Assert.False(shortcuts.TryValidate(out error));
            return error;
        }

        [Fact]
        public void DefaultsPassAndEachBrokenRuleNamesItsShortcut()
        {
            string error;
            Assert.True(new ShortcutSettings().TryValidate(out error));
            Assert.Null(error);

            // F12 gets its own message rather than the general pattern message.
            Assert.Equal("Lock shortcut cannot use F12 because Windows reserves it for debuggers. Use F1-F11 or A-Z.",
                Error(new ShortcutSettings { Lock = "Ctrl+Alt+F12" }));
            const string pattern = " shortcut must use Ctrl or Alt, optional Shift, then A-Z or F1-F11. Write modifiers in Ctrl+Alt+Shift order.";
            // The keys are valid, but Alt comes before Ctrl, which breaks the required modifier
            // order.
            Assert.Equal("Draw" + pattern, Error(new ShortcutSettings { Draw = "Alt+Ctrl+B" }));
            // A lowercase letter fails, so the letter must be uppercase A-Z.
            Assert.Equal("Panel" + pattern, Error(new ShortcutSettings { Panel = "Ctrl+Alt+o" }));
            // Ctrl+Alt+B is the default Draw shortcut (see the last test), so giving it to
            // Visibility collides.
            Assert.Equal("Visibility shortcut duplicates another action.",
                Error(new ShortcutSettings { Visibility = "Ctrl+Alt+B" }));
        }
    }

    public class SettingsStoreTests
    {
        [Fact]
        public void SavedSettingsLoadBack()
        {
            using (var folder = new TempFolder())
            {
                // The negative X checks that off-screen region coordinates survive saving.
                var saved = new AppSettings { Locked = true, BlurVisible = false, Mode = BlurMode.Pixelate, Strength = 70 };
                saved.Hotkeys.Draw = "Alt+Shift+F5";
                saved.Regions.Add(new BlurRegion { Id = "r1", Name = "Region 1", X = -40, Y = 10, Width = 300, Height = 200 });
                new SettingsStore(folder.Path).Save(saved);

                // A new store instance makes the values come from the file, not from the saving
                // instance.
                SettingsLoadResult loaded = new SettingsStore(folder.Path).Load();

                Assert.Null(loaded.Warning);
                Assert.True(loaded.Settings.Locked);
                Assert.False(loaded.Settings.BlurVisible);
                Assert.Equal(BlurMode.Pixelate, loaded.Settings.Mode);
                Assert.Equal(70, loaded.Settings.Strength);
                Assert.Equal("Alt+Shift+F5", loaded.Settings.Hotkeys.Draw);
                Assert.Equal(new System.Drawing.Rectangle(-40, 10, 300, 200), loaded.Settings.Regions[0].ToRectangle());
            }
        }

        [Fact]
        public void CorruptFileOrBadShortcutsGiveDefaultsWithAWarning()
        {
            using (var folder = new TempFolder())
            {
                var store = new SettingsStore(folder.Path);
                // With no settings file yet, Load gives no warning.
                Assert.Null(store.Load().Warning);
                Directory.CreateDirectory(folder.Path);
                // Truncated JSON that cannot parse.
                File.WriteAllText(store.SettingsPath, "{\"Locked\":tru");

                SettingsLoadResult corrupt = store.Load();

                Assert.StartsWith("Your settings could not be read, so the defaults are in use", corrupt.Warning);
                Assert.False(corrupt.Settings.Locked);
                Assert.Empty(corrupt.Settings.Regions);

                // The JSON is well formed but Draw uses F12, so only the shortcuts are invalid.
                File.WriteAllText(store.SettingsPath,
                    "{\"Locked\":true,\"Hotkeys\":{\"Draw\":\"Ctrl+Alt+F12\",\"Clear\":\"Ctrl+Alt+K\"," +
                    "\"Lock\":\"Ctrl+Alt+L\",\"Visibility\":\"Ctrl+Alt+H\",\"Panel\":\"Ctrl+Alt+O\"}}");

                SettingsLoadResult badShortcuts = store.Load();

                Assert.StartsWith("Draw shortcut cannot use F12", badShortcuts.Warning);
                // Locked stays true, but the Draw shortcut falls back to its default.
                Assert.True(badShortcuts.Settings.Locked);
                Assert.Equal("Ctrl+Alt+B", badShortcuts.Settings.Hotkeys.Draw);
            }
        }
    }
}
