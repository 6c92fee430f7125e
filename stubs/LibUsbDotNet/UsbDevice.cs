// Stands in for LibUsbDotNet's UsbDevice: lists the DFU devices on the stand-in bus (Stubs.Usb).
using System.Linq;
using LibUsbDotNet.Main;
using Stubs;

namespace LibUsbDotNet
{
    public abstract class UsbDevice
    {
        public static UsbRegDeviceList AllDevices
        {
            get
            {
                return new UsbRegDeviceList(Usb.Devices.OfType<DfuStandInDevice>().Select(d => new StandInUsbRegistry(d)));
            }
        }
    }
}
