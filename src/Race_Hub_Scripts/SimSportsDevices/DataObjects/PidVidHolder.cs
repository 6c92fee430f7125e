/*
 * Identifies a USB device by vendor and product id, plus a settable wait time in milliseconds.
 */
namespace Race_Hub_Scripts.SimSportsDevices.DataObjects
{
    public class PidVidHolder
    {
        public PidVidHolder(int vid, int pid, int maxWaitTimeMs)
        {
            Vid = vid;
            Pid = pid;
            MaxWaitTimeMs = maxWaitTimeMs;
        }

        public int Vid { get; }
        public int Pid { get; }
        public int MaxWaitTimeMs { get; set; }

        public override string ToString()
        {
            // Formats as four-digit uppercase hex, so vid 4660 and pid 10 give 1234:000A.
            return $"{Vid:X4}:{Pid:X4}";
        }
    }
}
