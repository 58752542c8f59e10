namespace TuningLibrary.BL.Enum.Device
{
    /// <summary>
    /// The first byte of a three-part command.
    /// </summary>
    public enum DeviceCommandType
    {
        CloneWrite = 240
    }

    /// <summary>
    /// The second byte of a three-part command: what its value sets.
    /// </summary>
    public enum DeviceOperationType
    {
        CloneWriteCode = 1,
        CloneWriteSize = 2,
        CloneWriteHWVersion = 3
    }
}
