/*
 * Simulates a serial instrument in memory: opening, closing and string writes do nothing, the
 * parameterless reads return null, and IsOpen is always true. Each packet passed to
 * WriteSerialData is logged, then routed by its command byte (index 2) and sub-byte (index 3)
 * either to a fixed reply or to an echo of itself. ReadSerialBytes(int) then serves that reply in
 * consecutive slices through the shared m_reply/m_replyStart cursor, so a write must come before
 * the reads that drain it.
 */
namespace Agilent.RedCargo.Connectivity.Agent.Protocols
{
    using Agilent.RedCargo.Connectivity.Agent.Models;
    using System;
    using System.IO.Ports;
    using System.Linq;

    internal class AeolusSerialCom : ISerialCom
    {
        private static readonly log4net.ILog log = LogHelper.Log<AeolusSerialCom>();

        public string PortName { get; set; }

        public int BaudRate { get; set; }

        public Parity Parity { get; set; }

        public StopBits StopBits { get; set; }

        public int ReadTimeout { get; set; }

        public int WriteTimeout { get; set; }

        /// <summary>
        /// Always true, because no port is ever opened.
        /// </summary>
        public bool IsOpen => true;

        public void OpenSerial() { }

        public void WriteSerial(string command) { }

        public void WriteSerialData(byte[] data)
        {
            var now = DateTime.Now.ToString("hh:mm:ss.fff");
            var strData = string.Join(",", data.Select(b => b.ToString()));
            log.Info($"{now}:[INFO] WriteSerialData({strData})");

            // Logging comes before dispatch, so a packet too short for HandleCommand is still
            // recorded before it throws; a null packet throws already in the Select above.
            HandleCommand(data);
        }

        private void HandleCommand(byte[] data)
        {
            var now = DateTime.Now.ToString("hh:mm:ss.fff");
            // Read in the machine's byte order from bytes 0 and 1; the value is only logged and
            // never compared with data.Length. With fewer than four bytes, this line or one of the
            // index reads below throws.
            var length = BitConverter.ToUInt16(data, 0);
            log.Info($"{now}:[INFO] HandleCommand() length:{length}");

            // A packet whose command or sub-byte matches no case leaves Reply untouched, so the
            // previous reply, partly read or not, is still what ReadSerialBytes returns.
            var command = data[2];
            switch (command)
            {
                case 0xa0:
                    if (data[3] == 0xb0)
                    {
                        Reply = CONNECT_CMD_REPLY;
                    }

                    break;

                // Echo cases store the caller's own array, not a copy, so changing that array
                // after the write changes what is read back.
                case 0xa5:
                    if (data[3] == 0x5a)
                    {
                        Reply = data;
                    }

                    break;

                case 0xfa:
                    if (data[3] == 0x00)
                    {
                        Reply = data;
                    }

                    break;

                // Sub-bytes 0xE0 to 0xE3 each select one fixed acknowledgement; any other sub-byte
                // keeps the old reply.
                case 0xf3:
                    switch (data[3])
                    {
                        case 0xE0:
                            Reply = START_DOWNLOAD_ACK;
                            break;

                        case 0xE1:
                            Reply = DATA_DOWNLOAD_ACK;
                            break;

                        case 0xE2:
                            Reply = LAST_DATA_ACK;
                            break;

                        case 0xE3:
                            Reply = END_DOWNLOAD_ACK;
                            break;
                    }

                    break;

                case 0xFE:
                    if (data[3] == 0x00)
                    {
                        Reply = data;
                    }

                    break;
            }
        }

        public byte[] ReadSerialBytes() => null;

        /// <summary>
        /// Precondition: a reply is pending and at least numberOfBytes of it remain; otherwise
        /// Array.Copy throws, either for a null source or for a range past the end.
        /// </summary>
        public byte[] ReadSerialBytes(int numberOfBytes)
        {
            var reply = new byte[numberOfBytes];
            Array.Copy(m_reply, m_replyStart, reply, 0, numberOfBytes);
            m_replyStart += numberOfBytes;

            // Example: an 8-byte acknowledgement read as 2 then 6 bytes moves the cursor to 2,
            // then to 8; 8 >= 8 clears the reply, so a third read throws until the next write.
            if (m_replyStart >= m_reply.Length)
            {
                Reply = null;
            }

            var now = DateTime.Now.ToString("hh:mm:ss.fff");
            var strReply = string.Join(",", reply.Select(b => b.ToString()));
            log.Info($"{now}:[INFO] ReadSerialBytes({numberOfBytes}) return {strReply}");

            return reply;
        }

        public string ReadSerial() => null;

        public void CloseSerial() { }

        /// <summary>
        /// Reply for command 0xa0 with sub-byte 0xb0; it is returned whole whatever the rest of the
        /// packet holds.
        /// </summary>
        private readonly byte[] CONNECT_CMD_REPLY = new byte[]
        {
            0x2E, 0x00, 0x01, 0x02, 0x33, 0x34, 0x35, 0x36, 0x37,
            0x38, 0x39, 0x30, 0x31, 0x32, 0x41, 0x42, 0x4D, 0x4F,
            0x44, 0x45, 0x4C, 0x58, 0x31, 0x2E, 0x30, 0x2E, 0x31,
            0x36, 0x30, 0x33, 0x2E, 0x31, 0x37, 0x39, 0x39, 0x22,
            0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x29, 0x2A, 0x2B,
            0x2C, 0x2D, 0x2E
        };

        private readonly byte[] START_DOWNLOAD_ACK = new byte[] { 0x06, 0x00, 0xF3, 0x7A, 0xA4, 0x34, 0x06, 0x49 };
        private readonly byte[] DATA_DOWNLOAD_ACK = new byte[] { 0x06, 0x00, 0xF3, 0x7B, 0x13, 0x29, 0xC7, 0x4D };
        private readonly byte[] LAST_DATA_ACK = new byte[] { 0x0A, 0x00, 0xF3, 0x7C, 0xFF, 0xFF, 0xFF, 0xFF, 0x16, 0x79, 0x80, 0x53 };
        private readonly byte[] END_DOWNLOAD_ACK = new byte[] { 0x06, 0x00, 0xF3, 0x7D, 0xA1, 0x64, 0x41, 0x57 };

        private byte[] m_reply;
        private int m_replyStart;
        /// <summary>
        /// Setting Reply always rewinds the cursor to zero, so every new reply starts reading from
        /// its first byte, and null marks the reply as consumed.
        /// </summary>
        private byte[] Reply
        {
            get
            {
                return m_reply;
            }

            set
            {
                m_reply = value;
                m_replyStart = 0;
            }
        }
    }
}
