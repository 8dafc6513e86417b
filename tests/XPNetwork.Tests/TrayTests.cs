/*
 * Runs the whole TrayContext on the harness UI thread. Each test builds it after Harness.Reset and
 * takes its private tray icon and pop-up by reflection. Because the icon text and lists update
 * later, tests wait for them with PumpUntil. Dispose exits through the tray menu only while the
 * icon is visible, so a test that already exited is not exited twice.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace XPNetwork.Tests
{
    /// <summary>
    /// Runs the whole tray program as Program.Main starts it, over the example Wi-Fi state.
    /// </summary>
    public sealed class TrayTests : IDisposable
    {
        private TrayContext context;
        private NotifyIcon tray;
        private NetworkPopup popup;

        public TrayTests()
        {
            Harness.OnUiThread(delegate
            {
                Harness.Reset();
                context = new TrayContext();
                tray = Harness.Get<NotifyIcon>(context, "tray");
                popup = Harness.Get<NetworkPopup>(context, "popup");
            });
        }

        public void Dispose()
        {
            Harness.OnUiThread(delegate
            {
                if (tray.Visible)
                {
                    MenuItem("Exit XP Network").PerformClick();
                }
            });
        }

        private MenuItem MenuItem(string text)
        {
            // Menu items are matched by exact text; a missing one throws with that text as the
            // message.
            foreach (MenuItem item in tray.ContextMenu.MenuItems)
            {
                if (item.Text == text)
                {
                    return item;
                }
            }
            throw new InvalidOperationException(text);
        }

        [Fact]
        public void StartWritesDefaultSettingsAndShowsTheStatusInTheTray()
        {
            Harness.OnUiThread(delegate
            {
                // Reset deleted the settings file, so its presence shows that starting the tray
                // wrote default settings.
                Assert.True(File.Exists(ProductInfo.ConfigPath));
                Assert.Equal("Bottom", AppConfig.Load().Position);
                Assert.True(tray.Visible);
                // The status arrives after construction, so the test pumps messages until the tray
                // text changes.
                Harness.PumpUntil(delegate { return tray.Text == "Connected to HomeNetwork"; });
                Assert.Equal("Connected: HomeNetwork", Harness.WifiList(popup).Items[0].ToString());
            });
        }

        [Fact]
        public void RefreshMenuItemReadsTheChangedState()
        {
            Harness.OnUiThread(delegate
            {
                Harness.PumpUntil(delegate { return tray.Text == "Connected to HomeNetwork"; });
                // The empty connected= value leaves no network connected, and one network is
                // listed.
                File.WriteAllText(Harness.StatePath, "adapter=yes\nradio=on\nconnected=\nnetwork=50 none Cafe\n");
                MenuItem("Refresh").PerformClick();
                Harness.PumpUntil(delegate { return Harness.WifiList(popup).Items[0].ToString() == "Not connected  |  1 available"; });
            });
        }

        [Fact]
        public void ClickPlacesThePopupInsideTheWorkingAreaAndTogglesIt()
        {
            Harness.OnUiThread(delegate
            {
                AppConfig config = new AppConfig();
                config.Position = "Top";
                // An offset this large would put the pop-up off screen. The expected location
                // below shows it is kept inside the working area.
                config.OffsetX = -5000;
                config.HideFullscreen = true;
                // With no animation, Opacity is already 1.0 when the pop-up appears.
                config.Animation = "None";
                config.Save();
                // Waits until the tray has reloaded the saved file into its own config.
                Harness.PumpUntil(delegate { return Harness.Get<AppConfig>(context, "config").Position == "Top"; });
                Harness.Call(context, "TogglePopup");
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                Assert.True(popup.Visible);
                // "Top" places the pop-up at the top-left corner of the primary working area.
                Assert.Equal(new Point(area.Left, area.Top), popup.Location);
                Assert.Equal(1.0, popup.Opacity);
                Harness.Call(context, "TogglePopup");
                Assert.False(popup.Visible);
            });
        }

        [Fact]
        public void SettingsWindowSavesAndTheTrayAppliesItBeforeThePopupWasOpened()
        {
            Harness.OnUiThread(delegate
            {
                AppConfig config = AppConfig.Load();
                // Written before the form opens, to show the form loads the saved value.
                config.HideDelay = 1234;
                config.Save();
                using (SettingsForm settings = new SettingsForm())
                {
                    settings.Show();
                    Assert.Equal(1234m, ((NumericUpDown)settings.Controls["HideDelay"]).Value);
                    ((ComboBox)settings.Controls["Skin"]).SelectedItem = "WinClassicXP Zune";
                    ((ComboBox)settings.Controls["Position"]).SelectedItem = "Top";
                    ((CheckBox)settings.Controls["MaskIPAddress"]).Checked = true;
                    ((Button)settings.Controls["Save"]).PerformClick();
                }
                AppConfig saved = AppConfig.Load();
                Assert.Equal(new object[] { "WinClassicXP Zune", "Top", true, 1234 },
                    new object[] { saved.Skin, saved.Position, saved.MaskIPAddress, saved.HideDelay });
                // The pop-up was never shown, yet its colour must still follow the newly saved
                // skin.
                Harness.PumpUntil(delegate { return popup.BackColor == SkinDefinition.Load("WinClassicXP Zune").Background; });
                Assert.Equal("Top", Harness.Get<AppConfig>(context, "config").Position);
            });
        }

        [Fact]
        public void ChoosingANetworkWithAProfileConnectsIt()
        {
            Harness.OnUiThread(delegate
            {
                ComboBox wifi = Harness.WifiList(popup);
                Harness.PumpUntil(delegate { return wifi.Items.Count > 1; });
                // Choose raises SelectionChangeCommitted, as a user's choice would.
                Harness.Choose(wifi, "Office-5G");
                Harness.PumpUntil(delegate { return tray.Text == "Connected to Office-5G"; });
                Assert.Contains("Office-5G  (Connected)", Harness.Texts(wifi));
                // The previously connected network stays listed, now without the Connected suffix.
                Assert.Contains("HomeNetwork", Harness.Texts(wifi));
            });
        }

        [Fact]
        public void TurningWifiOffLeavesOnlyTurnOnWhichBringsTheNetworksBack()
        {
            Harness.OnUiThread(delegate
            {
                ComboBox wifi = Harness.WifiList(popup);
                Harness.PumpUntil(delegate { return wifi.Items.Count > 1; });
                Harness.Choose(wifi, "Turn Wi-Fi Off");
                // Waiting on both conditions means the assertion below sees the finished list.
                Harness.PumpUntil(delegate { return wifi.Enabled && wifi.Items[0].ToString() == "Wi-Fi is turned off"; });
                Assert.Equal(new[] { "Wi-Fi is turned off", "Turn Wi-Fi On" }, Harness.Texts(wifi));
                Harness.Choose(wifi, "Turn Wi-Fi On");
                // Six entries: the status line, three networks, the radio toggle and the link to
                // the Windows list.
                Harness.PumpUntil(delegate { return wifi.Enabled && wifi.Items.Count == 6; });
                Assert.Equal("Not connected  |  3 available", wifi.Items[0].ToString());
            });
        }

        [Fact]
        public void ExitRemovesTheIconAndClosesThePopup()
        {
            Harness.OnUiThread(delegate
            {
                MenuItem("Exit XP Network").PerformClick();
                Assert.False(tray.Visible);
                // Exit disposes the pop-up as well as hiding the icon.
                Assert.True(popup.IsDisposed);
            });
        }
    }
}
