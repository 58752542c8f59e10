using System;
using System.Collections.Generic;

namespace DeviceManager.WPF.Methods
{
    /// <summary>
    /// Encodes text as Code 128 (code set B) symbol values.
    /// </summary>
    public class Encoder
    {
        #region Symbol Values
        public const int StartB = 104;
        public const int Stop = 106;
        #endregion

        #region Encoding
        /// <summary>
        /// The symbol values of the text: start B, one per character, the modulo 103 check character and stop.
        /// </summary>
        public int[] Encode(string text)
        {
            List<int> symbols = new List<int> { StartB };
            int checksum = StartB;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] < 32 || text[i] > 127)
                {
                    throw new ArgumentException("Code 128 B cannot encode the character '" + text[i] + "'.");
                }
                int value = text[i] - 32;
                symbols.Add(value);
                checksum += value * (i + 1);
            }
            symbols.Add(checksum % 103);
            symbols.Add(Stop);
            return symbols.ToArray();
        }
        #endregion
    }
}
