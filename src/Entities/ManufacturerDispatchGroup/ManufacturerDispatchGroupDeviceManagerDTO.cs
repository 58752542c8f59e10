using System.Collections.Generic;

namespace DeviceManager.WPF.Entities.ManufacturerDispatchGroup
{
    /// <summary>
    /// A manufacturer's open dispatch group, as the portal lists it.
    /// </summary>
    public class ManufacturerDispatchGroupDeviceManagerDTO
    {
        public int ManufacturerDispatchGroupID { get; set; }

        public List<string> DeviceSerialNumbers { get; set; }
    }
}
