/*
 * Checks that a device serial is encoded as Code 128 B symbols and that the barcode bitmap drawn
 * from those symbols has the expected width and edges.
 */
using System;
using System.Drawing;
using DeviceManager.WPF.Methods;
using Xunit;

namespace DeviceManager.WPF.Tests
{
    /// <summary>
    /// The device barcode as PrintBarcode builds it: Code 128 B symbols drawn one pixel per module.
    /// </summary>
    public class BarcodeTests
    {
        private const string SerialText = "GN001002003004";

        [Fact]
        public void SerialEndsWithCheckCharacterAndStop()
        {
            int[] symbols = new Encoder().Encode(SerialText);

            // The start, check and stop symbols add three to the 14 characters, giving 17 symbols.
            Assert.Equal(SerialText.Length + 3, symbols.Length);
            Assert.Equal(104, symbols[0]);
            // G is ASCII 71, and code set B maps ASCII 32 to value 0, so G is 39.
            Assert.Equal(39, symbols[1]);
            Assert.Equal(20, symbols[symbols.Length - 2]);
            Assert.Equal(106, symbols[symbols.Length - 1]);
        }

        [Fact]
        public void CharacterOutsideCodeSetBIsRefused()
        {
            // é lies outside code set B's ASCII range, so encoding must throw rather than drop it.
            Assert.Throws<ArgumentException>(() => new Encoder().Encode("GN\u00e9"));
        }

        [Fact]
        public void ImageIsAsWideAsItsModulesAndQuietZone()
        {
            int[] symbols = new Encoder().Encode(SerialText);

            using (Bitmap image = (Bitmap)new BarcodeImage().CreateImage(symbols, 1, true, SerialText))
            {
                // 16 symbols of 11 modules, the 13-module stop and 10 quiet modules each side.
                Assert.Equal(16 * 11 + 13 + 20, image.Width);
                // Pixels 0 to 9 are the left quiet zone, so pixel 10 is the start symbol's first
                // bar, and the stop symbol's last bar ends 11 pixels from the right edge.
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(9, 10).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), image.GetPixel(10, 10).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), image.GetPixel(image.Width - 11, 10).ToArgb());
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(image.Width - 10, 10).ToArgb());
            }
        }
    }
}
