/*
 * Groups a process name, start, stop and alternative stop conditions, a command to execute, a
 * repeat flag and a wait time.
 */
using System;

namespace Agilent.RedCargo.Connectivity.Agent.Models
{
    class TCPInternal
    {
        public String ProcessName { get; set; }
        public String StartCondition { get; set; }
        public String StopCondition { get; set; }
        public String AltStopCondition { get; set; }
        public String ExecuteCommand { get; set; }
        public bool IsRepeated { get; set; }
        public int WaitTime { get; set; }
    }
}
