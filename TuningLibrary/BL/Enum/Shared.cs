namespace TuningLibrary.BL.Enum.Shared
{
    /// <summary>
    /// The kind of a write to the device.
    /// </summary>
    public enum CommandType
    {
        FlashWrite,
        CloneWrite,
        ThreePart,
        DeviceClassification,
        DeviceSerialisation
    }

    /// <summary>
    /// Product releases whose real-time table is 17 bytes long.
    /// </summary>
    public enum EnumHardwareReleaseType
    {
        ProductReleaseId150v850e1 = 2,
        ProductReleaseId200v850e1 = 15
    }

    /// <summary>
    /// Firmware programs that take no classification, serialisation or calibration commands.
    /// </summary>
    public enum EnumFirmwareProgramNo
    {
        Diag = 240,
        Boot = 241,
        ProDiag = 242,
        ProBoot = 243
    }

    /// <summary>
    /// Product releases with rules of their own.
    /// </summary>
    public enum ReleaseType
    {
        CoreTUNe2USB = 12,
        CoreEEZi = 13
    }

    /// <summary>
    /// Firmware programs with rules of their own.
    /// </summary>
    public enum FirmwareType
    {
        TUNeLoader = 253,
        Activator = 252
    }

    /// <summary>
    /// The customer codes of the program's builds.
    /// </summary>
    public enum DeviceManagerCustomerType
    {
        Generic = 4
    }
}
