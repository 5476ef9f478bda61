/*
 * Drives a CAN adapter through the static CANZanthic class, moving byte packets over the bus in
 * frames of up to eight bytes. OpenCan checks that the adapter is connected, marks the instance
 * open and runs ConfigCan. ConfigCan resets the adapter, applies the baud rate and sets the
 * filters, reopening with delays when that fails. Every bus method needs IsOpen to be true.
 * Settings arrive through the CANSettings property, which stores the read and write IDs with bit
 * 31 as the extended-frame flag. Write splits a packet into frames sent to the write ID; Read
 * gathers frames from the read ID until the length in the first two data bytes is reached, and
 * ReadRaw returns a single matching frame.
 */
using Agilent.RedCargo.Connectivity.Agent.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace Agilent.RedCargo.Connectivity.Agent.Protocols
{
    /// <summary>
    /// Every adapter call targets interface 0, device 0 (mInterfaceNumber, mDeviceNumber), and each
    /// call leaves its return code in mStatus, where a negative value is an error code.
    /// </summary>
    class CanUsb
    {
        private static readonly ILog log = LogHelper.Log<CanUsb>();
        
        /// <summary>
        /// Names the settings keys mirrored by CANSettings; the baud and ID values are held as uint
        /// and the two IDE flags as bool.
        /// </summary>
        private static List<string> s_canConfigKeys = new List<string>
        {
            "baud"     , // uint  e.g. 833333u
            "readID"   , // uint  e.g. 0x1F1      or [3F00D3FF-1FFFFFFF] for extended frames
            "readIDE"  , // bool  e.g. false      or true for extended frames
            "writeID"  , // uint  e.g. 0xF1       or [3F00D3FF-1FFFFFFF] for extended frames
            "writeIDE"   // bool  e.g. false      or true for extended frames
        };

        /// <summary>
        /// Buffer sizes for the GetInfo results in GetCanDevices: version bytes, one feature byte,
        /// manufacturer text, and the controller list whose first byte is the count.
        /// </summary>
        private const int MVERSION_LENGTH = 3;
        private const int MFEATURE_LENGTH = 1;
        private const int MMANUFAC_LENGTH = 20;
        private const int MCANCONT_LENGTH = 10;
        private byte[] mVersion = new byte[MVERSION_LENGTH];
        private byte mFeature;
        private StringBuilder mManufac = new StringBuilder();
        private byte[] mCANCont = new byte[MCANCONT_LENGTH];

        /// <summary>
        /// Layout of the 20-byte record filled by GetCANMess: the low nibble of byte 1 is the data
        /// length, bytes 3 to 6 hold the ID most significant byte first, and data starts at byte 7.
        /// A frame carries at most CAN_PAYLOAD_LENGTH bytes.
        /// </summary>
        private const int CAN_PAYLOAD_LENGTH = 8;
        private const int ZANTHIC_CAN_DATA_SIZE = 20;
        private const int ZANTHIC_CAN_DATA_PAYLOAD_OFFSET = 7;
        private const int ZANTHIC_CAN_DATA_ID_OFFSET = 3;
        private const int ZANTHIC_CAN_DATA_ID_SIZE = 4;

        /// <summary>
        /// Bit 31 marks an ID as extended, and the mask yields the bare ID. Example: 0x1F1 stored
        /// as extended is 0x800001F1, and masking gives back 0x1F1.
        /// </summary>
        private const uint ZANTHIC_EXTENDED_ID_BIT = 2147483648u;
        private const uint ZANTHIC_EXTENDED_ID_MASK = 0x7FFFFFFFu;

        /// <summary>
        /// mReadID and mWriteID keep the extended flag in bit 31, as built by SetCANId, so they can
        /// be passed to the library and compared as they are.
        /// </summary>
        private uint mReadID;
        private bool mReadExtendedId;
        private uint mWriteID;
        private bool mWriteExtendedId;
        private Byte mWriteCB1;
        private const Byte mInterfaceNumber = 0;
        private const Byte mDeviceNumber = 0;
        private UInt32 mBaudRate;
        private short mStatus;
        private static string s_CanUsbNotOpenedFormat1 = "{0}: CanUsb not opened";

        private bool mTimeStampCapable;
        private bool mInterruptCapable;
        private bool mDuplexCapable;

        /// <summary>
        /// Reused by the getter, which rewrites all five fields from the live values on every read.
        /// </summary>
        private Models.CANSettings m_canSettings;
        /// <summary>
        /// Ten reopen attempts 500 ms apart give a failing configuration at least five seconds of
        /// waiting before ConfigCan gives up.
        /// </summary>
        private static int s_maxRetryConfigure = 10;
        private static int s_retryConfigureInterval = 500; //in miliseconds
        /// <summary>
        /// Remaining configuration retries of this instance, shared by the reopens that a failed
        /// configuration makes.
        /// </summary>
        private int retry = s_maxRetryConfigure;
        public CANSettings CANSettings
        {
            get
            {
                if (m_canSettings == null)
                {
                    m_canSettings = new CANSettings();
                }

                // IDs go out as decimal strings with bit 31 removed, and the extended flag goes
                // out separately as readIDE or writeIDE, so the values can be fed back through the
                // setter.
                m_canSettings.baud = mBaudRate.ToString();
                m_canSettings.readID = (mReadID & ZANTHIC_EXTENDED_ID_MASK).ToString();
                m_canSettings.readIDE = mReadExtendedId.ToString();
                m_canSettings.writeID = (mWriteID & ZANTHIC_EXTENDED_ID_MASK).ToString();
                m_canSettings.writeIDE = mWriteExtendedId.ToString();

                return m_canSettings;
            }

            set
            {
                // A null settings object clears the baud rate, both IDs and both extended flags.
                if (value == null)
                {
                    mBaudRate = 0;
                    mReadExtendedId = false;
                    mReadID = 0;
                    mWriteExtendedId = false;
                    mWriteID = 0;
                }
                else
                {
                    // A field changes only when its string is not null. Convert.ChangeType parses
                    // with the current culture, so numbers must be decimal text such as "833333"
                    // and flags must be "true" or "false" in any case; a malformed string throws
                    // FormatException.
                    IfNotNullSet(ref mBaudRate, value.baud);
                    IfNotNullSet(ref mReadExtendedId, value.readIDE);
                    // The flag is assigned before the ID so that SetCANId folds the newly supplied
                    // flag into bit 31.
                    IfNotNullSet(ref mReadID, SetCANId, value.readID, mReadExtendedId);
                    IfNotNullSet(ref mWriteExtendedId, value.writeIDE);
                    IfNotNullSet(ref mWriteID, SetCANId, value.writeID, mWriteExtendedId);
                }
            }
        }

        /// <summary>
        /// This value is in miliseconds
        /// </summary>
        public int ReadTimeout { private get; set; }

        /// <summary>
        /// This value is in miliseconds
        /// </summary>
        public int WriteTimeout { private get; set; }

        /// <summary>
        /// This value is in miliseconds
        /// </summary>
        public int WriteInterval { get; set; }

        public bool IsOpen { get; private set; }

        public CanUsb()
        {
            // Frames are spaced at least 1 ms apart by default. ReadTimeout and WriteTimeout start
            // at 0, which gives a single poll for each read wait and one send attempt per frame.
            WriteInterval = 1;
        }

        public void OpenCan()
        {
            // Fails before any adapter call when the library reports no connection.
            if (!CANZanthic.IsConnected)
            {
                throw new InvalidOperationException("CANZanthic is not connected");
            }

            // Only the result of the second NewInterface call is kept and checked; a negative
            // value is turned into text by GetStatusDescription.
            mStatus = Convert.ToInt16(CANZanthic.NewInterface(1));
            mStatus = Convert.ToInt16(CANZanthic.NewInterface(0));

            if (mStatus < 0)
            {
                throw new InvalidOperationException(GetStatusDescription(mStatus));
            }

            // IsOpen must be true before ConfigCan runs, because ConfigCan refuses to work on a
            // closed instance.
            IsOpen = true;
            try
            {
                ConfigCan();
            }
            catch (Exception ex)
            {
                // When configuration fails for good, the instance is left closed and the error is
                // logged and rethrown.
                CloseCan();

                log.Error(ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Only clears the flag, with no adapter call; every bus method then throws until OpenCan
        /// succeeds again.
        /// </summary>
        public void CloseCan()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Resets the adapter, sets the baud rate from mBaudRate, then sets filter 0 and filter 1
        /// in that order, stopping at the first negative status. Any failure closes the instance
        /// and hands recovery to the retry loop below.
        /// </summary>
        public void ConfigCan()
        {
            try
            {
                if (!IsOpen)
                {
                    throw CanUsbNotOpenedException("ResetInterface");
                }

                try
                {
                    mStatus = CANZanthic.ResetInterface(mInterfaceNumber, mDeviceNumber);
                    if (mStatus < 0)
                    {
                        throw new InvalidOperationException(GetStatusDescription(mStatus));
                    }

                    mStatus = CANZanthic.SetCANBaud(mInterfaceNumber, mDeviceNumber, mBaudRate);
                    if (mStatus < 0)
                    {
                        throw new InvalidOperationException(GetStatusDescription(mStatus));
                    }

                    mStatus = CANZanthic.SetFilters(mInterfaceNumber, mDeviceNumber, 0, 0);
                    if (mStatus < 0)
                    {
                        throw new InvalidOperationException(GetStatusDescription(mStatus));
                    }

                    mStatus = CANZanthic.SetFilters(mInterfaceNumber, mDeviceNumber, 1, -1);
                    if (mStatus < 0)
                    {
                        throw new InvalidOperationException(GetStatusDescription(mStatus));
                    }
                }
                catch (Exception ex)
                {

                    log.Info("ConfigCan() original attempt failed");

                    // Closing first means that a reopen which fails leaves IsOpen false, and the
                    // loop uses that flag to tell success from failure.
                    CloseCan();

                    // Each retry waits s_retryConfigureInterval ms and then reopens the adapter,
                    // which configures it again. The counter is restored to s_maxRetryConfigure
                    // only on success, so a run that exhausts it leaves this instance, which it
                    // has closed, at 0.
                    while (retry > 0)
                    {
                        retry--;
                        Thread.Sleep(s_retryConfigureInterval);

                        try
                        {
                            // OpenCan runs ConfigCan again, so a failure inside it nests another
                            // retry loop that draws on the same counter. Across all levels, the
                            // reopen attempts stay within s_maxRetryConfigure until a success
                            // restores the counter.
                            OpenCan();
                        }
                        catch (Exception retryex)
                        {
                            log.Error(retryex.ToString());
                        }

                        if (IsOpen)
                        {
                            // Example: if two reopens fail inside OpenCan and the third succeeds
                            // with no nested retries, retry is 7, so 10 - 7 = 3 attempts are
                            // logged.
                            log.Info(string.Format("ConfigCan() succeeded after {0} attempt(s)", (s_maxRetryConfigure - retry)));
                            retry = s_maxRetryConfigure;
                            return;
                        }
                    }


                    log.Info(string.Format("ConfigCan() failed after {0} attempt(s)", s_maxRetryConfigure));
                    // Rethrows the first configuration error; the errors from the retries were
                    // only logged.
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                // Logs every ConfigCan failure, including the not-open check, then rethrows it to
                // OpenCan or to the caller.
                log.Error(ex.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// Resets the adapter without applying the baud rate or filters. Errors, including the
        /// not-open check, are logged and swallowed, and a negative status is only logged.
        /// </summary>
        public void ResetInterface()
        {
            try
            {
                if (!IsOpen)
                {
                    throw CanUsbNotOpenedException("ResetInterface");
                }

                mStatus = CANZanthic.ResetInterface(mInterfaceNumber, mDeviceNumber);
                log.Info("mStatus on resetInteface() :" + mStatus.ToString());
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
            }
        }

        // reads bytes from the CAN bus
        public byte[] Read(int bytesToRead)
        {
            if (!IsOpen)
            {
                throw CanUsbNotOpenedException("Read");
            }

            // A message is a two-byte little-endian length followed by that many bytes, spread
            // over frames from mReadID. The returned array includes the two length bytes.
            var payload = new List<byte>();

            // the actual size is not known until the first frame is received
            int remainingBytes = int.MaxValue;

            int rawDataLength = 0;
            // One receive buffer is reused for every frame and is overwritten by each GetCANMess
            // call.
            byte[] mReadData = new byte[ZANTHIC_CAN_DATA_SIZE];
            
            do
            {
                // try until success or timeout
                // as if the library calls returns successfully but we don't get anything, the frame is lost
                if (!WaitUntilReceiveMessageOrTimeout(ReadTimeout))
                {
                    // ReadTimeout bounds each wait for the next frame, not the whole read, so a
                    // long message may take several timeout periods in total.
                    throw new TimeoutException(
                        string.Format(
                            "No CAN message received. Received {0} bytes so far:({1})",
                            payload.Count,
                            string.Join(
                                ",", 
                                payload.Select(b=>b.ToString())
                            )
                        )
                     );
                }

                // attempt to read
                mStatus = CANZanthic.GetCANMess(mInterfaceNumber, mDeviceNumber, mReadData);
                if (mStatus < 0)
                {
                    throw new InvalidOperationException(GetStatusDescription(mStatus));
                }

                // just in case - this should not happen as checked before.
                if (mStatus == 0)
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "Unexpectedly got no new messages after WaitUntilReceiveMessageOrTimeout returned true. Received {0} bytes so far:{1}",
                            payload.Count,
                            string.Join(
                                    ",",
                                    payload.Select(b => b.ToString())
                                )
                        )
                    );
                }

                // get the ID from the message so we can compare it with the target ID
                var actualCanId = GetCANIdFrom(mReadData);
                
                // get the size of the payload
                rawDataLength = mReadData[1] & 0x0F;

                // get the data from the CAN frame
                var rawData = mReadData.Skip(ZANTHIC_CAN_DATA_PAYLOAD_OFFSET).Take(rawDataLength);

                // log the frame
                log.DebugFormat(
                        "rx: {0:X8} ({1}) {2}",
                        actualCanId,
                        rawDataLength,
                        BitConverter.ToString(rawData.ToArray())
                    );

                // rawData is a lazy view of the shared buffer; it is copied into payload below
                // before the next GetCANMess overwrites that buffer. A non-matching frame hits
                // continue, which jumps to the while test; that test is still true because
                // remainingBytes is positive whenever the loop runs, so the frame is simply
                // dropped.
                if(!MatchCanId(actualCanId, mReadID))
                {
                    // this is not an expected frame, ignore it and go back to looking for a new frame.
                    log.Info(
                        string.Format(
                            "Ignoring unexpected can id: Expected:{0}({0:X8}) Got:{1}({1:X8})", 
                            mReadID & ZANTHIC_EXTENDED_ID_MASK,
                            actualCanId
                         )
                    );
                    continue;
                }

                // if we haven't found the size yet, this must be the first frame.
                if(remainingBytes == int.MaxValue)
                {
                    // get the remaining number of bytes to read from the frame
                    remainingBytes = mReadData[ZANTHIC_CAN_DATA_PAYLOAD_OFFSET];
                    remainingBytes += mReadData[ZANTHIC_CAN_DATA_PAYLOAD_OFFSET + 1] << 8;
                    // Example: first-frame data 0A 00 gives 10 + (0 << 8) + 2 = 12, where the 2
                    // counts the length bytes themselves. An 8-byte first frame leaves 4, and a
                    // 4-byte second frame brings it to 0 and ends the loop.
                    remainingBytes += 2;
                }

                // add the data
                payload.AddRange(rawData);

                // update remaining bytes
                remainingBytes -= rawDataLength;

                // continue while there is more data
            } while (remainingBytes > 0);


            // bytesToRead is only compared for a log entry. The array is returned at whatever
            // length the frames produced, including every byte of the last frame.
            if (payload.Count != bytesToRead)
            {
                log.Info(
                    string.Format(
                        "Wrong packet size, Expected {0} got {1}. Received ({2})",
                        bytesToRead.ToString(), 
                        payload.Count.ToString(),
                        string.Join(
                                ",",
                                payload.Select(b => b.ToString())
                            )

                    )
                );
            }

            return payload.ToArray();
        }

        // this relaxes a few checks and has no experimental contexts.
        public byte[] ReadRaw()
        {
            if (!IsOpen)
            {
                throw CanUsbNotOpenedException("ReadRaw");
            }

            // Returns the data of the first frame whose ID matches mReadID, with no length-prefix
            // handling. Other frames are logged and dropped, and each wait is bounded by
            // ReadTimeout.
            byte[] mReadData = new byte[ZANTHIC_CAN_DATA_SIZE];
            int rawDataLength = 0;
            IEnumerable<byte> rawData=null;

            // try until we get a frame with the correct ID to avoid capturing late information from previous transactions
            while (true)
            {
                // try until success or timeout
                // as if the library calls returns successfully but we don't get anything, the frame is lost
                if (!WaitUntilReceiveMessageOrTimeout(ReadTimeout))
                {
                    throw new TimeoutException("No CAN message received");
                }

                // attempt to read
                mStatus = CANZanthic.GetCANMess(mInterfaceNumber, mDeviceNumber, mReadData);
                if (mStatus < 0)
                {
                    throw new InvalidOperationException(GetStatusDescription(mStatus));
                }

                // just in case - this should not happen as checked before.
                if (mStatus == 0)
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "Unexpectedly got no new messages after WaitUntilReceiveMessageOrTimeout returned true"
                        )
                    );
                }

                // get the ID from the message so we can compare it with the target ID
                var actualCanId = GetCANIdFrom(mReadData);

                // get the size of the payload
                rawDataLength = mReadData[1] & 0x0F;

                // get the data from the CAN frame
                rawData = mReadData.Skip(ZANTHIC_CAN_DATA_PAYLOAD_OFFSET).Take(rawDataLength);

                // log the frame
                log.DebugFormat(
                        "rx: {0:X8} ({1}) {2}",
                        actualCanId,
                        rawDataLength,
                        BitConverter.ToString(rawData.ToArray())
                    );

                // Breaking here leaves rawData and the buffer holding the matched frame.
                if (MatchCanId(actualCanId, mReadID))
                {
                    break;
                }

                // this is not an expected frame, ignore it and go back to looking for a new frame.
                log.Info(
                    string.Format(
                        "Ignoring unexpected can id: Expected:{0}({0:X8}) Got:{1}({1:X8})",
                        mReadID & ZANTHIC_EXTENDED_ID_MASK,
                        actualCanId
                     )
                );
            }
            // rawData is a lazy Skip/Take over mReadData and is evaluated here. The buffer has not
            // changed since the break, so it still yields the matched frame; a zero-length frame
            // gives an empty array.
            var mReadPacket = new List<byte>();
            if(rawData!=null)
            {
                mReadPacket.AddRange(rawData);
            }

            return mReadPacket.ToArray();
        }

        // writes bytes to the CAN bus
        public void Write(byte[] packet)
        {
            if (!IsOpen)
            {
                throw CanUsbNotOpenedException("Write");
            }

            // One 8-byte buffer is reused for every frame. A short last frame leaves earlier bytes
            // after its length; only bytesToWrite bytes are announced to SendCANMess, while the tx
            // log prints all eight.
            byte[] mWriteData = new byte[CAN_PAYLOAD_LENGTH];

            // prepare the message
            int offset = 0;
            int bytesToWrite = CAN_PAYLOAD_LENGTH;

            // Example: a 19-byte packet gives remainder 3 and quotient 2, so frames of 8, 8 and 3
            // bytes. A 16-byte packet sends two full frames and stops when offset reaches 16, and
            // an empty packet sends one zero-length frame.
            int remainder = packet.Length & 7;
            int quotient = packet.Length >> 3;

            Stopwatch timer = new Stopwatch();

            do
            {
                // send last frame
                // is it a packet smaller than 8 bytes (or last of a bigger packet)
                if (quotient == 0)
                {
                    bytesToWrite = remainder;
                }

                // prepare the message
                Array.Copy(packet, offset, mWriteData, 0, bytesToWrite);
                offset += bytesToWrite;
                quotient--;

                // Restarting here makes the first attempt of every frame wait WriteInterval ms,
                // which also spaces consecutive frames on the bus.
                timer.Restart();
                Stopwatch frameTimer = Stopwatch.StartNew();
                while (true)
                {
                    // Attempts are spaced at least WriteInterval ms apart, and the timer restarts
                    // before each send. The WriteTimeout check below measures from the frame's
                    // first attempt.
                    if (timer.ElapsedMilliseconds >= WriteInterval)
                    {
                        timer.Restart();
                        // try to write until success or timeout
                        mStatus = CANZanthic.SendCANMess(
                            mInterfaceNumber, 
                            mDeviceNumber, 
                            mWriteID,
                            mWriteCB1, 
                            (byte)(bytesToWrite & 0xF), 
                            mWriteData);

                        // A status of 1 is success, and 0 is logged and accepted as success. A
                        // status of -4, or any other status, is retried until WriteTimeout runs
                        // out.
                        if (mStatus == 1)
                        {
                            // optimistically log the frame
                            log.DebugFormat(
                            "tx: {0:X8} ({1}) {2}",
                            mWriteID & ZANTHIC_EXTENDED_ID_MASK,
                            bytesToWrite & 0xF,
                            BitConverter.ToString(mWriteData)
                            );
                            break;
                        }
                        else if (mStatus == 0)
                        {
                            // TXBnCTRL (Transmit buffer control register) is mWriteData[0]
                            // TEC (Transmit Error Counter) is mWriteData[1]
                            log.Info(string.Format("Write(): 0 == mStatus: TXBnCTRL:{0}  TEC:{1}", mWriteData[0], mWriteData[1]));
                            log.DebugFormat("Write(): 0 == mStatus: TXBnCTRL:{0}  TEC:{1}", mWriteData[0], mWriteData[1]);

                            // treated as success
                            mStatus = 1;
                            // optimistically log the frame
                            log.DebugFormat(
                                    "tx: {0:X8} ({1}) {2}",
                                    mWriteID & ZANTHIC_EXTENDED_ID_MASK,
                                    bytesToWrite & 0xF,
                                    BitConverter.ToString(mWriteData)
                                );


                            break;
                        }
                        else if (-4 == mStatus)
                        {
                            log.Info("Write(): -4 == mStatus");
                            log.Debug("Write(): -4 == mStatus");
                        }


                        // Checked only after an attempt, so the last attempt may start just before
                        // the timeout expires. On expiry, mStatus keeps the last failing code.
                        if (frameTimer.ElapsedMilliseconds >= WriteTimeout)
                    {
                        break;
                    }
                }
                }

                // ensure success
                if (mStatus == 0)
                {
                    throw new InvalidOperationException($"Write(): SendCANMess TXBnCTRL:{mWriteData[0]}  TEC:{mWriteData[1]}");
                }
                else if (mStatus != 1)
                {
                    // A frame that times out ends the whole write here. Frames already sent stay
                    // sent, and later frames are not sent.
                    throw new InvalidOperationException($"Write(): SendCANMess {GetStatusDescription(mStatus)}");
                }

                // send next frame, if any..
            } while (packet.Length > offset);

            if (mStatus != 1)
            {
                throw new InvalidOperationException(GetStatusDescription(mStatus));
            }
        }

        /// <summary>
        /// Passes through the library's list of baud rates.
        /// </summary>
        public static UInt32[] GetCanBaudRates()
        {
            return CANZanthic.BaudRates;
        }

        public string GetCanInterfaces()
        {
            return (CANZanthic.InterfaceNumbers.ToString());
        }

        public string GetCanDevices()
        {
            if (!IsOpen)
            {
                throw CanUsbNotOpenedException("GetCanDevices");
            }

            // GetInfo fills the version bytes, the feature byte, the manufacturer text and the
            // controller list. Any result other than 1 becomes an error string rather than an
            // exception.
            int rtv = CANZanthic.GetInfo(mInterfaceNumber, mDeviceNumber, mVersion, out mFeature, mManufac, mCANCont);

            if (1 != rtv)
            {
                return string.Format("GetInfo Error Code: {0}", rtv.ToString());
            }
            else
            {
                // Feature bits 0, 1 and 2 set the timestamp, interrupt and duplex flags; the raw
                // byte is printed as well.
                mTimeStampCapable = ((mFeature & 0x01) != 0);
                mInterruptCapable = ((mFeature & 0x02) != 0);
                mDuplexCapable = ((mFeature & 0x04) != 0);

                StringBuilder rs = new StringBuilder();

                rs.Append("Version:");
                // Only the first two version bytes are shown, joined by a dot.
                rs.Append(mVersion[0].ToString() + "." + mVersion[1].ToString());
                rs.Append(",");

                rs.Append("Feature:");
                rs.Append(mFeature.ToString());
                rs.Append(",");

                rs.Append("Manufacture:");
                rs.Append(mManufac.ToString());
                rs.Append(",");

                rs.Append("CANControllers:");
                int i, j;
                // mCANCont[0] holds the number of controller codes in entries 1 to count. Each
                // code becomes a name, and unknown codes print as undefined(n). Example: {2, 1,
                // 99} yields "SJA1000;undefined(99);".
                j = mCANCont[0];
                for (i = 1; i <= j; i++)
                {
                    switch (mCANCont[i])
                    {
                        case 0:
                            rs.Append("82C200;");
                            break;
                        case 1:
                            rs.Append("SJA1000;");
                            break;
                        case 2:
                            rs.Append("80C591;");
                            break;
                        case 3:
                            rs.Append("80C592;");
                            break;
                        case 16:
                            rs.Append("MCP2510;");
                            break;
                        case 20:
                            rs.Append("C505C;");
                            break;
                        case 21:
                            rs.Append("MCP2515;");
                            break;
                        case 22:
                            rs.Append("C161;");
                            break;
                        case 23:
                            rs.Append("C164;");
                            break;
                        case 24:
                            rs.Append("C167;");
                            break;
                        case 25:
                            rs.Append("81C90;");
                            break;
                        case 26:
                            rs.Append("81C91;");
                            break;
                        case 40:
                            rs.Append("AN82527;");
                            break;
                        case 41:
                            rs.Append("AN87C196CA;");
                            break;
                        case 42:
                            rs.Append("AN87C196CB;");
                            break;
                        case 60:
                            rs.Append("68HC05;");
                            break;
                        case 61:
                            rs.Append("68HC08;");
                            break;
                        case 62:
                            rs.Append("68HC912;");
                            break;
                        case 63:
                            rs.Append("68376;");
                            break;
                        case 64:
                            rs.Append("MPC555;");
                            break;
                        default:
                            rs.Append("undefined(");
                            rs.Append(Convert.ToString(mCANCont[i]));
                            rs.Append(");");
                            break;
                    }
                }

                return rs.ToString();
            }
        }

        /// <summary>
        /// Parses value into T with Convert.ChangeType and assigns it only when value is not null;
        /// otherwise key is left unchanged.
        /// </summary>
        private void IfNotNullSet<T>(ref T key, string value)
        {
            if (value != null)
            {
                key = (T)Convert.ChangeType(value, typeof(T));
            }
        }

        private delegate T TransformDelegate<T>(T inputValue, bool inputParameter);

        /// <summary>
        /// Like the overload above, but the parsed value and param are passed through method before
        /// assignment, which SetCANId uses to set the extended bit.
        /// </summary>
        private void IfNotNullSet<T>(ref T key, TransformDelegate<T> method, string value, bool param)
        {
            if (value != null)
            {
                key = method((T)Convert.ChangeType(value, typeof(T)), param);
            }
        }

        /// <summary>
        /// A status of 1 maps to "Success". Any other code is looked up in the library's error
        /// table, where the first match wins, and an unknown code becomes "undefined(n);".
        /// </summary>
        private string GetStatusDescription(int mStatus)
        {
            if (mStatus == 1) return "Success";

            var error = CANZanthic.ErrorMessages.Where(e => e.Key == mStatus).ToList();

            if (error.Count == 0)
            {
                return string.Format("undefined({0});", mStatus.ToString());
            }
            else
            {
                return error.First().Value;
            }
        }

        /// <summary>
        /// Example: id 0x1F1 with extended true gives 0x800001F1. With extended false, any bit 31
        /// already in id is cleared, giving 0x1F1.
        /// </summary>
        private uint SetCANId(uint id, bool extended)
        {
            uint start = id & ZANTHIC_EXTENDED_ID_MASK;

            uint addfield = extended ? ZANTHIC_EXTENDED_ID_BIT : 0;

            return start | addfield;
        }

        /// <summary>
        /// Reverses bytes 3 to 6 before BitConverter, which reads them as a big-endian value on a
        /// little-endian host. Example: 00 00 01 F1 gives 0x1F1.
        /// </summary>
        private uint GetCANIdFrom(byte[] mReadData)
        {
            return BitConverter.ToUInt32(
                mReadData.Skip(ZANTHIC_CAN_DATA_ID_OFFSET).Take(ZANTHIC_CAN_DATA_ID_SIZE).Reverse().ToArray(), 0);
        }

        /// <summary>
        /// A reference with bit 31 set accepts the same ID with or without the flag, while a
        /// reference without it needs an exact match. Example: 0x800001F1 matches both 0x1F1 and
        /// 0x800001F1, but 0x1F1 does not match 0x800001F1.
        /// </summary>
        private bool MatchCanId(uint actualCanId, uint refCanId)
        {
            return (actualCanId | ZANTHIC_EXTENDED_ID_BIT) == refCanId || actualCanId == refCanId;
        }

        /// <summary>
        /// Polls GetNumCANMess in a tight loop with no sleep and returns true once the count is not
        /// zero. The do-while makes one poll even when the timeout is 0 or less.
        /// </summary>
        private bool WaitUntilReceiveMessageOrTimeout(int timeoutInMilliseconds)
        {
            if (!IsOpen)
            {
                throw CanUsbNotOpenedException("WaitUntilReceiveMessageOrTimeout");
            }

            Stopwatch timer = Stopwatch.StartNew();
            do
            {
                if (0 != CANZanthic.GetNumCANMess(mInterfaceNumber, mDeviceNumber))
                {
                    return true;
                }
            } while (timer.ElapsedMilliseconds < timeoutInMilliseconds);

            return false;
        }

        /// <summary>
        /// Builds, but does not throw, the exception naming the calling method; each caller throws
        /// it.
        /// </summary>
        private InvalidOperationException CanUsbNotOpenedException(string methodName)
        {
            return new InvalidOperationException(string.Format(s_CanUsbNotOpenedFormat1, methodName));
        }
    }
}
