using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Enum.Device;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Methods;
using Xunit;

namespace TuningLibrary.Tests
{
    #region Fixture
    /// <summary>
    /// A socat pseudo-terminal pair with the device stand-in (stubs/Device) on its ttyDEV1 end;
    /// the program's side is PortName (ttyCOM1).
    /// </summary>
    public sealed class DeviceLink : IDisposable
    {
        private readonly Process socat;
        private readonly Process device;
        /// <summary>
        /// A fresh temporary folder per link, so the links that several tests build never share
        /// port names or product files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "devlink-" + Guid.NewGuid().ToString("N"));

        public string PortName { get; }

        public DeviceLink() : this(null, true)
        {
        }

        internal DeviceLink(string productJson, bool startDevice)
        {
            Directory.CreateDirectory(folder);
            PortName = Path.Combine(folder, "ttyCOM1");
            string devicePort = Path.Combine(folder, "ttyDEV1");
            // Both pty ends are raw with echo off, so bytes reach the other side unchanged and
            // nothing is reflected back to the sender.
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + PortName + " pty,raw,echo=0,link=" + devicePort) { UseShellExecute = false });
            // Waits up to 50 × 100 ms = 5 s for socat to create both links, then goes on whether
            // or not they appeared.
            for (int i = 0; i < 50 && !(File.Exists(PortName) && File.Exists(devicePort)); i++)
            {
                Thread.Sleep(100);
            }
            if (!startDevice)
            {
                return;
            }

            string arguments = "\"" + StubPath("Device") + "\" " + devicePort;
            if (productJson != null)
            {
                File.WriteAllText(Path.Combine(folder, "product.json"), productJson);
                arguments += " " + Path.Combine(folder, "product.json");
            }
            device = Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            device.OutputDataReceived += (s, e) => { };
            device.BeginOutputReadLine();

