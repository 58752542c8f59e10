using System.IO;

namespace TuningLibrary.BL.Methods
{
    /// <summary>
    /// File helpers shared by the programs.
    /// </summary>
    public static class GlobalMethods
    {
        /// <summary>
        /// The setup table a map file holds: the file is the table's bytes as the device keeps them.
        /// </summary>
        public static byte[] ReadSetupDataFromFile(string path)
        {
            return File.ReadAllBytes(path);
        }
    }
}
