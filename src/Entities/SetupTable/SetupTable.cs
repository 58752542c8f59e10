/*
 * Holds one fixed 2048-byte buffer, created with the object. The three password properties read
 * and write bytes 236, 237 and 238 of that buffer directly, so a change shows in Data at once.
 */
namespace DeviceManager.WPF.Entities.SetupTable
{
    /// <summary>
    /// The device's 2048-byte setup table, with its three passwords.
    /// </summary>
    public class SetupTable
    {
        #region Layout
        public const int Size = 2048;
        public const int Password1Index = 236;
        /// <summary>
        /// The last byte, 2047.
        /// </summary>
        public const int ChecksumIndex = 2047;
        #endregion

        #region Properties
        /// <summary>
        /// The table's bytes.
        /// </summary>
        public byte[] Data { get; } = new byte[Size];

        public byte Password1
        {
            get { return Data[Password1Index]; }
            set { Data[Password1Index] = value; }
        }

        public byte Password2
        {
            // Byte 237, the one after Password1.
            get { return Data[Password1Index + 1]; }
            set { Data[Password1Index + 1] = value; }
        }

        public byte Password3
        {
            get { return Data[Password1Index + 2]; }
            set { Data[Password1Index + 2] = value; }
        }
        #endregion
    }
}
