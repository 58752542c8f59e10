/*
 * Names the table ids that open each triplet (id, low limit, high limit) of the limit table that
 * ConnectionFactory.ReadLimitTable returns; the ids run 1 to 15.
 */
namespace TuningLibrary.BL.Enum.Tuning
{
    /// <summary>
    /// The table ids of the device's limit table.
    /// </summary>
    public enum TableLimitType
    {
        RpmModuleLimit = 1,
        SpeedModuleLimit = 2,
        MapKpaModuleLimit = 3,
        ThrottlePositionModuleLimit = 4,
        LambdaModuleLimit = 5,
        WaterTempModuleLimit = 6,
        AirTempModuleLimit = 7,
        PotModuleLimit = 8,
        BatteryModuleLimit = 9,
        AltitudeModuleLimit = 10,
        FuelPressureModuleLimit = 11,
        DwellUpSwitchLimit = 12,
        DwellDownSwitchLimit = 13,
        PedalPositionLimit = 14,
        ErrorCodeLimit = 15
    }
}
