namespace TuningLibrary.BL.Enum.Branding
{
    /// <summary>
    /// Brands by customer code.
    /// </summary>
    public enum EnumBrandingCustomerCode
    {
        OEM = 4
    }

    /// <summary>
    /// Portal member types.
    /// </summary>
    public enum EnumMemberType
    {
        Business = 2
    }
}
