// Stands in for MadWizard.WinUSBNet's USBDeviceInfo: one enumerated WinUSB device.
namespace MadWizard.WinUSBNet
{
    public class USBDeviceInfo
    {
        internal USBDeviceInfo(string devicePath, int vid, int pid, string manufacturer, string deviceDescription)
        {
            DevicePath = devicePath;
            VID = vid;
            PID = pid;
            Manufacturer = manufacturer;
            DeviceDescription = deviceDescription;
        }

        public string DevicePath { get; }

        public int VID { get; }

        public int PID { get; }

        public string Manufacturer { get; }

        public string DeviceDescription { get; }
    }
}
