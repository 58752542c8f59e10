using System;

namespace TuningLibrary.BL.Entities.Portal
{
    /// <summary>
    /// A device's record on the portal.
    /// </summary>
    public class Device
    {
        public int DeviceID { get; set; }
        public string SerialNo { get; set; }
        public string BoardSerialNo { get; set; }
        public int HardwareReleaseTypeID { get; set; }
        public DeviceTypeInfo DeviceType { get; set; }
        public int DeviceStatusTypeID { get; set; }
        public DeviceStatusTypeInfo DeviceStatusType { get; set; }
        public bool ForceAllowClassification { get; set; }
        public bool Classified { get; set; }
        public bool ManufacturerTestCompleted { get; set; }
        public bool TalvaTraTestCompleted { get; set; }
        public bool DealerTestCompleted { get; set; }
        public bool EeziRiderTestCompleted { get; set; }
        public bool BlockFirmwareLoad { get; set; }
        public string BatchNo { get; set; }
        public int DealerCompanyID { get; set; }
        public int FirmwareTypeLocked { get; set; }
        public int FirmwareNumberLocked { get; set; }
        public DateTime? GuaranteeDate { get; set; }
    }

    /// <summary>
    /// The kind of device a record is: its barcode code and the customer code it belongs to.
    /// </summary>
    public class DeviceTypeInfo
    {
        public string Code { get; set; }
        public int CustomerCode { get; set; }
    }

    /// <summary>
    /// The description of a record's status.
    /// </summary>
    public class DeviceStatusTypeInfo
    {
        public string Description { get; set; }
    }
}
