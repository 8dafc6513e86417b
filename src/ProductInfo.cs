/*
 * Holds fixed product settings and the user's preferences, which are kept as key=value lines in an
 * INI file beside the executable. AppConfig starts from built-in defaults, Load overlays whatever
 * recognised keys the file holds, and Save writes every field back under [Appearance] and
 * [Display] headers that Load itself skips.
 */
using System;
using System.IO;

namespace XPNetwork {
    internal static class ProductInfo {
        public const string DefaultSkin="WinClassicXP Cream";
        public static string BaseDirectory { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string ConfigPath { get { return Path.Combine(BaseDirectory,"XPNetwork.ini"); } }
        /// <summary>
        /// Load accepts a Skin value only if it matches one of these names exactly, including case.
        /// </summary>
        public static readonly string[] SkinNames={"WinClassicXP Cream","WinClassicXP Silver","WinClassicXP Zune"};
    }
    internal sealed class AppConfig {
        public string Skin = ProductInfo.DefaultSkin;
        public bool KeepOnTop = true;
        public bool HideFullscreen;
        public bool MaskIPAddress;
        public string Position = "Bottom";
        public int OffsetX;
        public int OffsetY;
        public int EdgeDistance;
        public bool CustomDistance;
        public string DisplayDevice = "Primary Monitor";
        public string Animation = "Fade";
        public int HideDelay = 800;
        public int Speed = 250;
        /// <summary>
        /// Returns the defaults when the file is missing; if reading throws, the values parsed so
        /// far are kept and returned.
        /// </summary>
        public static AppConfig Load() {
            var config = new AppConfig();
            try {
                if(File.Exists(ProductInfo.ConfigPath)) foreach(string rawLine in File.ReadAllLines(ProductInfo.ConfigPath)) {
                    // Lines with no '=' or a leading '=' are skipped, which also drops section
                    // headers; a line such as "Speed = 300" splits at the first '=' and both sides
                    // are trimmed.
                    var line=rawLine.Trim(); int split=line.IndexOf('='); if(split<=0) continue;
                    string key=line.Substring(0,split).Trim(), value=line.Substring(split+1).Trim();
                    // Keys match case-insensitively, unknown keys are ignored, and a repeated key
                    // overrides the earlier one. A failed TryParse still writes the field's
                    // default through out, so "KeepOnTop=yes" leaves KeepOnTop false rather than
                    // the built-in true. Position, DisplayDevice and Animation are stored without
                    // checking the value.
                    if(key.Equals("Skin",StringComparison.OrdinalIgnoreCase) && Array.IndexOf(ProductInfo.SkinNames,value)>=0) config.Skin=value;
                    else if(key.Equals("KeepOnTop",StringComparison.OrdinalIgnoreCase)) Boolean.TryParse(value,out config.KeepOnTop);
                    else if(key.Equals("HideFullscreen",StringComparison.OrdinalIgnoreCase)) Boolean.TryParse(value,out config.HideFullscreen);
                    else if(key.Equals("MaskIPAddress",StringComparison.OrdinalIgnoreCase)) Boolean.TryParse(value,out config.MaskIPAddress);
                    else if(key.Equals("Position",StringComparison.OrdinalIgnoreCase)) config.Position=value;
                    else if(key.Equals("OffsetX",StringComparison.OrdinalIgnoreCase)) Int32.TryParse(value,out config.OffsetX);
                    else if(key.Equals("OffsetY",StringComparison.OrdinalIgnoreCase)) Int32.TryParse(value,out config.OffsetY);
                    else if(key.Equals("CustomDistance",StringComparison.OrdinalIgnoreCase)) Boolean.TryParse(value,out config.CustomDistance);
                    else if(key.Equals("EdgeDistance",StringComparison.OrdinalIgnoreCase)) Int32.TryParse(value,out config.EdgeDistance);
                    else if(key.Equals("DisplayDevice",StringComparison.OrdinalIgnoreCase)) config.DisplayDevice=value;
                    else if(key.Equals("Animation",StringComparison.OrdinalIgnoreCase)) config.Animation=value;
                    else if(key.Equals("HideDelay",StringComparison.OrdinalIgnoreCase)) Int32.TryParse(value,out config.HideDelay);
                    else if(key.Equals("Speed",StringComparison.OrdinalIgnoreCase)) Int32.TryParse(value,out config.Speed);
                }
            } catch {}
            return config;
        }
        /// <summary>
        /// Writes the whole file to a .tmp sibling first, then deletes the old file and moves the
        /// new one into place. Booleans are written as True or False, which Boolean.TryParse reads
        /// back.
        /// </summary>
        public void Save() {
            string tempPath=ProductInfo.ConfigPath+".tmp"; var builder=new System.Text.StringBuilder();
            builder.Append("[Appearance]\r\n"); builder.Append("Skin=").Append(Skin).Append("\r\n\r\n");
            builder.Append("[Display]\r\n"); builder.Append("KeepOnTop=").Append(KeepOnTop).Append("\r\n");
            builder.Append("HideFullscreen=").Append(HideFullscreen).Append("\r\n"); builder.Append("MaskIPAddress=").Append(MaskIPAddress).Append("\r\n");
            builder.Append("Position=").Append(Position).Append("\r\n"); builder.Append("OffsetX=").Append(OffsetX).Append("\r\n");
            builder.Append("OffsetY=").Append(OffsetY).Append("\r\n"); builder.Append("CustomDistance=").Append(CustomDistance).Append("\r\n");
            builder.Append("EdgeDistance=").Append(EdgeDistance).Append("\r\n"); builder.Append("DisplayDevice=").Append(DisplayDevice).Append("\r\n");
            builder.Append("Animation=").Append(Animation).Append("\r\n"); builder.Append("HideDelay=").Append(HideDelay).Append("\r\n");
            builder.Append("Speed=").Append(Speed).Append("\r\n");
            // UTF-8 without a byte-order mark, so no BOM bytes come before the first header line.
            File.WriteAllText(tempPath, builder.ToString(), new System.Text.UTF8Encoding(false));
            if(File.Exists(ProductInfo.ConfigPath)) File.Delete(ProductInfo.ConfigPath);
            File.Move(tempPath, ProductInfo.ConfigPath);
        }
    }
}
