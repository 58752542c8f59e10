// Stand-in for the tuning device's firmware, run on the device end of a socat pseudo-terminal pair:
//   socat pty,raw,echo=0,link=<dir>/ttyCOM1 pty,raw,echo=0,link=<dir>/ttyDEV1
//   dotnet run --project stubs/Device -- <dir>/ttyDEV1 [product.json]
// It keeps a product, setup, real-time and limit table and answers the Device Manager's frames
// (two length bytes, low then high, then the payload) as TuningLibrary's ConnectionFactory sends them.
// Product table layout (the same as SharedDeviceMethods.ReadProductInfoDataFromByteArray reads):
// [0..3] device serial bytes 0..3 (byte 3 is shown first), [4..7] board serial bytes 0..3,
// [8] customer low byte, [9] customer high byte, [10] hardware release, [11] product release,
// [12] software version, [13] protocol version, [14] firmware program, [15] firmware version,
// [16] firmware type locked, [17] firmware number locked, [18] device features,
// [19..20] credits (low, high), [21] hardware status, [22..37] firmware name (ASCII, space padded).
// Boot mode (after 248) takes only the loader's frames (see BootLoad below and stubs/efm8load).

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace DeviceStandIn
{
    #region Settings
    /// <summary>
    /// What the unit is: read from the optional JSON file, defaults otherwise.
    /// </summary>
    public class DeviceSettings
    {
        public string SerialNo { get; set; } = "001 002 003 004";
        public string BoardSerialNo { get; set; } = "00 00 00 00";
        public int HardwareReleaseID { get; set; } = 1;
        public int CustomerCode { get; set; } = 4;
        public int ProductReleaseID { get; set; } = 1;
        public int SoftwareVersion { get; set; } = 1;
        public int ProtocolVersion { get; set; } = 2;
        public int FirmwareProgramNo { get; set; } = 251;
        public int FirmwareVersion { get; set; } = 1;
        public int FirmwareTypeLocked { get; set; }
        public int FirmwareNumberLocked { get; set; }
        public int DeviceFeatures { get; set; } = 1;
        public int Credits { get; set; }
        public int DeviceHardwareStatus { get; set; }
        public string FirmwareName { get; set; } = "STAND-IN";
        public string EngineName { get; set; } = "TEST ENGINE";
        public int FlashMemory { get; set; } = 64;
        public List<int[]> Limits { get; set; } = new List<int[]> { new[] { 1, 20, 120 }, new[] { 3, 10, 90 } };
    }
    #endregion

    /// <summary>
    /// The firmware's tables and its answer to each command.
    /// </summary>
    public class DeviceFirmware
    {
        #region Command Bytes
        private const byte ReadProduct = 252;
        private const byte ReadSetup = 253;
        private const byte ReadLimits = 250;
        private const byte Classification = 249;
        private const byte BootMode = 248;
        private const byte Save = 247;
        private const byte GraphsSave = 246;
        private const byte WholeTable = 251;
        private const byte ThreePart = 240;
        private const byte Refused = 0;

        // Loader frames in boot mode: start (+ 4-byte length), data, end (+ 4-byte sum).
        private const byte BootStart = 0xB0;
        private const byte BootData = 0xB1;
        private const byte BootEnd = 0xB2;

        private const int SetupSize = 2048;
        private const int GraphStart = 256;
        private const int GraphEnd = 2045;
        #endregion

        private readonly byte[] product = new byte[38];
        private readonly byte[] setup = new byte[SetupSize];
        private readonly List<int[]> limits;
        private readonly Dictionary<byte, byte> cloneValues = new Dictionary<byte, byte>();
        private bool limitsRead;
        private int tick;
        private bool bootMode;
        private MemoryStream firmware;
        private uint firmwareLength;

        #region Tables
        public DeviceFirmware(DeviceSettings settings)
        {
            byte[] serial = ParseBytes(settings.SerialNo, 10);
            byte[] board = ParseBytes(settings.BoardSerialNo, 16);
            for (int i = 0; i < 4; i++)
            {
                product[i] = serial[3 - i];
                product[4 + i] = board[3 - i];
            }
            product[8] = (byte)(settings.CustomerCode & 0xFF);
            product[9] = (byte)(settings.CustomerCode >> 8);
            product[10] = (byte)settings.HardwareReleaseID;
            product[11] = (byte)settings.ProductReleaseID;
            product[12] = (byte)settings.SoftwareVersion;
            product[13] = (byte)settings.ProtocolVersion;
            product[14] = (byte)settings.FirmwareProgramNo;
            product[15] = (byte)settings.FirmwareVersion;
            product[16] = (byte)settings.FirmwareTypeLocked;
            product[17] = (byte)settings.FirmwareNumberLocked;
            product[18] = (byte)settings.DeviceFeatures;
            product[19] = (byte)(settings.Credits & 0xFF);
            product[20] = (byte)(settings.Credits >> 8);
            product[21] = (byte)settings.DeviceHardwareStatus;
            Encoding.ASCII.GetBytes(settings.FirmwareName.PadRight(16).Substring(0, 16)).CopyTo(product, 22);

            setup[4] = (byte)settings.FlashMemory;
            Encoding.ASCII.GetBytes(settings.EngineName.PadRight(15).Substring(0, 15)).CopyTo(setup, 200);
            UpdateChecksum();

            limits = settings.Limits;
        }

        /// <summary>
        /// "001 002 003 004" (decimal) or "0A 0B 0C 0D" (hex) as four bytes, high first.
        /// </summary>
        private static byte[] ParseBytes(string text, int numberBase)
        {
            string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4)
            {
                throw new ArgumentException("Four bytes expected: " + text);
            }
            return parts.Select(p => Convert.ToByte(p, numberBase)).ToArray();
        }

        /// <summary>
        /// [2047] is the low byte of the sum of [0..2046].
        /// </summary>
        private void UpdateChecksum()
        {
            int sum = 0;
            for (int i = 0; i < SetupSize - 1; i++)
            {
                sum += setup[i];
            }
            setup[SetupSize - 1] = (byte)sum;
        }

        /// <summary>
        /// Readings that move on each read; byte 9 is 250 once the limit table has been read.
        /// </summary>
        private byte[] RealTimeTable(int size)
        {
            tick++;
            byte[] data = new byte[size];
            data[0] = (byte)(10 + tick % 50);
            data[1] = (byte)(tick % 120);
            data[2] = (byte)(30 + tick % 70);
            data[3] = (byte)(tick % 100);
            data[4] = (byte)(95 + tick % 10);
            data[5] = 85;
            data[6] = 25;
            data[7] = (byte)(tick % 100);
            data[8] = (byte)(125 + tick % 5);
            data[9] = limitsRead ? (byte)250 : (byte)12;
            data[10] = 30;
            data[11] = (byte)(tick % 2);
            data[12] = (byte)((tick + 1) % 2);
            data[13] = (byte)(tick % 100);
            for (int i = 15; i < size; i++)
            {
                data[i] = (byte)(tick % 200);
            }
            return data;
        }

        private byte[] LimitTable()
        {
            limitsRead = true;
            List<byte> data = new List<byte>();
            foreach (int[] limit in limits)
            {
                data.AddRange(limit.Select(v => (byte)v));
            }
            data.AddRange(new byte[] { 250, 250, 250 });
            return data.ToArray();
        }
        #endregion

        #region Commands
        /// <summary>
        /// The reply payload to one frame's payload, or null for no reply.
        /// </summary>
        public byte[] Handle(byte[] frame)
        {
            if (frame.Length == 0)
            {
                return null;
            }
            if (bootMode)
            {
                return BootLoad(frame);
            }
            byte command = frame[0];
            switch (command)
            {
                case ReadProduct:
                    return (byte[])product.Clone();
                case ReadSetup:
                    return (byte[])setup.Clone();
                case 15:
                case 17:
                    return RealTimeTable(command);
                case ReadLimits:
                    return LimitTable();
                case Classification:
                    if (frame.Length != 5 && frame.Length != 9)
                    {
                        return new[] { Refused };
                    }
                    product[8] = frame[1];
                    product[9] = frame[2];
                    product[16] = frame[3];
                    product[17] = frame[4];
                    if (frame.Length == 9)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            product[4 + i] = frame[8 - i];
                        }
                    }
                    return new[] { command };
                case WholeTable:
                case Save:
                    if (frame.Length < SetupSize)
                    {
                        return new[] { Refused };
                    }
                    Array.Copy(frame, 1, setup, 0, Math.Min(frame.Length - 1, SetupSize));
                    UpdateChecksum();
                    return new[] { command };
                case GraphsSave:
                    if (frame.Length < GraphEnd + 2)
                    {
                        return new[] { Refused };
                    }
                    Array.Copy(frame, GraphStart + 1, setup, GraphStart, GraphEnd - GraphStart + 1);
                    UpdateChecksum();
                    return new[] { command };
                case ThreePart:
                    if (frame.Length != 3 || frame[1] < 1 || frame[1] > 3)
                    {
                        return new[] { Refused };
                    }
                    cloneValues[frame[1]] = frame[2];
                    return new[] { command };
                case BootMode:
                    // Only a unit with a bootloader (feature bit 0) can take new firmware.
                    if ((product[18] & 1) == 0)
                    {
                        return new[] { Refused };
                    }
                    bootMode = true;
                    return new[] { command };
                default:
                    return new[] { Refused };
            }
        }

        /// <summary>
        /// The loader's frames: start with the length, data blocks, end with the byte sum.
        /// A good end answers {0xB2, 0} and leaves boot mode; a bad one {0xB2, 1}.
        /// </summary>
        private byte[] BootLoad(byte[] frame)
        {
            switch (frame[0])
            {
                case BootStart:
                    if (frame.Length != 5)
                    {
                        return null;
                    }
                    firmware = new MemoryStream();
                    firmwareLength = BitConverter.ToUInt32(frame, 1);
                    return new[] { BootStart };
                case BootData:
                    if (firmware == null)
                    {
                        return null;
                    }
                    firmware.Write(frame, 1, frame.Length - 1);
                    return new[] { BootData };
                case BootEnd:
                    if (firmware == null || frame.Length != 5)
                    {
                        return null;
                    }
                    uint sum = 0;
                    foreach (byte b in firmware.ToArray())
                    {
                        sum += b;
                    }
                    bool good = firmware.Length == firmwareLength && sum == BitConverter.ToUInt32(frame, 1);
                    Console.WriteLine(good ? "Firmware loaded: " + firmware.Length + " bytes" : "Firmware rejected");
                    firmware = null;
                    bootMode = !good;
                    return new byte[] { BootEnd, (byte)(good ? 0 : 1) };
                default:
                    return null;
            }
        }
        #endregion
    }

    public static class Program
    {
        #region Serial Loop
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Device <port> [product.json]");
                return 2;
            }
            DeviceSettings settings = new DeviceSettings();
            if (args.Length > 1)
            {
                settings = JsonSerializer.Deserialize<DeviceSettings>(File.ReadAllText(args[1]), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            DeviceFirmware device = new DeviceFirmware(settings);

            using (SerialPort port = new SerialPort(args[0], 115200, Parity.None, 8, StopBits.One))
            {
                port.ReadTimeout = 1000;
                port.Open();
                Console.WriteLine("Device stand-in on " + args[0]);
                while (true)
                {
                    byte[] header = ReadExact(port, 2);
                    if (header == null)
                    {
                        continue;
                    }
                    int length = header[0] | (header[1] << 8);
                    byte[] frame = length <= 8192 ? ReadExact(port, length) : null;
                    if (frame == null)
                    {
                        // A stalled or impossible frame is dropped with whatever follows it.
                        port.DiscardInBuffer();
                        continue;
                    }
                    byte[] reply = device.Handle(frame);
                    if (reply != null)
                    {
                        byte[] output = new byte[reply.Length + 2];
                        output[0] = (byte)(reply.Length & 0xFF);
                        output[1] = (byte)(reply.Length >> 8);
                        reply.CopyTo(output, 2);
                        port.Write(output, 0, output.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Exactly count bytes, or null when the line goes quiet first.
        /// </summary>
        private static byte[] ReadExact(SerialPort port, int count)
        {
            byte[] data = new byte[count];
            int read = 0;
            try
            {
                while (read < count)
                {
                    read += port.Read(data, read, count - read);
                }
            }
            catch (TimeoutException)
            {
                return null;
            }
            return data;
        }
        #endregion
    }
}
