/*
 * Numbers the hardware releases 1 to 28 as int constants. TuningFactory.ListHardwareReleaseTypes
 * builds its id and name list by reflecting over these fields, so each constant added here becomes
 * a list entry named after the field. That list also appends ids 30 and 40, so a new constant with
 * either id would show up twice.
 */
namespace TuningLibrary.BL.Classes
{
    /// <summary>
    /// The hardware release ids of the devices.
    /// </summary>
    public static class HardwareReleaseIDs
    {
        public const int T1 = 1;
        public const int V5 = 2;
        public const int M500 = 3;
        public const int P950 = 4;
        public const int M600 = 5;
        public const int MT300 = 6;
        public const int MXsport = 7;
        public const int Santiago = 8;
        public const int Panther = 9;
        public const int OZ = 10;
        public const int OTA = 11;
        public const int NE5 = 12;
        public const int EEF = 13;
        public const int EES = 14;
        public const int MD500 = 15;
        public const int ET = 16;
        public const int ER = 17;
        public const int TC = 18;
        public const int NT9 = 19;
        public const int NB9 = 20;
        public const int EY = 21;
        public const int EG = 22;
        public const int OG = 23;
        public const int MG = 24;
        public const int EA = 25;
        public const int CA = 26;
        public const int SC = 27;
        public const int BC = 28;
    }
}
