// Stand-in for the vendor's firmware loader efm8load.exe, which the Device Manager embeds and runs
// after putting the device into boot mode (command 248). Usage: efm8load -p <port> [-b <baud>] <file>
// It speaks the device stand-in's boot protocol, in frames of two length bytes (low, high) and a
// payload: {0xB0, length as 4 bytes} -> {0xB0}; {0xB1, up to 256 file bytes} -> {0xB1} for each
// block; {0xB2, byte sum as 4 bytes} -> {0xB2, 0} when the device took the file.
// It prints "[ 0 ]" on success and "[ 1 ] <reason>" on failure (exit code 0 or 1).

using System;
using System.IO;
using System.IO.Ports;

namespace Efm8LoadStandIn
{
    public static class Program
    {
        #region Loader
        private const byte BootStart = 0xB0;
        private const byte BootData = 0xB1;
        private const byte BootEnd = 0xB2;
        private const int BlockSize = 256;

        public static int Main(string[] args)
        {
            string portName = null;
            string filePath = null;
            int baudRate = 115200;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-p" && i + 1 < args.Length)
                {
                    portName = args[++i];
                }
                else if (args[i] == "-b" && i + 1 < args.Length)
                {
                    baudRate = Convert.ToInt32(args[++i]);
                }
                else
                {
                    filePath = args[i];
                }
            }
            if (portName == null || filePath == null)
            {
                Console.WriteLine("usage: efm8load -p <port> [-b <baud>] <file>");
                return 2;
            }

            try
            {
                byte[] file = File.ReadAllBytes(filePath);
                uint sum = 0;
                foreach (byte b in file)
                {
                    sum += b;
                }
                using (SerialPort port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One))
                {
                    port.ReadTimeout = 2000;
                    port.WriteTimeout = 2000;
                    port.Open();
                    port.DiscardInBuffer();

                    Console.WriteLine("Loading " + Path.GetFileName(filePath) + " (" + file.Length + " bytes) on " + portName);
                    Send(port, BootStart, BitConverter.GetBytes((uint)file.Length), 0, 4, "the device is not in boot mode");
                    for (int offset = 0; offset < file.Length; offset += BlockSize)
                    {
                        Send(port, BootData, file, offset, Math.Min(BlockSize, file.Length - offset), "block at " + offset + " not taken");
                    }
                    byte[] reply = Send(port, BootEnd, BitConverter.GetBytes(sum), 0, 4, "no answer to the end of the load");
                    if (reply.Length < 2 || reply[1] != 0)
                    {
                        throw new IOException("the device rejected the file");
                    }
                }
                Console.WriteLine("[ 0 ]");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ 1 ] " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Sends one frame of the command and the data, and returns the reply that echoes the command.
        /// </summary>
        private static byte[] Send(SerialPort port, byte command, byte[] data, int offset, int count, string failure)
        {
            byte[] frame = new byte[count + 3];
            frame[0] = (byte)((count + 1) & 0xFF);
            frame[1] = (byte)((count + 1) >> 8);
            frame[2] = command;
            Array.Copy(data, offset, frame, 3, count);
            port.Write(frame, 0, frame.Length);

            byte[] header = ReadExact(port, 2);
            byte[] reply = header == null ? null : ReadExact(port, header[0] | (header[1] << 8));
            if (reply == null || reply.Length == 0 || reply[0] != command)
            {
                throw new IOException(failure);
            }
            return reply;
        }

        /// <summary>
        /// Exactly count bytes, or null on a timeout.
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
