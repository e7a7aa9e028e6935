/*
 * Drives the whole application on the form thread against a throwaway data folder, checking the
 * open overlay forms, the panel's controls and what was written to disk. WithApplication builds
 * the application on that folder, draws two regions, pumps messages and runs one test. It then
 * exits the application even when the test fails, and checks that no overlay or panel form is left
 * open. Stored reads the file back through a new store, so each assertion sees persisted state
 * rather than the application's memory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ScreenBlur.Tests
{
    public class ScreenBlurApplicationTests
    {
        private static List<BlurOverlayForm> Overlays()
        {
            // Reads Application.OpenForms on every call, so a closed overlay drops out of the list
            // at once.
            return Application.OpenForms.OfType<BlurOverlayForm>().ToList();
        }

        private static AppSettings Stored(TempFolder folder)
        {
            // A missing file loads as defaults rather than failing, so a write that never happened
            // shows up as default values here.
            return new SettingsStore(folder.Path).Load().Settings;
        }

        /// <summary>
        /// Runs the application as the start creates it on the test's own data folder, with two
        /// regions drawn, and exits it afterwards.
        /// </summary>
        private static void WithApplication(Action<ScreenBlurApplication, TempFolder> test)
        {
            using (var folder = new TempFolder()) Ui.Run(() =>
            {
                var application = new ScreenBlurApplication(new SettingsStore(folder.Path));
                try
                {
                    application.AddRegions(new[] { new Rectangle(10, 20, 200, 100), new Rectangle(400, 300, 120, 80) });
                    // Lets the new overlays process their pending show and layout messages before
                    // the test inspects them.
                    Application.DoEvents();
                    test(application, folder);
                }
                finally
                {
                    application.Exit();
                }
                // Reached only when the test returned normally; a failing test's exception
                // propagates after Exit has run.
                Assert.Empty(Overlays());
                Assert.Null(Application.OpenForms["ScreenBlurPanel"]);
            });
        }

        [Fact]
        public void DrawnRegionsBecomeStoredOverlaysUntilRemovedOrCleared()
        {
            WithApplication((application, folder) =>
            {
                List<BlurOverlayForm> overlays = Overlays();
                Assert.Equal(2, overlays.Count);
                Assert.All(overlays, overlay => Assert.True(overlay.Visible));
                List<BlurRegion> regions = Stored(folder).Regions;
                // Regions are named in drawing order: Region 1 for the first rectangle and Region
                // 2 for the second.
                Assert.Equal(new[] { "Region 1", "Region 2" }, regions.Select(region => region.Name));
                Assert.Equal(new Rectangle(400, 300, 120, 80), regions[1].ToRectangle());

                BlurOverlayForm second = overlays.Single(overlay => overlay.RegionId == regions[1].Id);
                // Moving the second overlay from (400, 300) to (450, 320) must be saved with its
                // 120 by 80 size unchanged.
                second.Location = new Point(450, 320);
                Application.DoEvents();
                Assert.Equal(new Rectangle(450, 320, 120, 80), Stored(folder).Regions[1].ToRectangle());

                Ui.ClickRemoveRegion(second);
                // Removal takes out only the clicked overlay's region, so the remaining overlay
                // and the stored list both hold the first region's id.
                Assert.Equal(regions[0].Id, Overlays().Single().RegionId);
                Assert.Equal(regions[0].Id, Stored(folder).Regions.Single().Id);

                application.ClearRegions();
                Assert.Empty(Overlays());
                Assert.Empty(Stored(folder).Regions);
            });
        }

        [Fact]
        public void LockAndVisibilityFlipOverlaysAndStoredFlags()
        {
            WithApplication((application, folder) =>
            {
                // The Lock shortcut is the third; Windows posts WM_HOTKEY with its id.
                var hotkey = Message.Create(IntPtr.Zero, NativeMethods.WM_HOTKEY, new IntPtr(3), IntPtr.Zero);
                // PreFilterMessage returning true means the message is consumed and is not
                // dispatched any further.
                Assert.True(application.PreFilterMessage(ref hotkey));
                Assert.All(Overlays(), overlay => Assert.True(overlay.IsLocked));
                Assert.True(Stored(folder).Locked);

                var panel = Application.OpenForms["ScreenBlurPanel"];
                Ui.Find<Button>(panel, "HideRegions").PerformClick();
                Assert.All(Overlays(), overlay => Assert.False(overlay.Visible));
                Assert.False(Stored(folder).BlurVisible);
                Assert.Equal("Show", Ui.Find<Button>(panel, "HideRegions").Text);

                // Calling the toggles directly reverses both earlier changes, and each reversal is
                // saved again.
                application.ToggleVisible();
                application.ToggleLocked();
                Assert.All(Overlays(), overlay => Assert.True(overlay.Visible && !overlay.IsLocked));
                AppSettings stored = Stored(folder);
                Assert.True(stored.BlurVisible && !stored.Locked);
            });
        }

        [Fact]
        public void PanelAppliesEffectsAndRefusesInvalidShortcuts()
        {
            WithApplication((application, folder) =>
            {
                var panel = Application.OpenForms["ScreenBlurPanel"];
                // Blur needs Windows' compositor, so here every overlay reports it missing.
                Assert.All(Overlays(), overlay => Assert.Contains("Desktop Acrylic", overlay.BackdropError));

                // Index 1 is stored as Pixelate, and after the switch every overlay's backdrop
                // error is empty.
                Ui.Find<ComboBox>(panel, "Effect").SelectedIndex = 1;
                Ui.Find<NumericUpDown>(panel, "Strength").Value = 70;

                Assert.All(Overlays(), overlay => Assert.True(string.IsNullOrEmpty(overlay.BackdropError)));
                AppSettings stored = Stored(folder);
                Assert.Equal(BlurMode.Pixelate, stored.Mode);
                Assert.Equal(70, stored.Strength);

                Ui.Find<TextBox>(panel, "ShortcutDraw").Text = "Ctrl+Alt+F12";
                Ui.Find<Button>(panel, "SaveShortcuts").PerformClick();

                // The refused combo leaves the stored Draw shortcut at Ctrl+Alt+B; only the status
                // label reports the problem.
                Assert.StartsWith("Draw shortcut cannot use F12", Ui.Find<Label>(panel, "PanelStatus").Text);
                Assert.Equal("Ctrl+Alt+B", Stored(folder).Hotkeys.Draw);

                Ui.Find<TextBox>(panel, "ShortcutDraw").Text = "Alt+Shift+F5";
                Ui.Find<Button>(panel, "SaveShortcuts").PerformClick();

                // An empty status label is what signals an accepted save.
                Assert.Equal("", Ui.Find<Label>(panel, "PanelStatus").Text);
                Assert.Equal("Alt+Shift+F5", Stored(folder).Hotkeys.Draw);

                // Handing one action's combo to another frees it before it is registered again.
                Ui.Find<TextBox>(panel, "ShortcutDraw").Text = "Ctrl+Alt+K";
                // Both boxes change before a single save, so Draw gives up Alt+Shift+F5 in the
                // same save that hands it to Clear.
                Ui.Find<TextBox>(panel, "ShortcutClear").Text = "Alt+Shift+F5";
                Ui.Find<Button>(panel, "SaveShortcuts").PerformClick();

                Assert.Equal("", Ui.Find<Label>(panel, "PanelStatus").Text);
            });
        }
    }
}
