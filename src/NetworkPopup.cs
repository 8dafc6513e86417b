using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace XPNetwork {
    /// <summary>
    /// Borderless pop-up that shows a NetworkSnapshot in two drop-downs, one for wireless and one
    /// for wired. Item 0 of each list is always a status line, and choosing an entry runs that
    /// entry's action code.
    /// </summary>
    internal sealed class NetworkPopup : Form {
        private static readonly Regex IPv4 = new Regex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);
        private readonly Label summary;
        private readonly Label wifiLabel, ethernetLabel;
        private readonly ComboBox wifiDropdown, ethernetDropdown;
        private readonly Timer hideTimer = new Timer();
        private readonly Timer fadeTimer = new Timer();
        private SkinDefinition skin;
        private NetworkSnapshot snapshot;
        private int hideDelay = 800, animationSpeed = 250;
        private string animation = "Fade";
        private bool maskIPAddress;
        /// <summary>
        /// Set while Apply or ApplyError rebuilds the lists, so the handlers ignore selection
        /// changes made from code.
        /// </summary>
        private bool applying;
        /// <summary>
        /// Invoked after a wireless action finishes so the owner can read a fresh snapshot and pass
        /// it to Apply.
        /// </summary>
        public Action RefreshRequested;
        public NetworkPopup(SkinDefinition definition) {
            Text = "XP Network";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false; TopMost = true;
            ClientSize = new Size(348, 132);
            Font = new Font("Tahoma", 8.25f);
            DoubleBuffered = true; KeyPreview = true;
            summary = new Label { AutoEllipsis = true, Font = new Font("Tahoma", 8.25f, FontStyle.Regular) };
            wifiLabel = new Label { Text="Wireless Network Connection", AutoSize=false, Font=new Font("Tahoma", 8.25f, FontStyle.Regular) };
            ethernetLabel = new Label { Text="Local Area Connection", AutoSize=false, Font=new Font("Tahoma", 8.25f, FontStyle.Regular) };
            wifiDropdown = MakeDropdown(); ethernetDropdown = MakeDropdown();
            wifiDropdown.SelectionChangeCommitted += async delegate { await HandleWifiChoice(); };
            ethernetDropdown.SelectionChangeCommitted += delegate { HandleEthernetChoice(); };
            Controls.Add(summary); Controls.Add(wifiLabel); Controls.Add(wifiDropdown);
            Controls.Add(ethernetLabel); Controls.Add(ethernetDropdown);
            hideTimer.Tick += delegate { hideTimer.Stop(); Hide(); };
            // Each tick adds 0.18 opacity, so starting from 0.05 the window is fully opaque after
            // six ticks.
            fadeTimer.Tick += delegate { Opacity = Math.Min(1, Opacity + 0.18); if (Opacity >= 1) fadeTimer.Stop(); };
            // Losing focus while a list is open must not start the hide timer, or the pop-up would
            // vanish under the open list. A delay of 0 is raised to 1 ms because a timer interval
            // must be positive.
            Deactivate += delegate { if (!wifiDropdown.DroppedDown && !ethernetDropdown.DroppedDown) { hideTimer.Interval=Math.Max(1,hideDelay); hideTimer.Start(); } };
            ApplySkin(definition);
        }
        private static ComboBox MakeDropdown() { return new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, IntegralHeight=false, MaxDropDownItems=10, DropDownHeight=180 }; }
        /// <summary>
        /// 0x80 is WS_EX_TOOLWINDOW, which keeps the window out of the Alt+Tab list.
        /// </summary>
        protected override CreateParams CreateParams { get { CreateParams p=base.CreateParams; p.ExStyle |= 0x80; return p; } }
        public void ApplyDisplay(AppConfig config) { TopMost=config.KeepOnTop; hideDelay=Math.Max(0,config.HideDelay); animationSpeed=Math.Max(0,config.Speed); animation=config.Animation; maskIPAddress=config.MaskIPAddress; }
        /// <summary>
        /// The tick interval is the speed divided by six, never below 15 ms. With the default 250
        /// that is 41 ms, so the six-step fade takes about a quarter second. Any animation other
        /// than "Fade", or a speed of 0, shows the window at full opacity at once.
        /// </summary>
        public void ShowAnimated() { hideTimer.Stop(); if(animation=="Fade" && animationSpeed>0){ Opacity=.05; Show(); fadeTimer.Interval=Math.Max(15,animationSpeed/6); fadeTimer.Start(); } else { Opacity=1; Show(); } }
        public void ApplySkin(SkinDefinition definition) {
            skin=definition; BackColor=skin.Background; ForeColor=skin.Text;
            summary.ForeColor=wifiLabel.ForeColor=ethernetLabel.ForeColor=skin.Text;
            wifiDropdown.BackColor=ethernetDropdown.BackColor=skin.Surface;
            wifiDropdown.ForeColor=ethernetDropdown.ForeColor=skin.Text;
            LayoutContent(); Invalidate(true);
        }
        private void LayoutContent() {
            // Padding is at least 6. The window height follows it, so p=6 gives a client height of
            // 125 at a fixed width of 348.
            int p=Math.Max(6,skin.Padding), w=ClientSize.Width-p*2;
            summary.SetBounds(p+2,p+1,w-4,20);
            wifiLabel.SetBounds(p+3,p+29,w-6,17); wifiDropdown.SetBounds(p,p+46,w,21);
            ethernetLabel.SetBounds(p+3,p+75,w-6,17); ethernetDropdown.SetBounds(p,p+92,w,21);
            ClientSize=new Size(348,p+119);
        }
        /// <summary>
        /// Action codes: 0 is no action (a status line or a network), 1 turns the radio on, 2 turns
        /// it off, 3 opens the network list, 4 opens Network Connections.
        /// </summary>
        public void Apply(NetworkSnapshot value) {
            snapshot=value; applying=true;
            summary.Text=DisplayText(value.Connected ? "Connected to " + value.PrimaryNetwork : "No network connection");
            wifiDropdown.BeginUpdate(); wifiDropdown.Items.Clear();
            wifiDropdown.Items.Add(new NetworkChoice(DisplayText(value.WifiText),0,null));
            // When there is an error or no adapter, only the status line is shown and the list is
            // disabled.
            if(!string.IsNullOrEmpty(value.Wifi.Error) || !value.Wifi.AdapterPresent) { wifiDropdown.Enabled=false; }
            else {
                wifiDropdown.Enabled=true;
                if(value.Wifi.RadioOn) {
                    foreach(var network in value.Wifi.Networks)
                        wifiDropdown.Items.Add(new NetworkChoice(network.Name + (network.Connected ? "  (Connected)" : (network.HasProfile ? "" : "  (Set up...)")), 0, network));
                    wifiDropdown.Items.Add(new NetworkChoice("Turn Wi-Fi Off",2,null));
                    wifiDropdown.Items.Add(new NetworkChoice("Open Windows network list...",3,null));
                } else {
                    wifiDropdown.Items.Add(new NetworkChoice("Turn Wi-Fi On",1,null));
                }
            }
            // Reset to the status line so the closed list always shows the current state instead
            // of the last choice.
            wifiDropdown.SelectedIndex=0; wifiDropdown.EndUpdate();
            ethernetDropdown.BeginUpdate(); ethernetDropdown.Items.Clear();
            ethernetDropdown.Items.Add(new NetworkChoice(DisplayText(value.EthernetText),0,null));
            foreach(var adapter in value.WiredAdapters) ethernetDropdown.Items.Add(new NetworkChoice(DisplayText(adapter.ToString()),0,null));
            ethernetDropdown.Items.Add(new NetworkChoice("Open Network Connections...",4,null));
            ethernetDropdown.SelectedIndex=0; ethernetDropdown.EndUpdate(); applying=false;
        }
        /// <summary>
        /// Replaces every dotted IPv4 form while masking is on. Null passes through unchanged.
        /// </summary>
        private string DisplayText(string text) { return maskIPAddress && text!=null ? IPv4.Replace(text,"***.***.***.***") : text; }
        public void ApplyError(string error) {
            summary.Text="Network status unavailable"; applying=true;
            wifiDropdown.Items.Clear(); ethernetDropdown.Items.Clear();
            // Adds plain strings rather than NetworkChoice objects. The handlers' "as" casts then
            // give null, so choosing one does nothing.
            wifiDropdown.Items.Add(error); ethernetDropdown.Items.Add(error);
            wifiDropdown.SelectedIndex=ethernetDropdown.SelectedIndex=0; applying=false;
        }
        private async Task HandleWifiChoice() {
            if(applying) return; var choice=wifiDropdown.SelectedItem as NetworkChoice; if(choice==null) return;
            if(choice.Action==1 || choice.Action==2) {
                wifiDropdown.Enabled=false;
                // The radio call runs off the UI thread so the window stays responsive. The list
                // stays disabled until the refresh rebuilds it.
                string error=await Task.Run<string>(delegate { return WifiManager.SetRadio(choice.Action==1); });
                if(!String.IsNullOrEmpty(error)) MessageBox.Show(error,"XP Network",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                // Waits before refreshing so that the radio state reported by the next read has
                // had time to change.
                await Task.Delay(900);
            } else if(choice.Action==3) { Process.Start(new ProcessStartInfo("ms-availablenetworks:") { UseShellExecute=true }); }
            else if(choice.Network!=null) {
                // With no saved profile the program cannot join directly, so first-time setup is
                // handed to the Windows network list.
                if(!choice.Network.HasProfile) {
                    DialogResult answer=MessageBox.Show("Windows has no saved profile for "+choice.Network.Name+".\n\nOpen the Windows network list to complete first-time setup?","XP Network",MessageBoxButtons.YesNo,MessageBoxIcon.Information);
                    if(answer==DialogResult.Yes) Process.Start(new ProcessStartInfo("ms-availablenetworks:") { UseShellExecute=true });
                } else {
                    wifiDropdown.Enabled=false;
                    string error=await Task.Run<string>(delegate { return WifiManager.Connect(choice.Network.ProfileName); });
                    if(!String.IsNullOrEmpty(error)) MessageBox.Show(error,"XP Network",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                    // Gives the connection time to come up before RefreshRequested reads the state
                    // again.
                    await Task.Delay(1200);
                }
            }
            // Runs after every path, including the ones that only open a window, so the list is
            // rebuilt and returns to its status line.
            if(RefreshRequested!=null) RefreshRequested();
        }
        private void HandleEthernetChoice() {
            if(applying) return;
            var choice=ethernetDropdown.SelectedItem as NetworkChoice;
            if(choice!=null && choice.Action==4) Process.Start(new ProcessStartInfo("ncpa.cpl") { UseShellExecute=true });
            // Wired entries hold no lasting state, so the list always snaps back to the status
            // line.
            ethernetDropdown.SelectedIndex=0;
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) { if(keyData==Keys.Escape) { Hide(); return true; } return base.ProcessCmdKey(ref msg,keyData); }
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); ControlPaint.DrawBorder3D(e.Graphics,ClientRectangle,Border3DStyle.Raised); }
    }
}
