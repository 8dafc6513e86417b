using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace XPNetwork
{
    internal sealed class TrayContext : ApplicationContext
    {
        private readonly NotifyIcon tray;
        private readonly NetworkPopup popup;
        private readonly System.Windows.Forms.Timer refreshTimer;
        private readonly System.Windows.Forms.Timer configTimer;
        private readonly Icon connectedIcon;
        private readonly Icon disconnectedIcon;
        private FileSystemWatcher configWatcher;
        private AppConfig config;
        private bool refreshing;

        public TrayContext()
        {
            EnsureConfig();
            config = AppConfig.Load();
            connectedIcon = new Icon(Path.Combine(ProductInfo.BaseDirectory, "Assets", "connected.ico"));
            disconnectedIcon = new Icon(Path.Combine(ProductInfo.BaseDirectory, "Assets", "disconnected.ico"));
            popup = new NetworkPopup(SkinDefinition.Load(config.Skin));
            popup.ApplyDisplay(config);
            popup.RefreshRequested = RefreshStatus;
            // ConfigChanged marshals through the popup's handle, so it is created before the
            // popup is first shown.
            _ = popup.Handle;

            ContextMenu menu = new ContextMenu();
            menu.MenuItems.Add(new MenuItem("Settings", delegate { OpenSettings(); }));
            menu.MenuItems.Add(new MenuItem("Network Connections",
                delegate
                {
                    Process.Start(new ProcessStartInfo("ncpa.cpl") { UseShellExecute = true });
                }));
            menu.MenuItems.Add(new MenuItem("Refresh", delegate { RefreshStatus(); }));
            menu.MenuItems.Add(new MenuItem("Exit XP Network", delegate { ExitApplication(); }));

            tray = new NotifyIcon
            {
                Icon = disconnectedIcon,
                Text = "XP Network: Checking connection...",
                Visible = true,
                ContextMenu = menu
            };
            tray.MouseClick += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    TogglePopup();
                }
            };

            refreshTimer = new System.Windows.Forms.Timer();
            refreshTimer.Interval = 10000;
            refreshTimer.Tick += delegate { RefreshStatus(); };
            refreshTimer.Start();

            configTimer = new System.Windows.Forms.Timer();
            configTimer.Interval = 250;
            configTimer.Tick += delegate
            {
                configTimer.Stop();
                ReloadConfig();
            };
            WatchConfig();
            RefreshStatus();
        }

        private void EnsureConfig()
        {
            if (!File.Exists(ProductInfo.ConfigPath))
            {
                new AppConfig().Save();
            }
        }

        private void WatchConfig()
        {
            configWatcher = new FileSystemWatcher(ProductInfo.BaseDirectory,
                Path.GetFileName(ProductInfo.ConfigPath));
            // CreationTime and FileName cover editors that save by writing a new file and renaming
            // it over the old one.
            configWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                | NotifyFilters.CreationTime;
            configWatcher.Changed += ConfigChanged;
            configWatcher.Created += ConfigChanged;
            // A rename has different event arguments, so it is forwarded with nulls; ConfigChanged
            // ignores both arguments.
            configWatcher.Renamed += delegate { ConfigChanged(null, null); };
            configWatcher.EnableRaisingEvents = true;
        }

        private void ConfigChanged(object sender, FileSystemEventArgs e)
        {
            if (popup.IsDisposed)
            {
                return;
            }
            try
            {
                // Watcher events arrive on a thread-pool thread; marshalling through the popup's
                // handle keeps the WinForms timer on the UI thread. Failures while the popup is
                // closing are swallowed.
                popup.BeginInvoke((MethodInvoker)delegate
                {
                    // Restarting the timer debounces bursts of change events: a reload happens
                    // only after 250 ms pass with no further event.
                    configTimer.Stop();
                    configTimer.Start();
                });
            }
            catch
            {}
        }

        private void ReloadConfig()
        {
            config = AppConfig.Load();
            popup.ApplySkin(SkinDefinition.Load(config.Skin));
            popup.ApplyDisplay(config);
        }

        private void OpenSettings()
        {
            string path = Path.Combine(ProductInfo.BaseDirectory, "Settings.exe");
            if (!File.Exists(path))
            {
                MessageBox.Show("Settings.exe was not found.",
                    "XP Network", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Process.Start(new ProcessStartInfo(path)
            {
                WorkingDirectory = ProductInfo.BaseDirectory,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// async void so timer ticks and menu items can call it directly; the refreshing flag drops
        /// overlapping calls instead of queueing them.
        /// </summary>
        private async void RefreshStatus()
        {
            if (refreshing)
            {
                return;
            }
            refreshing = true;
            try
            {
                // The snapshot is read off the UI thread; the code after the await resumes on the
                // UI thread, so the controls can be touched there.
                NetworkSnapshot snapshot = await Task.Run(() => NetworkSnapshot.Read());
                popup.Apply(snapshot);
                tray.Icon = snapshot.Connected ? connectedIcon : disconnectedIcon;
                string text = snapshot.Connected
                    ? "Connected to " + snapshot.PrimaryNetwork
                    : "XP Network: Not connected";
                // NotifyIcon.Text is limited to 63 characters and throws beyond that, so the text
                // is cut, e.g. a 70-character network name keeps its first 63 characters.
                tray.Text = text.Length > 63 ? text.Substring(0, 63) : text;
            }
            catch (Exception error)
            {
                tray.Text = "XP Network: Status unavailable";
                popup.ApplyError(error.Message);
            }
            finally
            {
                refreshing = false;
            }
        }

        private void TogglePopup()
        {
            // Clicks are ignored while a full-screen window is in front, so the popup does not
            // jump over games or videos.
            if (config.HideFullscreen && FullscreenDetector.Active())
            {
                return;
            }
            if (popup.Visible)
            {
                popup.Hide();
                return;
            }
            // The refresh runs in the background; the popup opens at once with the last values and
            // updates when the new snapshot arrives.
            RefreshStatus();
            Screen screen = Screen.PrimaryScreen;
            // "Primary Monitor" and empty both mean the primary screen; a device name that no
            // longer exists falls back to it as well.
            if (!string.IsNullOrEmpty(config.DisplayDevice)
                && config.DisplayDevice != "Primary Monitor")
            {
                screen = Screen.AllScreens.FirstOrDefault(delegate(Screen sc) {
                    return sc.DeviceName == config.DisplayDevice;
                }) ?? Screen.PrimaryScreen;
            }
            Rectangle area = screen.WorkingArea;
            int distance = config.CustomDistance ? config.EdgeDistance : 0;
            // Default placement is bottom, centered on the cursor and shifted 14 px right; the
            // offsets always apply, and the distance only when CustomDistance is set.
            int x = Cursor.Position.X - popup.Width / 2 + 14 + config.OffsetX;
            int y = area.Bottom - popup.Height - distance + config.OffsetY;
            if (config.Position == "Top")
            {
                y = area.Top + distance + config.OffsetY;
            }
            else if (config.Position == "Left")
            {
                x = area.Left + distance + config.OffsetX;
                y = Cursor.Position.Y - popup.Height / 2 + config.OffsetY;
            }
            else if (config.Position == "Right")
            {
                x = area.Right - popup.Width - distance + config.OffsetX;
                y = Cursor.Position.Y - popup.Height / 2 + config.OffsetY;
            }
            // Clamping keeps the popup inside the working area whatever the offsets are, e.g. x =
            // -30 on a screen whose left edge is 0 becomes 0.
            x = Math.Max(area.Left, Math.Min(x, area.Right - popup.Width));
            y = Math.Max(area.Top, Math.Min(y, area.Bottom - popup.Height));
            popup.Location = new Point(x, y);
            popup.ShowAnimated();
            popup.Activate();
        }

        /// <summary>
        /// Hiding the icon first keeps a stale icon from staying in the tray; the timers and the
        /// watcher stop before the popup closes so no tick or reload touches disposed controls.
        /// </summary>
        private void ExitApplication()
        {
            tray.Visible = false;
            refreshTimer.Stop();
            configTimer.Stop();
            if (configWatcher != null)
            {
                configWatcher.Dispose();
            }
            popup.Close();
            tray.Dispose();
            connectedIcon.Dispose();
            disconnectedIcon.Dispose();
            ExitThread();
        }
    }
}
