using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ScreenBlur
{
    /// <summary>
    /// The program after registration: one overlay per stored region, the five global shortcuts,
    /// the stacking repair timer and the control panel. Every change is saved at once.
    /// </summary>
    public sealed class ScreenBlurApplication : ApplicationContext, IMessageFilter
    {
        private const int MaximumRegions = 24;
        private readonly SettingsStore store;
        private readonly AppSettings settings;
        private readonly string settingsWarning;
        private readonly List<BlurOverlayForm> overlays = new List<BlurOverlayForm>();
        private readonly Action[] hotkeyActions;
        private readonly Timer stackTimer;
        private readonly ControlPanelForm panel;
        private string hotkeyError;
        private string saveError;
        private bool exited;

        public ScreenBlurApplication(SettingsStore store)
        {
            if (store == null) throw new ArgumentNullException("store");
            this.store = store;
            SettingsLoadResult loaded = store.Load();
            settings = loaded.Settings;
            settingsWarning = loaded.Warning;
            settings.Regions.RemoveAll(region => region == null);
            // Hotkey ids are the positions in this array plus one, in ShortcutSettings order. They
            // are registered on the panel's window, which lives as long as the application.
            hotkeyActions = new Action[] { DrawRegions, ClearRegions, ToggleLocked, ToggleVisible, ShowPanel };
            panel = new ControlPanelForm(this);
            foreach (BlurRegion region in settings.Regions) OpenOverlay(region);
            Application.AddMessageFilter(this);
            RegisterHotkeys();
            stackTimer = new Timer { Interval = 1000 };
            stackTimer.Tick += delegate { RestoreStacking(); };
            stackTimer.Start();
            panel.Show();
        }

        internal AppSettings Settings { get { return settings; } }

        /// <summary>
        /// The settings warning, refused shortcuts, a failed save and the overlays' errors, each
        /// distinct text once.
        /// </summary>
        internal string StatusText
        {
            get
            {
                List<string> messages = new List<string>();
                foreach (string message in new[] { settingsWarning, hotkeyError, saveError })
                {
                    if (!string.IsNullOrEmpty(message)) messages.Add(message);
                }
                foreach (BlurOverlayForm overlay in overlays)
                {
                    string error = overlay.BackdropError;
                    if (!string.IsNullOrEmpty(error) && !messages.Contains(error)) messages.Add(error);
                }
                return string.Join(" ", messages);
            }
        }

        public void DrawRegions()
        {
            AddRegions(RegionSelectorForm.SelectRegions(MaximumRegions - settings.Regions.Count));
        }

        internal void AddRegions(IEnumerable<Rectangle> rectangles)
        {
            foreach (Rectangle rectangle in rectangles)
            {
                BlurRegion region = new BlurRegion
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = "Region " + (settings.Regions.Count + 1),
                    X = rectangle.X,
                    Y = rectangle.Y,
                    Width = rectangle.Width,
                    Height = rectangle.Height
                };
                settings.Regions.Add(region);
                OpenOverlay(region);
            }
            Save();
        }

        public void ClearRegions()
        {
            foreach (BlurOverlayForm overlay in overlays) overlay.Dispose();
            overlays.Clear();
            settings.Regions.Clear();
            Save();
        }

        public void ToggleLocked()
        {
            settings.Locked = !settings.Locked;
            foreach (BlurOverlayForm overlay in overlays) overlay.SetLocked(settings.Locked);
            Save();
        }

        public void ToggleVisible()
        {
            settings.BlurVisible = !settings.BlurVisible;
            foreach (BlurOverlayForm overlay in overlays)
            {
                overlay.Visible = settings.BlurVisible;
                // Shown again by the user, so earlier failed repairs no longer count.
                if (settings.BlurVisible) overlay.ResetStackRepairAttempts();
            }
            Save();
        }

        public void ShowPanel()
        {
            panel.Show();
            if (panel.WindowState == FormWindowState.Minimized) panel.WindowState = FormWindowState.Normal;
            panel.BringToFront();
            panel.Activate();
        }

        public void SetEffect(BlurMode mode, int strength)
        {
            settings.Mode = mode;
            settings.Strength = Math.Max(1, Math.Min(100, strength));
            foreach (BlurOverlayForm overlay in overlays) overlay.SetEffect(settings.Mode, settings.Strength);
            Save();
        }

        /// <summary>
        /// Returns the validation message and changes nothing when a shortcut is invalid; otherwise
        /// saves the shortcuts and registers them again.
        /// </summary>
        public string SaveShortcuts(ShortcutSettings hotkeys)
        {
            string error;
            if (!hotkeys.TryValidate(out error)) return error;
            settings.Hotkeys = hotkeys.Copy();
            Save();
            RegisterHotkeys();
            return null;
        }

        /// <summary>
        /// Closes the overlays without removing their regions, releases the shortcuts and ends the
        /// message loop.
        /// </summary>
        public void Exit()
        {
            if (exited) return;
            exited = true;
            stackTimer.Dispose();
            Application.RemoveMessageFilter(this);
            UnregisterHotkeys();
            foreach (BlurOverlayForm overlay in overlays) overlay.Dispose();
            overlays.Clear();
            // The renderers are gone, so this thread's composition queue can shut down. The
            // program is ending, so a failure has nowhere to be shown.
            CompositionBlurRenderer.ShutdownDispatcherQueue();
            panel.Dispose();
            ExitThread();
        }

        public bool PreFilterMessage(ref Message message)
        {
            if (message.Msg != NativeMethods.WM_HOTKEY) return false;
            int id = message.WParam.ToInt32();
            if (id < 1 || id > hotkeyActions.Length) return false;
            hotkeyActions[id - 1]();
            return true;
        }

        private void OpenOverlay(BlurRegion region)
        {
            BlurOverlayForm overlay = new BlurOverlayForm(region, settings.Locked);
            overlay.SetEffect(settings.Mode, settings.Strength);
            overlay.RegionBoundsChanged += RegionBoundsChanged;
            overlay.RemoveRequested += RemoveRegion;
            overlay.BackdropStateChanged += delegate { panel.ShowState(); };
            overlays.Add(overlay);
            if (settings.BlurVisible) overlay.Show();
        }

        private void RegionBoundsChanged(string id, Rectangle bounds)
        {
            BlurRegion region = settings.Regions.Find(candidate => candidate.Id == id);
            if (region == null) return;
            region.X = bounds.X;
            region.Y = bounds.Y;
            region.Width = bounds.Width;
            region.Height = bounds.Height;
            Save();
        }

        private void RemoveRegion(string id)
        {
            BlurOverlayForm overlay = overlays.Find(candidate => candidate.RegionId == id);
            if (overlay != null)
            {
                overlays.Remove(overlay);
                overlay.Dispose();
            }
            settings.Regions.RemoveAll(candidate => candidate.Id == id);
            Save();
        }

        private void RegisterHotkeys()
        {
            string[] combos = { settings.Hotkeys.Draw, settings.Hotkeys.Clear, settings.Hotkeys.Lock,
                settings.Hotkeys.Visibility, settings.Hotkeys.Panel };
            List<string> refused = new List<string>();
            // All are released first, so a combo that moves to another action is free again.
            UnregisterHotkeys();
            for (int index = 0; index < combos.Length; index++)
            {
                // The combos are validated, so every part before the key is Ctrl, Alt or Shift and
                // the key is a letter or F1 to F11, which Keys names the same way.
                string[] parts = combos[index].Split('+');
                uint modifiers = 0;
                for (int part = 0; part < parts.Length - 1; part++)
                {
                    modifiers |= parts[part] == "Ctrl" ? NativeMethods.MOD_CONTROL :
                        parts[part] == "Alt" ? NativeMethods.MOD_ALT : NativeMethods.MOD_SHIFT;
                }
                Keys key = (Keys)Enum.Parse(typeof(Keys), parts[parts.Length - 1]);
                if (!NativeMethods.RegisterHotKey(panel.Handle, index + 1, modifiers, (uint)key))
                {
                    refused.Add(combos[index]);
                }
            }
            hotkeyError = refused.Count == 0 ? null : "Windows refused the shortcut " +
                string.Join(", ", refused) + ". Another program may be using it.";
            panel.ShowState();
        }

        private void UnregisterHotkeys()
        {
            for (int id = 1; id <= hotkeyActions.Length; id++)
            {
                NativeMethods.UnregisterHotKey(panel.Handle, id);
            }
        }

        private void RestoreStacking()
        {
            foreach (BlurOverlayForm overlay in overlays.ToArray())
            {
                if (overlay.Visible) overlay.RestoreTopmostOrder(false);
            }
        }

        private void Save()
        {
            try
            {
                store.Save(settings);
                saveError = null;
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is UnauthorizedAccessException)) throw;
                saveError = "Your settings could not be saved: " + ex.Message;
            }
            panel.ShowState();
        }
    }
}
