/*
 * Command with settable flags and a DateTimeSilence value; nothing here checks how InfiniteTime,
 * SpecifiedTime and ForceStop combine.
 */
using System;

namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public class StopProxy : BocasCommandBase
    {
        public bool InfiniteTime { get; set; }
        public bool SpecifiedTime { get; set; }
        public DateTime DateTimeSilence { get; set; }
        public bool ForceStop { get; set; }

        public StopProxy()
        {
        }
    }
}
