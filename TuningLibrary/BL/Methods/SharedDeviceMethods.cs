using System;
using System.Globalization;
using System.Text;

namespace TuningLibrary.BL.Methods
{
    using TuningLibrary.BL.Factories.Tuning;
    using ConnectionFactory = TuningLibrary.BL.Factories.ConnectionFactory.ConnectionFactory;
    using Device = TuningLibrary.BL.Entities.Portal.Device;
    using Product = TuningLibrary.BL.Entities.Product.Product;

    /// <summary>
    /// The device side: the product table, feature bits, customer codes and the classification.
    /// </summary>
    public static partial class SharedDeviceMethods
    {
        #region Product Table
        /// <summary>
        /// Length of the product table. Layout (the device stand-in keeps the same):
        /// [0..3] device serial bytes 0..3 (byte 3 is shown first), [4..7] board serial bytes 0..3,
        /// [8] customer low byte, [9] customer high byte, [10] hardware release, [11] product release,
        /// [12] software version, [13] protocol version, [14] firmware program, [15] firmware version,
        /// [16] firmware type locked, [17] firmware number locked, [18] device features,
        /// [19..20] credits (low, high), [21] hardware status, [22..37] firmware name (ASCII, space padded).
        /// </summary>
        private const int ProductTableSize = 38;

        /// <summary>
        /// The product table bytes the device reports, or null when nothing answers.
        /// </summary>
        public static byte[] ReadProductInfoData(ConnectionFactory connectionFactory)
        {
            try
            {
                if (connectionFactory != null)
                {
                    return connectionFactory.ReadProductTable();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// The product the table describes, or null for missing or short data.
        /// </summary>
        public static Product ReadProductInfoDataFromByteArray(byte[] data)
        {
            if (data == null || data.Length < ProductTableSize)
            {
                return null;
            }
            return new Product
            {
                DeviceSerialNumber0 = data[0],
                DeviceSerialNumber1 = data[1],
                DeviceSerialNumber2 = data[2],
                DeviceSerialNumber3 = data[3],
                BoardSerialNumber0 = data[4],
                BoardSerialNumber1 = data[5],
                BoardSerialNumber2 = data[6],
                BoardSerialNumber3 = data[7],
                CustomerLowByte = data[8],
                CustomerHighByte = data[9],
                HardwareReleaseID = data[10],
                ProductReleaseID = data[11],
                SoftwareVersion = data[12],
                ProtocolVersion = data[13],
                FirmwareProgramNo = data[14],
                FirmwareVersion = data[15],
                FirmwareTypeLocked = data[16],
                FirmwareNumberLocked = data[17],
                DeviceFeatures = data[18],
                Credits = data[19] | (data[20] << 8),
                DeviceHardwareStatus = data[21],
                FirmwareName = Encoding.ASCII.GetString(data, 22, 16)
            };
        }
        #endregion

        #region Features And Customer Codes
        /// <summary>
        /// The bit of value at position bit (0 is the lowest), as 0 or 1.
        /// </summary>
        public static int GetBit(byte value, int bit)
        {
            return (value >> bit) & 1;
        }

        /// <summary>
        /// A device may be used by the program built for its own customer code.
        /// </summary>
        public static bool IsDeviceAllowedForCustomerCode(int deviceCustomerCode, int applicationCustomerCode)
        {
            return deviceCustomerCode == applicationCustomerCode;
        }
        #endregion

        #region Classification
        /// <summary>
        /// The classification command (0xF9) from the portal record: customer code (low, high),
        /// firmware type and number locks, and when accepting the board serial (high byte first).
        /// Null when the record can't give it.
        /// </summary>
        public static byte[] BuildClassification(Device device, Product product, bool accepting)
        {
            try
            {
                if (device == null || device.DeviceType == null)
                {
                    return null;
                }
                byte[] data = new byte[accepting ? 9 : 5];
                data[0] = 0xF9;
                data[1] = (byte)(device.DeviceType.CustomerCode & 0xFF);
                data[2] = (byte)((device.DeviceType.CustomerCode >> 8) & 0xFF);
                data[3] = Convert.ToByte(device.FirmwareTypeLocked);
                data[4] = Convert.ToByte(device.FirmwareNumberLocked);
                if (accepting)
                {
                    string[] parts = (device.BoardSerialNo ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 4)
                    {
                        return null;
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        byte value;
                        if (!byte.TryParse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                        {
                            return null;
                        }
                        data[5 + i] = value;
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
                return null;
            }
        }
        #endregion
    }
}
