/*
 * Groups three id enums as nested types of one static class.
 * TuningFactory.ListFirmwareVersionTypes enumerates FirmwareVersions whole and shows each member's
 * name as its description, so renaming or adding a member changes that list. ProductReleases
 * supplies the named ids in ListProductReleaseTypes, which adds ids 2, 12, 13 and 15 itself.
 */
namespace TuningLibrary.BL.FirmwareTalvaTra
{
    /// <summary>
    /// Firmware programs, firmware versions and product releases.
    /// </summary>
    public static class Common
    {
        public enum FirmwarePrograms
        {
            TALVATRA_TCU = 244,
            TALVATRA_TCU_v3_5 = 245,
            TALVATRA_ECU_v3 = 247,
            TALVATRA_ECU = 248
        }

        public enum FirmwareVersions
        {
            ECU = 1,
            TCU = 2,
            CamControl = 3,
            ElectronicThrottleControl = 4,
            Simulator = 5,
            BoostControl = 6,
            Serializer = 7,
            TestProgram = 8,
            RecoverProgram = 9,
            UpgradeProgram = 10,
            WiFiModule = 11,
            BodyComputer = 12,
            Activator = 13,
            PromoECU = 14,
            PromoTCU = 15,
            AlvivoRacing_ECU = 16,
            AlvivoRacing_TCU = 17,
            FanControl = 18,
            ClimateControl = 19
        }

        public enum ProductReleases
        {
            ECU = 1,
            PromoECU = 3,
            TestMap = 4,
            TestProgram = 5,
            TCU = 6,
            PromoTCU = 7,
            ETC = 8,
            FanControl = 9,
            ClimateControl = 10,
            SignalConverter = 11
        }
    }
}