            ConnectionFactory probe = new ConnectionFactory(PortName);
            try
            {
                for (int i = 0; i < 50; i++)
                {
                    if (probe.ReadProductTable() != null)
                    {
                        return;
                    }
                    Thread.Sleep(200);
                }
            }
            finally
            {
                // The probe always releases the port, so the tests' own connections can open it.
                probe.Disconnect();
            }
            throw new InvalidOperationException("The device stand-in did not answer on " + PortName);
        }

        /// <summary>
        /// A stand-in built beside the tests: stubs/name/bin/configuration/net10.0/name.dll.
        /// </summary>
        public static string StubPath(string name)
        {
            // The tests run from …/bin/<configuration>/<framework>, so output.Parent.Name below is
            // the configuration folder, which the stubs are built into as well.
            DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            DirectoryInfo root = output;
            // Walks up from the test output to the folder that holds DeviceManager.sln.
            while (!File.Exists(Path.Combine(root.FullName, "DeviceManager.sln")))
            {
                root = root.Parent;
            }
            return Path.Combine(root.FullName, "stubs", name, "bin", output.Parent.Name, "net10.0", name + ".dll");
        }

        public void Dispose()
        {
            // The device is killed before socat, each with its whole process tree, and the folder
            // is deleted only after both have exited.
            foreach (Process process in new[] { device, socat })
            {
                if (process != null)
                {
                    process.Kill(true);
                    process.WaitForExit();
                    process.Dispose();
                }
            }
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// ICollectionFixture makes xUnit create one DeviceLink for the collection, pass it to each
    /// test class constructor, and dispose it after the last test.
    /// </summary>
    [CollectionDefinition("DeviceLink")]
    public class DeviceLinkCollection : ICollectionFixture<DeviceLink>
    {
    }
    #endregion

    [Collection("DeviceLink")]
    public class DeviceLinkTests
    {
        private readonly DeviceLink link;

        public DeviceLinkTests(DeviceLink link)
        {
            this.link = link;
        }

        /// <summary>
        /// Reads the raw product bytes from the device and parses them, giving null when nothing
        /// answers.
        /// </summary>
        private static Product ReadProduct(ConnectionFactory connectionFactory)
        {
            return SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));
        }

        #region Connect And Product
        [Fact]
        public void ConnectReadsTheProductTable()
        {
            ConnectionFactory connectionFactory = new ConnectionFactory(link.PortName);
            try
            {
                Assert.True(connectionFactory.SerialPort.IsOpen);
                Product product = ReadProduct(connectionFactory);

                Assert.Equal("001 002 003 004", product.CalculatedSerialNo);
                Assert.Equal("00 00 00 00", product.CalculatedBoardSerialNo);
                Assert.Equal(1, product.CalculatedHardwareReleaseID);
                Assert.Equal(1, product.ProductReleaseID);
                Assert.Equal(251, product.FirmwareProgramNo);
                Assert.True(SharedDeviceMethods.IsDeviceAllowedForCustomerCode(product.CalculatedCustomerCode, 4));
                Assert.False(SharedDeviceMethods.IsDeviceAllowedForCustomerCode(product.CalculatedCustomerCode, 5));
                Assert.Equal("1.2", product.SoftwareVersion + "." + product.ProtocolVersion);
                Assert.Equal(1, SharedDeviceMethods.GetBit(product.DeviceFeatures, 0));
                Assert.Equal(0, SharedDeviceMethods.GetBit(product.DeviceFeatures, 2));
            }
            finally
            {
                connectionFactory.Disconnect();
            }
        }

        [Fact]
        public void ProductTableTooShortOrMissingGivesNoProduct()
        {
            Assert.Null(SharedDeviceMethods.ReadProductInfoDataFromByteArray(null));
            // 37 bytes are too short to parse, and the result is null, not an exception.
            Assert.Null(SharedDeviceMethods.ReadProductInfoDataFromByteArray(new byte[37]));
            Assert.Null(SharedDeviceMethods.ReadProductInfoData(null));
        }
        #endregion

        #region Classification
        [Fact]
        public void AcceptingAndClassifyingAFreshUnitStoresThePortalValues()
        {
            // Serial bytes of 255 and customer code 65535 seed a unit that has not been classified
            // yet.
            using (DeviceLink fresh = new DeviceLink("{ \"SerialNo\": \"255 255 255 255\", \"CustomerCode\": 65535 }", true))
            {
                ConnectionFactory connectionFactory = new ConnectionFactory(fresh.PortName);
                try
                {
                    Product product = ReadProduct(connectionFactory);
                    Assert.Equal("255 255 255 255", product.CalculatedSerialNo);
                    Device record = new Device { BoardSerialNo = "1A 2B 3C 4D", DeviceType = new DeviceTypeInfo { CustomerCode = 260 }, FirmwareTypeLocked = 2, FirmwareNumberLocked = 7 };

                    // With true, the classification carries the record's board serial, customer
                    // code and firmware locks; the device answers with 0xF9.
                    byte[] reply = connectionFactory.WriteToSerial(new Command(CommandType.DeviceClassification, SharedDeviceMethods.BuildClassification(record, product, true)), false, 0);
                    Assert.Equal(0xF9, reply[0]);
                    // Reading the product table again shows the values the device stored, not the
                    // ones sent.
                    product = ReadProduct(connectionFactory);
                    Assert.Equal("1A 2B 3C 4D", product.CalculatedBoardSerialNo);
                    Assert.Equal(260, product.CalculatedCustomerCode);
                    Assert.Equal(2, product.FirmwareTypeLocked);
                    Assert.Equal(7, product.FirmwareNumberLocked);

                    // Classifying leaves the board serial the unit already holds.
                    record.BoardSerialNo = null;
                    record.FirmwareNumberLocked = 9;
                    reply = connectionFactory.WriteToSerial(new Command(CommandType.DeviceClassification, SharedDeviceMethods.BuildClassification(record, product, false)), false, 0);
                    Assert.Equal(0xF9, reply[0]);
                    product = ReadProduct(connectionFactory);
                    Assert.Equal("1A 2B 3C 4D", product.CalculatedBoardSerialNo);
                    Assert.Equal(9, product.FirmwareNumberLocked);
                    // Classifying never changes the unit's own serial number.
                    Assert.Equal("255 255 255 255", product.CalculatedSerialNo);
                }
                finally
                {
                    connectionFactory.Disconnect();
                }
            }
        }

        [Fact]
        public void ClassificationTheRecordCantGiveIsNull()
        {
            Product product = new Product();
            DeviceTypeInfo type = new DeviceTypeInfo { CustomerCode = 4 };

            Assert.Null(SharedDeviceMethods.BuildClassification(null, product, false));
            // With true, a record must give both a device type and a board serial.
            Assert.Null(SharedDeviceMethods.BuildClassification(new Device { BoardSerialNo = "00 00 00 01" }, product, true));
            Assert.Null(SharedDeviceMethods.BuildClassification(new Device { DeviceType = type }, product, true));
            // The board serial must be four space-separated hex pairs: three pairs or a non-hex
            // pair such as ZZ give null.
            Assert.Null(SharedDeviceMethods.BuildClassification(new Device { DeviceType = type, BoardSerialNo = "1A 2B 3C" }, product, true));
            Assert.Null(SharedDeviceMethods.BuildClassification(new Device { DeviceType = type, BoardSerialNo = "1A 2B 3C ZZ" }, product, true));
            // 300 is above a byte's 255, so even without the board serial the build gives null.
            Assert.Null(SharedDeviceMethods.BuildClassification(new Device { DeviceType = type, FirmwareTypeLocked = 300 }, product, false));
        }
        #endregion

        #region Setup, Real-Time And Limit Tables
        [Fact]
        public void WholeSetupTableWriteReadsBack()
        {
            ConnectionFactory connectionFactory = new ConnectionFactory(link.PortName);
            try
            {
                byte[] setup = connectionFactory.ReadSetupDataTable();
                Assert.Equal(2048, setup.Length);
                // Changes three bytes, so the read-back shows whether the write took effect.
                setup[13] = 33;
                setup[63] = 56;
                setup[102] = 11;
                // The write frame is command byte 251 followed by the 2048 table bytes.
                byte[] tableData = new byte[setup.Length + 1];
                setup.CopyTo(tableData, 1);
                // tableData[2047] is table offset 2046, the last byte before the checksum; the
                // final byte sent is the checksum that was read earlier.
                tableData[tableData.Length - 2] = 60;
                tableData[0] = 251;

                byte[] reply = connectionFactory.WriteToSerial(new Command(CommandType.DeviceSerialisation, tableData), false, 0);
                Assert.Equal(251, reply[0]);
                byte[] readBack = connectionFactory.ReadSetupDataTable();
                Assert.Equal(tableData.Skip(1).Take(2047), readBack.Take(2047));
                // Whatever checksum is sent, the stored last byte must be the byte sum of the 2047
                // bytes that were read back.
                Assert.Equal((byte)readBack.Take(2047).Sum(b => b), readBack[2047]);
            }
            finally
            {
                connectionFactory.Disconnect();
            }
        }

        [Fact]
        public void RealTimeTablesFlagTheLimitTableOnceItIsRead()
        {
            ConnectionFactory connectionFactory = new ConnectionFactory(link.PortName);
            try
            {
                byte[] first = connectionFactory.ReadRealTimeTable(15);
                byte[] second = connectionFactory.ReadRealTimeTable(17);
                Assert.Equal(15, first.Length);
                Assert.Equal(17, second.Length);
                // The requested length selects a different table, and the two tables must differ
                // in their first byte.
                Assert.NotEqual(first[0], second[0]);
                // Before the limit table is read, byte 9 of the real-time table must not hold the
                // value 250.
                Assert.NotEqual(250, second[9]);

                byte[] limits = connectionFactory.ReadLimitTable();
                // The limit table consists of three-byte entries and ends with an entry of 250,
                // 250, 250.
                Assert.Equal(0, limits.Length % 3);
                Assert.Equal(new byte[] { 250, 250, 250 }, limits.Skip(limits.Length - 3));
                // Reading the limit table sets the value 250 in byte 9 of later real-time tables;
                // this state stays in the shared device for later tests.
                Assert.Equal(250, connectionFactory.ReadRealTimeTable(15)[9]);
            }
            finally
            {
                connectionFactory.Disconnect();
            }
        }
        #endregion

        #region Commands
        [Fact]
        public void ClonePreambleIsAcknowledgedWhenPacedForBluetooth()
        {
            ConnectionFactory connectionFactory = new ConnectionFactory(link.PortName);
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                // true with 20 asks for a paced send, and the reply must echo the clone-write
                // command.
                byte[] reply = connectionFactory.WriteToSerial(new Command(CommandType.ThreePart, new byte[] { (byte)DeviceCommandType.CloneWrite, (byte)DeviceOperationType.CloneWriteSize, 71 }), true, 20);
                Assert.Equal((byte)DeviceCommandType.CloneWrite, reply[0]);
                // The paced send of this preamble must take at least 100 ms.
                Assert.True(watch.ElapsedMilliseconds >= 100);
            }
            finally
            {
                connectionFactory.Disconnect();
            }
        }

        [Fact]
        public void BootModeTakesFirmwareFromTheLoader()
        {
            ConnectionFactory connectionFactory = new ConnectionFactory(link.PortName);
            // Command 248 puts the device into boot mode, and its reply echoes 248.
            byte[] reply = connectionFactory.WriteToSerial(new Command(CommandType.FlashWrite, new byte[] { 248 }), false, 0);
            Assert.Equal(248, reply[0]);
            // The port is released here so the loader process can open it.
            connectionFactory.Disconnect();

            string firmware = Path.GetTempFileName();
            try
            {
                // 3000 bytes are sent by the loader as eleven full 256-byte blocks and one block
                // of 184 bytes.
                File.WriteAllBytes(firmware, Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray());
                Assert.Contains("[ 0 ]", RunLoader(firmware));

                // Back out of boot mode, the device answers again and a second load is refused.
                connectionFactory = new ConnectionFactory(link.PortName);
                Assert.NotNull(ReadProduct(connectionFactory));
                connectionFactory.Disconnect();
                // The device has left boot mode, so the loader's start frame goes unanswered and
                // it reports a failure.
                Assert.DoesNotContain("[ 0 ]", RunLoader(firmware));
            }
            finally
            {
                File.Delete(firmware);
            }
        }

        private string RunLoader(string firmware)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + DeviceLink.StubPath("efm8load") + "\" -p " + link.PortName + " " + firmware) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process loader = Process.Start(start))
            {
                // Stdout is read to the end before WaitForExit, so the loader cannot block on a
                // full output pipe.
                string output = loader.StandardOutput.ReadToEnd();
                loader.WaitForExit();
                return output;
            }
        }
        #endregion

        #region Nothing Answers
        [Fact]
        public void PortWhereNothingAnswersGivesNullQuickly()
        {
            // The pty pair exists but no device is started, so nothing ever answers.
            using (DeviceLink silent = new DeviceLink(null, false))
            {
                ConnectionFactory connectionFactory = new ConnectionFactory(silent.PortName);
                try
                {
                    Assert.True(connectionFactory.SerialPort.IsOpen);
                    Stopwatch watch = Stopwatch.StartNew();
                    // The product read must give up and return null in under 1.5 s.
                    Assert.Null(ReadProduct(connectionFactory));
                    Assert.True(watch.ElapsedMilliseconds < 1500);
                    Assert.Null(connectionFactory.ReadRealTimeTable(15));
                }
                finally
                {
                    connectionFactory.Disconnect();
                }
            }

            // The port path's folder does not exist, so the port cannot be opened.
            ConnectionFactory missing = new ConnectionFactory(Path.Combine(Path.GetTempPath(), "no-such-dir", "ttyCOM9"));
            Assert.True(missing.SerialPort == null || !missing.SerialPort.IsOpen);
            // Writing to an unopened port gives null rather than throwing, and Disconnect must
            // still be callable afterwards.
            Assert.Null(missing.WriteToSerial(new Command(CommandType.FlashWrite, new byte[] { 248 }), false, 0));
            missing.Disconnect();
        }
        #endregion
    }
}
