namespace Agilent.RedCargo.Connectivity.Agent.Models
{
    /// <summary>
    /// CAN settings as text, the way web clients send and receive them. A null field is left
    /// unchanged when the settings are applied.
    /// </summary>
    public class CANSettings
    {
        public string baud { get; set; }
        public string readID { get; set; }
        public string readIDE { get; set; }
        public string writeID { get; set; }
        public string writeIDE { get; set; }

        public override string ToString()
        {
            return string.Format("baud:{0},readID:{1},readIDE:{2},writeID:{3},writeIDE:{4}", baud, readID, readIDE, writeID, writeIDE);
        }
    }
}
