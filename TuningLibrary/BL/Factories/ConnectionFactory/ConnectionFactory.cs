using System;
using System.IO.Ports;
using System.Threading;

namespace TuningLibrary.BL.Factories.ConnectionFactory
{
    using TuningLibrary.BL.Factories.Tuning;
    using Command = TuningLibrary.BL.Entities.Command.Command;

    /// <summary>
    /// The serial link to a device. Every exchange is one frame each way: two length bytes (low,
    /// high), then the payload. A write's payload is the command's data and the device's reply
    /// starts with the data's first byte; a read is a one-byte request the factory sends itself.
    /// </summary>
    public class ConnectionFactory
    {
        #region Protocol
        /// <summary>
        /// Request byte of the product table read.
        /// </summary>
        private const byte ProductTableRequest = 252;

        /// <summary>
        /// Request byte of the setup table read.
        /// </summary>
        private const byte SetupTableRequest = 253;

        /// <summary>
        /// Request byte of the limit table read.
        /// </summary>
        private const byte LimitTableRequest = 250;

        /// <summary>
        /// Length of the setup table.
        /// </summary>
        private const int SetupTableSize = 2048;

        private const int BaudRate = 115200;
        private const int ReadReplyTimeout = 500;
        private const int WriteReplyTimeout = 2000;
        #endregion

        private readonly object linkLock = new object();
        private readonly string portName;

        #region Connection
        /// <summary>
        /// Opens the port; when it can't be opened, SerialPort is left null.
        /// </summary>
        public ConnectionFactory(string portName)
        {
            this.portName = portName;
            try
            {
                Open();
            }
            catch (Exception ex)
            {
                // The program tries every port on each pass, so a failed open is logged once a minute.
                TuningFactory.LogErrorThrottled("ConnectionFactory.Open." + portName, ex.ToString());
                Disconnect();
            }
        }

        public SerialPort SerialPort { get; private set; }

        /// <summary>
        /// Closes and opens the port again.
        /// </summary>
        public void Reopen()
        {
            lock (linkLock)
            {
                Disconnect();
                Open();
            }
        }

        /// <summary>
        /// Closes the port and releases it.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (SerialPort != null)
                {
                    if (SerialPort.IsOpen)
                    {
                        SerialPort.Close();
                    }
                    SerialPort.Dispose();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
            SerialPort = null;
        }

        private void Open()
        {
            SerialPort port = new SerialPort(portName, BaudRate, Parity.None, 8, StopBits.One);
            port.ReadTimeout = ReadReplyTimeout;
            port.WriteTimeout = WriteReplyTimeout;
            SerialPort = port;
            port.Open();
        }
        #endregion

        #region Writes
        /// <summary>
        /// Sends the command's data and returns the reply's payload, or null when nothing answers.
        /// A Bluetooth link gets one byte at a time, bluetoothDeviceDelay ms apart.
        /// </summary>
        public byte[] WriteToSerial(Command command, bool bluetoothDevice, int bluetoothDeviceDelay)
        {
            if (command == null || command.CommandData == null || command.CommandData.Length == 0)
            {
                return null;
            }
            return Exchange(command.CommandData, bluetoothDevice ? bluetoothDeviceDelay : -1, WriteReplyTimeout);
        }
        #endregion

        #region Reads
        /// <summary>
        /// The product table (layout in SharedDeviceMethods), or null.
        /// </summary>
        public byte[] ReadProductTable()
        {
            return Exchange(new byte[] { ProductTableRequest }, -1, ReadReplyTimeout);
        }

        /// <summary>
        /// The 2048-byte setup table, or null.
        /// </summary>
        public byte[] ReadSetupDataTable()
        {
            byte[] data = Exchange(new byte[] { SetupTableRequest }, -1, ReadReplyTimeout);
            return data != null && data.Length == SetupTableSize ? data : null;
        }

        /// <summary>
        /// Real-time table 15 or 17, that many bytes long, or null.
        /// </summary>
        public byte[] ReadRealTimeTable(int table)
        {
            byte[] data = Exchange(new byte[] { (byte)table }, -1, ReadReplyTimeout);
            return data != null && data.Length == table ? data : null;
        }

        /// <summary>
        /// The limit table: triplets of table id, low and high limit, closed by 250, 250, 250.
        /// </summary>
        public byte[] ReadLimitTable()
        {
            return Exchange(new byte[] { LimitTableRequest }, -1, ReadReplyTimeout);
        }
        #endregion

        #region Framing
        /// <summary>
        /// Sends one frame and reads the reply frame's payload; null when the port is closed or
        /// nothing (or an incomplete frame) comes back in time.
        /// </summary>
        private byte[] Exchange(byte[] payload, int byteDelay, int replyTimeout)
        {
            lock (linkLock)
            {
                try
                {
                    if (SerialPort == null || !SerialPort.IsOpen)
                    {
                        return null;
                    }
                    SerialPort.DiscardInBuffer();

                    byte[] frame = new byte[payload.Length + 2];
                    frame[0] = (byte)(payload.Length & 0xFF);
                    frame[1] = (byte)(payload.Length >> 8);
                    payload.CopyTo(frame, 2);
                    if (byteDelay < 0)
                    {
                        SerialPort.Write(frame, 0, frame.Length);
                    }
                    else
                    {
                        for (int i = 0; i < frame.Length; i++)
                        {
                            SerialPort.Write(frame, i, 1);
                            Thread.Sleep(byteDelay);
                        }
                    }

                    SerialPort.ReadTimeout = replyTimeout;
                    byte[] header = ReadExact(2);
                    if (header == null)
                    {
                        return null;
                    }
                    return ReadExact(header[0] | (header[1] << 8));
                }
                catch (Exception ex)
                {
                    TuningFactory.LogError(ex.ToString());
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads exactly count bytes, or null on a timeout.
        /// </summary>
        private byte[] ReadExact(int count)
        {
            byte[] data = new byte[count];
            int read = 0;
            try
            {
                while (read < count)
                {
                    read += SerialPort.Read(data, read, count - read);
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
