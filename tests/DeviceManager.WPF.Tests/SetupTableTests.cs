/*
 * Checks how a parsed 2048-byte setup table is written back as 2049 bytes: a command byte that
 * depends on the graphs-only flag, the first 2047 table bytes, and a byte-sum checksum of those
 * bytes.
 */
using DeviceManager.WPF.Methods;
using Xunit;

// Mono's type loader can crash when test classes start on several threads at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceManager.WPF.Tests
{
    /// <summary>
    /// The setup table as the save paths read it and write it back.
    /// </summary>
    public class SetupTableTests
    {
        private static byte[] SampleTable()
        {
            byte[] data = new byte[2048];
            for (int i = 0; i < data.Length; i++)
            {
                // A repeating pattern that is mostly non-zero, so any byte the round trip moves or
                // drops shows up.
                data[i] = (byte)(i * 7 + 3);
            }
            return data;
        }

        [Fact]
        public void SaveKeepsTableButPasswordsCommandByteAndChecksum()
        {
            byte[] original = SampleTable();
            var table = DeviceMethods.ReadSetupTableFromByte(original);
            table.Password1 = 0;
            table.Password2 = 0;
            table.Password3 = 0;

            byte[] written = DeviceMethods.CreateSetupTableByteArray(table, false);

            Assert.Equal(2049, written.Length);
            Assert.Equal(247, written[0]);
            int sum = 0;
            for (int i = 0; i < 2047; i++)
            {
                // Table offsets 236 to 238 are the only bytes the zeroed passwords may change, and
                // the table's old last byte gives way to the new checksum.
                byte expected = i >= 236 && i <= 238 ? (byte)0 : original[i];
                Assert.Equal(expected, written[i + 1]);
                sum += expected;
            }
            Assert.Equal((byte)sum, written[2048]);
            // Parsing and writing must leave the input array unchanged.
            Assert.Equal(SampleTable(), original);
        }

        [Fact]
        public void GraphsOnlySaveStartsWithItsCommandByte()
        {
            byte[] written = DeviceMethods.CreateSetupTableByteArray(DeviceMethods.ReadSetupTableFromByte(SampleTable()), true);

            Assert.Equal(0xF6, written[0]);
        }

        [Fact]
        public void ShortMapTableIsPaddedAndGetsAChecksum()
        {
            byte[] mapTable = new byte[2047];
            mapTable[0] = 200;
            mapTable[2046] = 100;

            byte[] written = DeviceMethods.CreateSetupTableByteArray(DeviceMethods.ReadSetupTableFromByte(mapTable), false);

            Assert.Equal(2049, written.Length);
            Assert.Equal(100, written[2047]);
            // Only offsets 0 and 2046 are set, so the checksum is (200 + 100) mod 256 = 44.
            Assert.Equal(44, written[2048]);
        }
    }
}
