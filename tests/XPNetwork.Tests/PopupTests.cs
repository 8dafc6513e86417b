/*
 * Checks how NetworkPopup shows a NetworkSnapshot: the wireless list entries, its disabled states,
 * the wired list, IP masking, and each skin's colour, height and border pixels. xUnit builds a new
 * instance per test, so each test gets a new pop-up, created on the UI thread after Harness.Reset
 * and disposed there afterwards. Tests change the Wi-Fi input by rewriting or deleting the state
 * file before reading a snapshot.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace XPNetwork.Tests
{
    /// <summary>
    /// The pop-up's lists, masking and skins, fed by NetworkSnapshot.Read over the example state.
    /// </summary>
    public sealed class PopupTests : IDisposable
    {
        private NetworkPopup popup;

        public PopupTests()
        {
            Harness.OnUiThread(delegate
            {
                Harness.Reset();
                popup = new NetworkPopup(SkinDefinition.Load(ProductInfo.DefaultSkin));
            });
        }

        public void Dispose()
        {
            Harness.OnUiThread(delegate
            {
                popup.Dispose();
            });
        }

        [Fact]
        public void WirelessListShowsEachNetworkAndTheRadioAndListEntries()
        {
            Harness.OnUiThread(delegate
            {
                // The list shows the status line, then one entry per network with its suffix, the
                // radio toggle and the link to the Windows list.
                popup.Apply(NetworkSnapshot.Read());
                ComboBox wifi = Harness.WifiList(popup);
                Assert.True(wifi.Enabled);
                Assert.Equal(new[] { "Connected: HomeNetwork", "HomeNetwork  (Connected)", "Office-5G",
                    "Airport Free WiFi  (Set up...)", "Turn Wi-Fi Off", "Open Windows network list..." }, Harness.Texts(wifi));
            });
        }

        [Fact]
        public void WirelessListIsDisabledWhenTheWifiReadFails()
        {
            Harness.OnUiThread(delegate
            {
                // With the state file gone, Read reports an error instead of networks.
                File.Delete(Harness.StatePath);
                NetworkSnapshot snapshot = NetworkSnapshot.Read();
                Assert.False(string.IsNullOrEmpty(snapshot.Wifi.Error));
                popup.Apply(snapshot);
                ComboBox wifi = Harness.WifiList(popup);
                Assert.False(wifi.Enabled);
                Assert.Equal(new[] { "Wi-Fi status unavailable" }, Harness.Texts(wifi));
            });
        }

        [Fact]
        public void WirelessListIsDisabledWithoutAnAdapter()
        {
            Harness.OnUiThread(delegate
            {
                // The state file is key=value lines; here the adapter is reported missing.
                File.WriteAllText(Harness.StatePath, "adapter=no\nradio=on\n");
                NetworkSnapshot snapshot = NetworkSnapshot.Read();
                Assert.Equal("No wireless adapter detected", snapshot.WifiText);
                popup.Apply(snapshot);
                Assert.False(Harness.WifiList(popup).Enabled);
            });
        }

        [Fact]
        public void ANetworkListedWithAndWithoutAProfileIsOneEntryWithItsProfile()
        {
            // Runs on the test thread without OnUiThread because it creates no control. The SSID
            // appears first without a profile, then with one.
            File.WriteAllText(Harness.StatePath, "adapter=yes\nradio=on\nnetwork=50 none Cafe\nnetwork=50 profile Cafe\n");
            WifiNetworkInfo cafe = Assert.Single(WifiManager.Read().Networks);
            // Three fields are compared in one assertion by packing them into object arrays.
            Assert.Equal(new object[] { "Cafe", "Cafe", true }, new object[] { cafe.Name, cafe.ProfileName, cafe.HasProfile });
        }

        [Fact]
        public void WiredListShowsEachAdapterAndNetworkConnections()
        {
            Harness.OnUiThread(delegate
            {
                NetworkSnapshot snapshot = NetworkSnapshot.Read();
                popup.Apply(snapshot);
                // The expected list is built from the same snapshot, so it does not depend on the
                // machine's adapters.
                string[] expected = new[] { snapshot.EthernetText }
                    .Concat(snapshot.WiredAdapters.Select(delegate(WiredAdapterInfo adapter) { return adapter.ToString(); }))
                    .Concat(new[] { "Open Network Connections..." }).ToArray();
                Assert.Equal(expected, Harness.Texts(Harness.WiredList(popup)));
                WiredAdapterInfo wired = new WiredAdapterInfo { Name = "eth0", Speed = "1 Gbps", Address = "10.1.2.3", Connected = true };
                // Connected adapters show speed and address after three spaces; disconnected ones
                // show "Disconnected".
                Assert.Equal("eth0   (1 Gbps, 10.1.2.3)", wired.ToString());
                wired.Connected = false;
                Assert.Equal("eth0   (Disconnected)", wired.ToString());
            });
        }

        [Fact]
        public void MaskIPAddressHidesEveryAddress()
        {
            Harness.OnUiThread(delegate
            {
                AppConfig config = new AppConfig();
                config.MaskIPAddress = true;
                // The display settings are applied before the snapshot, so the masking is in
                // effect when the lists are filled.
                popup.ApplyDisplay(config);
                NetworkSnapshot snapshot = new NetworkSnapshot();
                snapshot.EthernetText = "Connected: eth0  |  1 Gbps  |  IPv4: 10.1.2.3";
                snapshot.WiredAdapters.Add(new WiredAdapterInfo { Name = "eth0", Address = "10.1.2.3", Connected = true });
                popup.Apply(snapshot);
                string[] texts = Harness.Texts(Harness.WiredList(popup));
                // Each octet of the address becomes ***, and the rest of the status text is kept.
                Assert.Equal("Connected: eth0  |  1 Gbps  |  IPv4: ***.***.***.***", texts[0]);
                Assert.DoesNotContain(texts, delegate(string text) { return text.Contains("10.1.2.3"); });
            });
        }

        [Fact]
        public void EachSkinHasItsOwnLookAndAnUnknownNameKeepsTheDefault()
        {
            Harness.OnUiThread(delegate
            {
                // Three distinct backgrounds across the skin names show that each skin loads its
                // own definition.
                Assert.Equal(3, ProductInfo.SkinNames.Select(delegate(string name) { return SkinDefinition.Load(name).Background; }).Distinct().Count());
                // Assert.Same checks identity: the lower-case name misses the case-sensitive
                // lookup and gets the shared default instance.
                Assert.Same(SkinDefinition.Load(ProductInfo.DefaultSkin), SkinDefinition.Load("winclassicxp zune"));
                foreach (string name in ProductInfo.SkinNames)
                {
                    SkinDefinition skin = SkinDefinition.Load(name);
                    popup.ApplySkin(skin);
                    Assert.Equal(skin.Background, popup.BackColor);
                    // Height is 119 plus the padding, but at least 6: Cream (6) gives 125 and Zune
                    // (10) gives 129.
                    Assert.Equal(Math.Max(6, skin.Padding) + 119, popup.ClientSize.Height);
                    using (SkinGroup group = new SkinGroup("Wireless") { Size = new Size(120, 60) })
                    using (DetailPanel detail = new DetailPanel { Size = new Size(120, 60) })
                    using (Bitmap image = new Bitmap(120, 60))
                    {
                        group.ApplySkin(skin);
                        detail.ApplySkin(skin);
                        group.DrawToBitmap(image, new Rectangle(0, 0, 120, 60));
                        // Pixel (119, 30) is the middle of the right edge, which must be drawn in
                        // the skin's dark border colour.
                        Assert.Equal(skin.BorderDark.ToArgb(), image.GetPixel(119, 30).ToArgb());
                        // The same bitmap is reused; DrawToBitmap paints over the group's image
                        // before the pixel is checked again.
                        detail.DrawToBitmap(image, new Rectangle(0, 0, 120, 60));
                        Assert.Equal(skin.BorderDark.ToArgb(), image.GetPixel(119, 30).ToArgb());
                    }
                }
            });
        }
    }
}
