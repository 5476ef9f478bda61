/*
 * Wraps one System.IO.Ports.SerialPort behind ISerialCom, logging each exchange. Callers set the
 * port settings and timeouts, call OpenSerial, then use the read and write methods, and end with
 * CloseSerial. The read and write methods use the held port directly, so they need a prior
 * successful OpenSerial. Timeouts live in fields so that values set while no port is held still
 * reach the next port that is opened.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;

namespace Agilent.RedCargo.Connectivity.Agent.Protocols
{
    /// <summary>
    /// ReadTimeout and WriteTimeout are write-only here; readers cannot get the value back through
    /// this interface.
    /// </summary>
    internal interface ISerialCom
    {
        int BaudRate { get; set; }
        bool IsOpen { get; }
        Parity Parity { get; set; }
        string PortName { get; set; }
        int ReadTimeout { set; }
        StopBits StopBits { get; set; }
        int WriteTimeout { set; }

        void CloseSerial();
        void OpenSerial();
        string ReadSerial();
        byte[] ReadSerialBytes();
        byte[] ReadSerialBytes(int numberOfBytes);
        void WriteSerial(string command);
        void WriteSerialData(byte[] data);
    }

    /// <summary>
    /// Holds a single SerialPort that OpenSerial creates when none is held, and CloseSerial
    /// releases. PortName, BaudRate, Parity and StopBits are copied into it only at that point, so
    /// later changes reach the port at the next open after a close.
    /// </summary>
    internal class SerialCom : ISerialCom
    {
        private static readonly log4net.ILog log = Models.LogHelper.Log<SerialCom>();

        /// <summary>
        /// Defaults: 1000 ms for reads, 10000 ms for writes. The fields hold the values pushed to
        /// the port at each open.
        /// </summary>
        private const int READ_TIMEOUT_MS   = 1000;
        private const int WRITE_TIMEOUT_MS  = 10000;
        private int m_readTimeout           = READ_TIMEOUT_MS;
        private int m_writeTimeout          = WRITE_TIMEOUT_MS;

        /// <summary>
        /// Null until OpenSerial and again after CloseSerial; IsOpen checks for null first so it
        /// can be read at any time.
        /// </summary>
        private SerialPort serialPort;

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }

        public int ReadTimeout { set { SetReadTimeout(value); } }
        public int WriteTimeout { set { SetWriteTimeout(value); } }
        public bool IsOpen { get { return serialPort != null && serialPort.IsOpen; } }

        public SerialCom()
        {
            PortName = SerialComUtility.GetComPort("");
            BaudRate = SerialComUtility.GetBaudRate("");
            Parity = SerialComUtility.GetParity("");
            StopBits = SerialComUtility.GetStopBit("");
        }

        /// <summary>
        /// Acts only on a changed value. With a port held, the field afterwards takes whatever the
        /// port reports, so a value the port rejects is logged rather than thrown and the old
        /// timeout stays; for example, -5 leaves 1000. With no port, the value is stored for the
        /// next OpenSerial.
        /// </summary>
        private void SetReadTimeout(int value)
        {
            if (m_readTimeout != value)
            {
                if (serialPort != null)
                {
                    try
                    {
                        serialPort.ReadTimeout = value;
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.ToString());
                    }
                    finally
                    {
                        m_readTimeout = serialPort.ReadTimeout;
                    }
                }
                else
                {
                    m_readTimeout = value;
                }
            }
        }

        /// <summary>
        /// Same rule as SetReadTimeout, applied to the write timeout.
        /// </summary>
        private void SetWriteTimeout(int value)
        {
            if (m_writeTimeout != value)
            {
                if (serialPort != null)
                {
                    try
                    {
                        serialPort.WriteTimeout = value;
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.ToString());
                    }
                    finally
                    {
                        m_writeTimeout = serialPort.WriteTimeout;
                    }
                }
                else
                {
                    m_writeTimeout = value;
                }
            }
        }

        /// <summary>
        /// Settings are copied only when a new port is built, but the timeouts are applied on every
        /// open. If any step fails, CloseSerial disposes and drops the port so the next call starts
        /// fresh, and the exception still reaches the caller.
        /// </summary>
        public void OpenSerial()
        {
            if (serialPort == null)
            {
                serialPort = new SerialPort();
                serialPort.PortName = PortName;
                serialPort.BaudRate = BaudRate;
                serialPort.Parity = Parity;
                serialPort.StopBits = StopBits;
            }

            // An already open port is left as it is, so timeouts changed since the open are not
            // reapplied here.
            if (!serialPort.IsOpen)
            {
                try
                {
                    serialPort.ReadTimeout = m_readTimeout;
                    serialPort.WriteTimeout = m_writeTimeout;
                    serialPort.Open();
                    // Drops bytes buffered before this open so the first read sees only new
                    // traffic.
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                    serialPort.DtrEnable = true;
                }
                catch (Exception e)
                {
                    CloseSerial();
                    log.Error(e.ToString());
                    throw e;
                }
            }
        }

        /// <summary>
        /// The string is written in the port's Encoding; the log entry is written only after a
        /// successful write.
        /// </summary>
        public void WriteSerial(string command)
        {
            try
            {
                serialPort.Write(command);
                log.DebugFormat("tx: ({0}) (string)", command);
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                throw e;
            }
        }

        public void WriteSerialData(byte[] data)
        {
            try
            {
                // Clears pending input first, so a reply read after this write is not mixed with
                // earlier, unread bytes.
                serialPort.DiscardInBuffer();
                serialPort.Write(data, 0, data.Length);
                log.DebugFormat("tx: ({0}) (hex)", BitConverter.ToString(data));
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                throw e;
            }
        }

        public byte[] ReadSerialBytes()
        {
            // Reads exactly what is buffered at this moment; with nothing buffered it returns an
            // empty array without waiting.
            return ReadSerialBytes(serialPort.BytesToRead);
        }

        /// <summary>
        /// Collects bytes one ReadByte at a time until the count is reached. Each ReadByte waits up
        /// to the read timeout and throws TimeoutException if nothing arrives, so a partial result
        /// is never returned; the exception is logged and passed on.
        /// </summary>
        public byte[] ReadSerialBytes(int numberOfBytes)
        {
            try
            {
                List<byte> buffer = new List<byte>();
                while (buffer.Count < numberOfBytes)
                {
                    buffer.Add((byte)serialPort.ReadByte());
                }

                log.Info(string.Format("numberOfBytes:{0} buffer.Count:{1} {2}", numberOfBytes, buffer.Count, numberOfBytes == buffer.Count ? "OK" : "KO"));
                byte[] data = buffer.ToArray();

                log.DebugFormat("rx: ({0}) (hex)", BitConverter.ToString(data));
                return data;
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                throw e;
            }
        }

        public string ReadSerial()
        {
            try
            {
                // ReadExisting returns whatever is buffered, possibly an empty string, and does
                // not wait for more.
                string resp = serialPort.ReadExisting();

                log.DebugFormat("rx: ({0}) (string)", resp);
                return resp;
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Never throws. Errors from Close are logged, and the port is disposed and released even
        /// if Close fails.
        /// </summary>
        public void CloseSerial()
        {
            try
            {
                if (serialPort != null)
                {
                    serialPort.Close();
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
            finally
            {
                // Runs whether or not Close threw. Nulling the field makes the next OpenSerial
                // build a new port with the current settings. The input buffer is discarded only
                // when the port is still open, which happens only if Close failed.
                if (serialPort != null)
                {
                    if (serialPort.IsOpen)
                    {
                        serialPort.DiscardInBuffer();
                    }
                    serialPort.Dispose();
                    serialPort = null;
                }
            }
        }
    }
}
