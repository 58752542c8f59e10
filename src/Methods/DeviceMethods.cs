using System;
using DeviceManager.WPF.Entities.SetupTable;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF.Methods
{
    /// <summary>
    /// Reads and writes the device's setup table.
    /// </summary>
    public static class DeviceMethods
    {
        #region Command Bytes
        /// <summary>
        /// First byte of a normal setup table save.
        /// </summary>
        public const byte SaveCommandByte = 247;

        /// <summary>
        /// First byte of a save of the graphs only.
        /// </summary>
        public const byte GraphsOnlyCommandByte = 0xF6;
        #endregion

        #region Setup Table
        /// <summary>
        /// Copies the table's bytes (a shorter array is padded with zeros) into a SetupTable.
        /// </summary>
        public static SetupTable ReadSetupTableFromByte(byte[] setupTableData)
        {
            SetupTable table = new SetupTable();
            try
            {
                Array.Copy(setupTableData, table.Data, Math.Min(setupTableData.Length, SetupTable.Size));
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
            return table;
        }

        /// <summary>
        /// The save command's data: the command byte, then the table with its checksum recalculated.
        /// </summary>
        public static byte[] CreateSetupTableByteArray(SetupTable table, bool graphsOnly)
        {
            byte[] data = new byte[SetupTable.Size + 1];
            data[0] = graphsOnly ? GraphsOnlyCommandByte : SaveCommandByte;
            Array.Copy(table.Data, 0, data, 1, SetupTable.Size);

            int sum = 0;
            for (int i = 0; i < SetupTable.ChecksumIndex; i++)
            {
                sum += table.Data[i];
            }
            data[SetupTable.ChecksumIndex + 1] = (byte)(sum & 0xFF);
            return data;
        }
        #endregion
    }
}
