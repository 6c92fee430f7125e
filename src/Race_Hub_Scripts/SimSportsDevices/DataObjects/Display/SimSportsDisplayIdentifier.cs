/*
 * Display identifier that passes type, class and manufacturer straight to
 * SimSportsDeviceIdentifier and adds no members of its own.
 */
using QuavaVex.SimSportsDevices;

namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Display
{
    public class SimSportsDisplayIdentifier : SimSportsDeviceIdentifier
    {
        public SimSportsDisplayIdentifier(SimDeviceType deviceType, SimDeviceClass deviceClass, SimDeviceManufacturer deviceManufacturer)
            : base(deviceType, deviceClass, deviceManufacturer)
        {
        }
    }
}
