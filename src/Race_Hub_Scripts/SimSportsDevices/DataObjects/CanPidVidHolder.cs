/*
 * Extends the VID/PID device key with a CAN node id, so devices that share one VID and PID stay
 * distinct.
 */
using System;

namespace Race_Hub_Scripts.SimSportsDevices.DataObjects
{
    public class CanPidVidHolder : PidVidHolder
    {
        public CanPidVidHolder(int vid, int pid, int maxWaitTimeMs, byte canNodeId) : base(vid, pid, maxWaitTimeMs)
        {
            CanNodeId = canNodeId;
        }

        public byte CanNodeId { get; }

        /// <summary>
        /// Equality covers Vid, Pid and CanNodeId but not MaxWaitTimeMs, matching GetHashCode, so
        /// holders that differ only in wait time count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is CanPidVidHolder other && other.Vid == Vid && other.Pid == Pid && other.CanNodeId == CanNodeId;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Vid, Pid, CanNodeId);
        }
    }
}
