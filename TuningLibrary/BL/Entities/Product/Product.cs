namespace TuningLibrary.BL.Entities.Product
{
    /// <summary>
    /// The product table a device reports: identity, versions, locks and features.
    /// </summary>
    public class Product
    {
        #region Table Values
        public byte DeviceSerialNumber0 { get; set; }
        public byte DeviceSerialNumber1 { get; set; }
        public byte DeviceSerialNumber2 { get; set; }
        public byte DeviceSerialNumber3 { get; set; }
        public byte BoardSerialNumber0 { get; set; }
        public byte BoardSerialNumber1 { get; set; }
        public byte BoardSerialNumber2 { get; set; }
        public byte BoardSerialNumber3 { get; set; }
        public byte CustomerLowByte { get; set; }
        public byte CustomerHighByte { get; set; }
        public int HardwareReleaseID { get; set; }
        public int ProductReleaseID { get; set; }
        public int SoftwareVersion { get; set; }
        public int ProtocolVersion { get; set; }
        public int FirmwareProgramNo { get; set; }
        public int FirmwareVersion { get; set; }
        public byte FirmwareTypeLocked { get; set; }
        public byte FirmwareNumberLocked { get; set; }
        public byte DeviceFeatures { get; set; }
        public int Credits { get; set; }
        public short DeviceHardwareStatus { get; set; }
        public string FirmwareName { get; set; } = "";
        #endregion

        #region Calculated Values
        /// <summary>
        /// The four serial bytes, high first, each as three digits ("001 002 003 004").
        /// </summary>
        public string CalculatedSerialNo
        {
            get
            {
                return DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + DeviceSerialNumber0.ToString().PadLeft(3, '0');
            }
        }

        /// <summary>
        /// The four board serial bytes, high first, as two hex digits each ("00 00 00 00" when none).
        /// </summary>
        public string CalculatedBoardSerialNo
        {
            get
            {
                return BoardSerialNumber3.ToString("X2") + " " + BoardSerialNumber2.ToString("X2") + " " + BoardSerialNumber1.ToString("X2") + " " + BoardSerialNumber0.ToString("X2");
            }
        }

        public int CalculatedHardwareReleaseID
        {
            get { return HardwareReleaseID; }
        }

        /// <summary>
        /// The customer code the firmware is branded with (high byte * 256 + low byte).
        /// </summary>
        public int CalculatedCustomerCode
        {
            get { return CustomerHighByte * 256 + CustomerLowByte; }
        }
        #endregion
    }
}
