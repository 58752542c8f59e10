namespace TuningLibrary.BL.Enum.Portal
{
    /// <summary>
    /// Portal member types that grant access.
    /// </summary>
    public enum AccessLevelType
    {
        Manufacturer = 5
    }

    /// <summary>
    /// Portal device statuses (1 new, 7 active, 8 blacklisted).
    /// </summary>
    public enum DeviceStatusType
    {
        Dispatched = 4,
        Received = 5,
        Configured = 6
    }
}
