// https://www.zanthic.com/visualize/CanPortDlls/ZCAN-Library/manuals/printable_format_4USB.html#!

namespace Agilent.RedCargo.Connectivity.Agent.Protocols
{
    using System;
    using System.Collections.Generic;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Static P/Invoke bindings to the native CAN adapter library, plus lookup tables and a USB
    /// presence check; every entry point except NewInterface returns an Int16 status, and the
    /// negative codes listed in ErrorMessages describe failures.
    /// </summary>
    public static class CANZanthic
    {
        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "SetCANBaud")]
        public static extern Int16 SetCANBaud(Byte interfaceNum, Byte deviceNum, UInt32 baud);

        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "ResetInterface")]
        public static extern Int16 ResetInterface(Byte interfaceNum, Byte deviceNum);

        /// <summary>
        /// [In][Out] marshals data both ways, so the native side can write back into the caller's
        /// array, which the caller allocates.
        /// </summary>
        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "SendCANMess")]
        public static extern Int16 SendCANMess(Byte interfaceNum, Byte deviceNum, UInt32 id, Byte controlByte1, Byte controlByte2, [In][Out] Byte[] data);

        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "RecCANMess")]
        public static extern Int16 RecCANMess(Byte interfaceNum, Byte deviceNum, UInt32 id, Byte controlByte1);

        /// <summary>
        /// [Out] means data is only copied back from native code; the caller must pass an array
        /// that is already large enough, since the marshaller does not size it.
        /// </summary>
        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "GetCANMess")]
        public static extern Int16 GetCANMess(Byte interfaceNum, Byte deviceNum, [Out] Byte[] data);

        /// <summary>
        /// data is filled by the native side, so the caller supplies the buffer here as well.
        /// </summary>
        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "ReadReg")]
        public static extern Int16 ReadReg(Byte interfaceNum, Byte deviceNum, Byte address, Byte numBytes, [Out] Byte[] data);

        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "WriteReg")]
        public static extern Int16 WriteReg(Byte interfaceNum, Byte deviceNum, Byte address, Byte numBytes, [In] Byte[] data);

        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "GetNumCANMess")]
        public static extern Int16 GetNumCANMess(Byte interfaceNum, Byte deviceNum);

        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "ClearCANMess")]
        public static extern Int16 ClearCANMess(Byte interfaceNum, Byte deviceNum);

        /// <summary>
        /// The manufacturer StringBuilder is marshalled as a native buffer sized by its Capacity,
        /// so it must be created with enough capacity before the call; version and canControllers
        /// are caller-allocated [Out] arrays.
        /// </summary>
        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "GetInfo")]
        public static extern Int16 GetInfo(Byte interfaceNum, Byte deviceNum, [Out] Byte[] version, out Byte feature, StringBuilder manufacturer, [Out] Byte[] canControllers);

        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "SetFilters")]
        public static extern Int16 SetFilters(Byte interfaceNum, Byte deviceNum, Byte filterNum, int filterVal);

        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "EnableTS")]
        public static extern Int16 EnableTS(Byte interfaceNum, Byte deviceNum);

        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "DisableTS")]
        public static extern Int16 DisableTS(Byte interfaceNum, Byte deviceNum);

        /// <summary>
        /// Unlike the other bindings, this one returns a 32-bit int and takes no device number.
        /// </summary>
        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "NewInterface")]
        public static extern int NewInterface(Byte interfaceNum);

        [DllImport("ZCAN4USBFX.DLL", EntryPoint = "SetLEDPattern")]
        public static extern Int16 SetLEDPattern(Byte interfaceNum, Byte deviceNum, byte mode, [In] Byte[] pattern);

        /// <summary>
        /// Ten values, 0 through 9, held in a public static array, so its entries are shared across
        /// the whole process.
        /// </summary>
        public static int[] InterfaceNumbers = new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };

        /// <summary>
        /// Nine ascending values of UInt32, the same type as SetCANBaud's baud parameter.
        /// </summary>
        public static UInt32[] BaudRates = new UInt32[] { 10, 20, 50, 100, 125, 250, 500, 800, 1000 };

        /// <summary>
        /// Runs a WMI query on every get, so each read costs a full Win32_USBHub enumeration.
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                ManagementObjectCollection collection;
                using (var searcher = new ManagementObjectSearcher("Select * From Win32_USBHub"))
                    collection = searcher.Get();

                foreach (var device in collection)
                {
                    // Description is compared case-insensitively under the current culture against
                    // two fixed adapter names; the first match ends the scan.
                    string desc = device.GetPropertyValue("Description").ToString();
                    if (desc.Equals("Zanthic's CAN-4-USB/FX", System.StringComparison.CurrentCultureIgnoreCase) ||
                        desc.Equals("Zanthic CAN-4-USB/FX Interface", System.StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The collection is disposed on both the match exit and the no-match exit.
                        collection.Dispose();
                        return true;
                    }
                }

                collection.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Keys run from -1 to -16; any other status, including zero or a positive value, is
        /// absent, so indexing with it throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<int, string> ErrorMessages = new Dictionary<int, string>
        {
            { -1, "Generic fail (no board present)" },
            { -2, "No Response" },
            { -3, "Improper calling parameter" },
            { -4, "Improper response" },
            { -5, "More than one unit responded" },
            { -6, "System is busy" },
            { -7, "Failed in bulk write" },
            { -8, "Failed in bulk read" },
            { -9, "Interface not responding" },
            { -10, "Interface config file not loaded properly" },
            { -11, "Start driver routine failed" },
            { -12, "Load driver routine failed" },
            { -13, "Could not open device" },
            { -14, "Could not open ISR device" },
            { -15, "Could not open ISR thread" },
            { -16, "Driver already loaded" }
        };
    }
}
