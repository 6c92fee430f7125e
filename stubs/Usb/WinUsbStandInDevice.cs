// Stands in for the device side of a WinUSB device: each packet written to its OUT pipe gets an optional reply on its IN pipe.
using System;

namespace Stubs
{
    public abstract class WinUsbStandInDevice : UsbStandInDevice
    {
        private readonly object _handleLock = new object();

        protected WinUsbStandInDevice(string path, int vid, int pid, Guid interfaceGuid, string manufacturer,
            string deviceDescription, string product) : base(path, vid, pid)
        {
            InterfaceGuid = interfaceGuid;
            Manufacturer = manufacturer;
            DeviceDescription = deviceDescription;
            Product = product;
        }

        public Guid InterfaceGuid { get; }

        public string Manufacturer { get; }

        public string DeviceDescription { get; }

        public string Product { get; }

        protected abstract byte[] HandlePacket(byte[] packet);

        internal byte[] Exchange(byte[] packet)
        {
            lock (_handleLock)
            {
                return HandlePacket(packet);
            }
        }
    }
}
