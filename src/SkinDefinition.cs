/*
 * Keeps a fixed table of three named skins and returns the shared instance for an exact name, or
 * the default skin for any other name.
 */
using System.Collections.Generic;
using System.Drawing;

namespace XPNetwork
{
    /// <summary>
    /// Colours and padding of one skin; the pop-up, SkinGroup and DetailPanel read them.
    /// </summary>
    internal sealed class SkinDefinition
    {
        public Color Background;
        public Color Text;
        public Color Surface;
        public Color GroupFill;
        public Color Accent;
        public Color BorderDark;
        public Color BorderLight;
        public int Padding;

        /// <summary>
        /// The dictionary uses the default case-sensitive string comparer, so "winclassicxp zune"
        /// misses and gets the default skin. Every Load of a name returns the same object, so
        /// changing its public fields affects every holder.
        /// </summary>
        private static readonly Dictionary<string, SkinDefinition> Skins = new Dictionary<string, SkinDefinition>
        {
            { "WinClassicXP Cream", new SkinDefinition { Background = Color.FromArgb(236, 233, 216),
                Text = Color.Black, Surface = Color.White, GroupFill = Color.FromArgb(245, 243, 232),
                Accent = Color.FromArgb(0, 84, 227), BorderDark = Color.FromArgb(172, 168, 153),
                BorderLight = Color.White, Padding = 6 } },
            { "WinClassicXP Silver", new SkinDefinition { Background = Color.FromArgb(224, 223, 227),
                Text = Color.Black, Surface = Color.FromArgb(250, 250, 252), GroupFill = Color.FromArgb(238, 238, 242),
                Accent = Color.FromArgb(74, 82, 124), BorderDark = Color.FromArgb(157, 157, 161),
                BorderLight = Color.White, Padding = 8 } },
            { "WinClassicXP Zune", new SkinDefinition { Background = Color.FromArgb(30, 30, 30),
                Text = Color.FromArgb(240, 240, 240), Surface = Color.FromArgb(52, 52, 52), GroupFill = Color.FromArgb(44, 44, 44),
                Accent = Color.FromArgb(232, 115, 28), BorderDark = Color.Black,
                BorderLight = Color.FromArgb(90, 90, 90), Padding = 10 } }
        };

        /// <summary>
        /// A name that is not one of ProductInfo.SkinNames gives the default skin.
        /// </summary>
        public static SkinDefinition Load(string name)
        {
            SkinDefinition skin;
            // The null check is needed because Dictionary.TryGetValue throws on a null key.
            // ProductInfo.DefaultSkin must be one of the three keys, or the indexer throws
            // KeyNotFoundException.
            return name != null && Skins.TryGetValue(name, out skin) ? skin : Skins[ProductInfo.DefaultSkin];
        }
    }
}
