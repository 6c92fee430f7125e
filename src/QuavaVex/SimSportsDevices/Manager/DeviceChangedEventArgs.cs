/*
 * Immutable payload naming the device identifier and whether that device was added or removed.
 */
using System;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;

namespace QuavaVex.SimSportsDevices.Manager
{
    public class DeviceChangedEventArgs : EventArgs
    {
        public readonly SimSportsDeviceIdentifier deviceIdentifier;
        public readonly DeviceChangedEventType eventType;

        public DeviceChangedEventArgs(SimSportsDeviceIdentifier deviceIdentifier, DeviceChangedEventType eventType)
        {
            this.deviceIdentifier = deviceIdentifier;
            this.eventType = eventType;
        }
    }
}
