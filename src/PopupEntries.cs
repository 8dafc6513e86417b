using System;

namespace XPNetwork
{
    internal sealed class WiredAdapterInfo
    {
        public string Name = "Ethernet";
        public string Speed = "Unknown speed";
        public string Address = "None";
        public bool Connected;

        public override string ToString()
        {
            return Name + "   (" + (Connected
                ? Speed + ", " + Address
                : "Disconnected") + ")";
        }
    }

    /// <summary>
    /// List entry whose display text comes from ToString; Action defaults to 0 and Network stays
    /// null for entries that are not networks.
    /// </summary>
    internal sealed class NetworkChoice
    {
        public string Text;
        public int Action;
        public WifiNetworkInfo Network;

        public NetworkChoice(string text, int action = 0, WifiNetworkInfo network = null)
        {
            Text = text;
            Action = action;
            Network = network;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
