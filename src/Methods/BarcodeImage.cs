/*
 * CreateImage first adds up the digits of every symbol's pattern to get the total module count and
 * sizes the bitmap from it. It then walks the same patterns again, filling even-indexed widths as
 * black bars and stepping over odd-indexed ones as white spaces. Symbol values index Patterns
 * directly, so each must lie in 0-106. The text is centred in a strip under the bars.
 */
using System.Drawing;

namespace DeviceManager.WPF.Methods
{
    /// <summary>
    /// Draws Code 128 symbols as a bitmap with the text under the bars.
    /// </summary>
    public class BarcodeImage
    {
        #region Patterns
        /// <summary>
        /// Bar and space widths in modules of each symbol value (0-105), and of stop (106), starting with a bar.
        /// </summary>
        public static readonly string[] Patterns =
        {
            "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
            "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
            "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
            "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
            "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
            "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
            "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
            "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
            "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
            "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
            "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
        };

        /// <summary>
        /// Quiet zone width in modules on each side, scaled by barWeight.
        /// </summary>
        public const int QuietZoneModules = 10;
        /// <summary>
        /// Both heights are in pixels and don't scale with barWeight.
        /// </summary>
        public const int BarHeight = 50;
        public const int TextHeight = 16;
        #endregion

        #region Drawing
        /// <summary>
        /// The symbols drawn barWeight pixels per module, with a quiet zone each side when asked, and the text below.
        /// </summary>
        public Image CreateImage(int[] encoded, int barWeight, bool addQuietZone, string text)
        {
            // Example: with barWeight 2 and addQuietZone set, each side gets 10 × 2 = 20 white
            // pixels.
            int quietZone = addQuietZone ? QuietZoneModules * barWeight : 0;
            int modules = 0;
            foreach (int symbol in encoded)
            {
                foreach (char width in Patterns[symbol])
                {
                    // Turns a digit character into its number, e.g. '3' - '0' = 3.
                    modules += width - '0';
                }
            }

            // Example: 100 modules at barWeight 2 with quiet zones gives 100 × 2 + 2 × 20 = 240
            // pixels wide, and 50 + 16 = 66 high.
            Bitmap bitmap = new Bitmap(modules * barWeight + 2 * quietZone, BarHeight + TextHeight);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font("Arial", 8))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center })
            {
                // Cleared to white so the spaces and quiet zones, which are never drawn, come out
                // white.
                graphics.Clear(Color.White);
                int x = quietZone;
                foreach (int symbol in encoded)
                {
                    string pattern = Patterns[symbol];
                    for (int i = 0; i < pattern.Length; i++)
                    {
                        int width = (pattern[i] - '0') * barWeight;
                        // Patterns start with a bar and alternate, so even indexes are bars and
                        // odd indexes are spaces.
                        if (i % 2 == 0)
                        {
                            graphics.FillRectangle(Brushes.Black, x, 0, width, BarHeight);
                        }
                        x += width;
                    }
                }

                // The text box spans the full bitmap width, so the text is centred under the whole
                // symbol, quiet zones included.
                graphics.DrawString(text, font, Brushes.Black, new RectangleF(0, BarHeight, bitmap.Width, TextHeight), format);
            }
            // The Graphics is disposed here but the bitmap isn't; the caller owns it.
            return bitmap;
        }
        #endregion
    }
}
