using System;
using System.Collections.Generic;

namespace TuningLibrary.BL.Entities.Branding
{
    using TuningLibrary.BL.Factories.Tuning;
    using TuningLibrary.BL.Methods;
    using ComboBoxBindItem = TuningLibrary.BL.Entities.ComboBoxBindItem.ComboBoxBindItem;

    /// <summary>
    /// What a brand's build of the programs shows and allows.
    /// </summary>
    public class Branding
    {
        public Branding(int customerCode)
        {
            CustomerCode = customerCode;
            hardwareReleaseTypeList = TuningFactory.ListHardwareReleaseTypes(customerCode);
        }

        public int CustomerCode { get; }

        public string TunerName { get; } = "Generic";

        /// <summary>
        /// The portal's base address, from the PortalURL setting.
        /// </summary>
        public string PortalURL
        {
            get { return ConfigurationMethods.RetrieveSettings("PortalURL", TypeCode.String).TrimEnd('/'); }
        }

        public bool AllowStartupMaps { get; } = true;

        public bool AllowUpdates { get; } = true;

        public bool CanRebrand { get; } = true;

        public bool PromptTermsAndConditions { get; } = true;

        /// <summary>
        /// The map files the brand opens, as a file dialog pattern ("*.x;*.y").
        /// </summary>
        public string DeviceManagerFileExtensions { get; } = "*.map;*.dmap";

        public List<ComboBoxBindItem> hardwareReleaseTypeList { get; set; }
    }
}
