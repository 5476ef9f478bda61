/*
 * Converts text settings into serial port parameters, falling back to COM1, 9600 baud, no parity
 * and one stop bit for empty or unrecognized input; every method dereferences its argument, so
 * null throws NullReferenceException.
 */
namespace Agilent.RedCargo.Connectivity.Agent.Protocols
{
    internal static class SerialComUtility
    {
        /// <summary>
        /// Only upper-cases, with no validation: "com3" becomes "COM3" and "xyz" becomes "XYZ".
        /// </summary>
        public static string GetComPort(string input)
        {
            if (input.Length == 0)
            {
                // Return default port COM1
                return "COM1";
            }

            return input.ToUpper();
        }

        public static int GetBaudRate(string input)
        {
            int baudRate;

            if (input.Length == 0)
            {
                // Return default rate 9600
                return 9600;
            }

            // Any integer is accepted, so "0" or "-5" comes back unchanged; only non-numeric text
            // gets 9600.
            if (int.TryParse(input, out baudRate))
            {
                return baudRate;
            }

            // Input is invalid return default 9600
            return 9600;
        }

        // Return system default of::Ports.Parity.None
        public static System.IO.Ports.Parity GetParity(string input)
        {
            // The "NO" test is case-sensitive, but "no" or "NONE" still ends at the final default,
            // so the result is the same.
            if (input.Length == 0 || input == "NO")
            {
                return System.IO.Ports.Parity.None;
            }
            else if (input.ToUpper() == "EVEN")
            {
                return System.IO.Ports.Parity.Even;
            }
            else if (input.ToUpper() == "MARK")
            {
                return System.IO.Ports.Parity.Mark;
            }
            else if (input.ToUpper() == "ODD")
            {
                return System.IO.Ports.Parity.Odd;
            }
            else if (input.ToUpper() == "SPACE")
            {
                return System.IO.Ports.Parity.Space;
            }

            // Return default
            return System.IO.Ports.Parity.None;
        }

        /// <summary>
        /// Matches ONEFIVE and TWO in any case; everything else, including empty, "ONE" or "1.5",
        /// yields One, and StopBits.None is never returned.
        /// </summary>
        public static System.IO.Ports.StopBits GetStopBit(string input)
        {
            switch (input.ToUpper())
            {
                case "ONEFIVE":
                    return System.IO.Ports.StopBits.OnePointFive;

                case "TWO":
                    return System.IO.Ports.StopBits.Two;

                default:
                    return System.IO.Ports.StopBits.One;
            }
        }
    }
}
