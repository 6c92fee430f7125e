/*
 * Pairs a device's VID, PID and wait time with its HID interface GUID, keeping the base class's
 * reference equality.
 */
using System;

namespace Race_Hub_Scripts.SimSportsDevices.DataObjects
{
    public class HidPidVidHolder : PidVidHolder
    {
        public HidPidVidHolder(int vid, int pid, int maxWaitTimeMs, Guid deviceInterfaceGuid) : base(vid, pid, maxWaitTimeMs)
        {
            DeviceInterfaceGuid = deviceInterfaceGuid;
        }

        public Guid DeviceInterfaceGuid { get; }
    }
}
